/*
 * Identifies a notification by account, notification type and business-object id, and round-trips
 * through a JSON string. ToString percent-escapes BLObjectID and FromString unescapes it. ThemeID
 * travels in that string but plays no part in equality or hashing. Equals treats null and empty
 * BLObjectID as equal, and the hash agrees by using 0 for both.
 */
namespace Lib.Notifications
{
	using Json;
	using System;

	/// <summary>
	/// Идентификатор нотификации.
	/// </summary>
	public struct NotificationID
	{
		/// <summary>
		/// Stored in place of a null theme id.
		/// </summary>
		public const string NoThemeID = "";

		public AccountID AccountID;
		public NotificationType NotificationType;
		public string ThemeID;
		public string BLObjectID;

		public NotificationID(AccountID accountID, NotificationType notificationType, string blObjectID, string themeID = "")
		{
			AccountID = accountID;
			NotificationType = notificationType;
			BLObjectID = blObjectID;
			ThemeID = themeID == null ? NoThemeID : themeID;
		}

		/// <summary>
		/// All four keys must be present as JSON strings. NotificationType is parsed by enum name,
		/// and an unknown name makes Enum.Parse throw.
		/// </summary>
		public static NotificationID FromString(string uid)
		{
			JsonObject jsonObject = JsonConvert.Deserialize<JsonObject>(uid);
			string accountIDStr = ((JsonString)jsonObject["AccountID"]).Value;
			string notificationTypeStr = ((JsonString)jsonObject["NotificationType"]).Value;
			string themeID = ((JsonString)jsonObject["ThemeID"]).Value;
			string blObjectID = ((JsonString)jsonObject["BLObjectID"]).Value;

			return new NotificationID(
				AccountID.Parse(accountIDStr),
				(NotificationType)Enum.Parse(typeof(NotificationType), notificationTypeStr),
				Uri.UnescapeDataString(blObjectID),
				themeID
				);
		}

		/// <summary>
		/// A null BLObjectID is written as empty, so after a round trip it reads back as "", which
		/// Equals still treats as the same id.
		/// </summary>
		public override string ToString()
		{
			return JsonConvert.Serialize(new JsonObject()
			{
				{ "AccountID", AccountID.ToString() },
				{ "NotificationType", NotificationType.ToString() },
				{ "ThemeID", ThemeID },
				{ "BLObjectID", Uri.EscapeDataString(BLObjectID ?? String.Empty) },
			}, false);
		}

		/// <summary>
		/// ThemeID is deliberately left out, so ids differing only in theme compare equal.
		/// </summary>
		public override bool Equals(object obj)
		{
			if(!(obj is NotificationID))
				return false;

			NotificationID other = (NotificationID)obj;
			return AccountID == other.AccountID 
				&& NotificationType == other.NotificationType 
				&& (BLObjectID == other.BLObjectID || (String.IsNullOrEmpty(BLObjectID) && String.IsNullOrEmpty(other.BLObjectID)));
		}

		public override int GetHashCode()
		{
			return AccountID.GetHashCode()
				^ NotificationType.GetHashCode()
				^ (String.IsNullOrEmpty(BLObjectID) ? 0 : BLObjectID.GetHashCode());
		}

		public static bool operator ==(NotificationID left, NotificationID right)
		{
			return left.Equals(right);
		}

		public static bool operator !=(NotificationID left, NotificationID right)
		{
			return !left.Equals(right);
		}
	}
}
