namespace Lib
{
	using System;
	using System.Security;

	/// <summary>
	/// Represents SID.
	/// We often compare SIDs, so, for CPU conserving, 
	/// we calculate userId here in the constructor.
	/// </summary>
	public class Sid
	{
		/// <summary>
		/// Sid in encrypted form.
		/// </summary>
		public SecureString Encrypted
		{
			get;
			private set;
		}

		public uint UserId
		{
			get;
			private set;
		}

		/// <summary>
		/// Create from string.
		/// </summary>
		/// <param name="sid">String representation of SID.</param>
		public Sid(string sid)
		{
			// The plain text SID is parsed here for the user ID. The input must contain at least
			// one '-', and the part after the first '-' must be hex that fits in a uint, otherwise
			// this throws.
			Encrypted = Helpers.StringToSecureString(sid);
			UserId = GetUid(sid);
		}

		/// <summary>
		/// Copy constructor. Makes deep copy.
		/// </summary>
		public Sid(Sid sid)
		{
			// Copy gives an independent secure string, so each finalizer disposes only its own
			// copy.
			Encrypted = sid.Encrypted.Copy();
			UserId = sid.UserId;
		}

		~Sid()
		{
			if (Encrypted != null)
				Encrypted.Dispose();
		}

		/// <summary>
		/// Parses *unencrypted* SID.
		/// </summary>
		/// <param name="sid">Unencrypted SID.</param>
		/// <returns>Created SID.</returns>
		public static Sid Parse(string sid)
		{
			return new Sid(sid);
		}

		/// <summary>
		/// UserID is the second '-'-separated group of SID, in hex.
		/// </summary>
		/// <param name="sid">SID.</param>
		/// <returns>UserID.</returns>
		public static uint GetUid(string sid)
		{
			string[] body = sid.Split('-');
			// For example "x-1A-..." gives 0x1A, which is 26.
			return Convert.ToUInt32(body[1], 16);
		}

		/// <summary>
		/// Returns SID as a string.
		/// </summary>
		/// <returns>Current SID as a string.</returns>
		public string SidToString()
		{
			return Helpers.SecureStringToString(Encrypted);
		}
	}
}
