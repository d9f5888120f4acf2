namespace Lib
{
	using System;
	using System.Windows.Forms;

	/// <summary>
	/// Plugin account identifier.
	/// </summary>
	public struct AccountID
	{
		/// <summary>
		/// User ID.
		/// </summary>
		public uint UserId;

		/// <summary>
		/// ASCII / UTF-16 / UTF-32 representation of url.
		/// </summary>
		public string Domain;

		/// <summary>
		/// Construct account identifier from the SID. 
		/// </summary>
		/// <param name="sid">SID.</param>
		/// <param name="url">URL.</param>
		public AccountID(Sid sid, string url)
		{
			UserId = sid.UserId;
			Domain = url;
			// Domain is set above only so that every struct field is assigned before the instance
			// method is called. _SetDomain then overwrites it.
			_SetDomain(url);
		}

		/// <summary>
		/// Construct account identifier from the User ID. 
		/// </summary>
		/// <param name="userId">User ID.</param>
		/// <param name="url">URL.</param>
		public AccountID(uint userId, string url)
		{
			UserId = userId;
			Domain = url;
			_SetDomain(url);
		}

		public string UrlToString()
		{
			return "https://" + Domain;
		}

		/// <summary>
		/// Constructs account identifier from a string like 'AB00383A@asd.online.service.example'.
		/// </summary>
		/// <param name="src">String representation of AccID.</param>
		/// <returns>Created account ID.</returns>
		public static AccountID Parse(string src)
		{
			// The input needs an '@'; without one, body[1] throws. An empty domain part becomes
			// null, which makes IsValid false.
			string[] body = src.Split('@');
			string name = body[1];
			if (string.IsNullOrEmpty(name))
			{
				name = null;
			}
			return new AccountID(Convert.ToUInt32(body[0], 16), name);
		}

		/// <summary>
		/// Checks if accountID is valid.
		/// </summary>
		/// <returns>True if valid.</returns>
		public bool IsValid()
		{
			return !string.IsNullOrEmpty(this.Domain);
		}

		private string _ForceMakeXPDomainIfWinXP(string domain)
		{
			try
			{
				// Only before Windows Vista (major version below 6) and only for hosts under this
				// service suffix. The "xp-" check stops the prefix being added twice when a domain
				// goes through this again, for example after Parse.
				if (!String.IsNullOrEmpty(domain) && Environment.OSVersion.Version.Major < 6 && !domain.StartsWith("xp-") && domain.EndsWith("online.service.example"))
					return "xp-" + domain;
			}
			catch(Exception exp)
			{
				Log.WriteError(String.Format("Исключение: {0}", exp));
			}

			return domain;
		}

		private void _SetDomain(string url)
		{
			if (!String.IsNullOrEmpty(url) && url.Contains("://"))
			{
				Uri uri = new Uri(url);
				Domain = _ForceMakeXPDomainIfWinXP(uri.Host);
			}
			else
				Domain = _ForceMakeXPDomainIfWinXP(url);
		}

		/// <summary>
		/// Converts account ID to string.
		/// </summary>
		/// <returns>String representation of account ID.</returns>
		public override string ToString()
		{
			// The user ID is written as 8 hex digits, which matches the hex parsing done in Parse.
			return string.Format("{0:x8}@{1}", this.UserId, this.Domain);
		}

		/// <summary>
		/// Equality method.
		/// </summary>
		/// <param name="obj">Argument.</param>
		/// <returns>True if equal.</returns>
		public override bool Equals(object obj)
		{
			if(!(obj is AccountID))
				return false;

			AccountID other = (AccountID)obj;
			return Domain == other.Domain && UserId == other.UserId;
		}

		/// <summary>
		/// Hash code necessary for use as a hash key.
		/// </summary>
		/// <returns>Hash code.</returns>
		public override int GetHashCode()
		{
			return (string.IsNullOrEmpty(Domain) ? 0 : Domain.GetHashCode()) ^ UserId.GetHashCode();
		}

		/// <summary>
		/// Equality operator.
		/// </summary>
		/// <param name="left">LHS.</param>
		/// <param name="right">RHS.</param>
		/// <returns>True if equal.</returns>
		public static bool operator ==(AccountID left, AccountID right)
		{
			AccountID realLeft = left;
			AccountID realRight = right;
			// Null and empty domains compare equal here, as they do in GetHashCode, while Equals
			// and != treat them as different.
			return (realLeft.Domain == realRight.Domain || (String.IsNullOrEmpty(left.Domain) && string.IsNullOrEmpty(realRight.Domain))) && realLeft.UserId == realRight.UserId;
		}

		/// <summary>
		/// Inequality operator.
		/// </summary>
		/// <param name="left">LHS.</param>
		/// <param name="right">RHS.</param>
		/// <returns>True, if NOT equal.</returns>
		public static bool operator !=(AccountID left, AccountID right)
		{
			return left.Domain != right.Domain || left.UserId != right.UserId;
		}
	}
}
