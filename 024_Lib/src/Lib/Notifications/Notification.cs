/*
 * Models an incoming notification together with its sender, attached documents and counters.
 * Create is the entry point. It parses the JSON parameter string into a NotificationParams through
 * the small _Deserialize helpers, which only overwrite a field when the key exists with the
 * expected JSON type. Relative links are resolved against the account URL. The numeric type is
 * converted through NotyficationTypeFromNC, and the remaining pieces are assembled through the
 * full Notification constructor. NotificationsCounts is a separate value bag with element-wise
 * arithmetic and a JSON string form.
 */
namespace Lib.Notifications
{
	using Json;
	using System;
	using System.Collections.Generic;

	/// <summary>
	/// Identifies the sender either by Uuid or by Face, depending on which constructor is used; the
	/// other one keeps its default (null or 0).
	/// </summary>
	public class NotificationSender
	{
		public string Uuid { get; set; }
		public int Face { get; set; }
		public string Name { get; set; }
		public string Department { get; set; }

		/// <summary>
		/// Name and Department start empty rather than null, while Uuid stays null and Face stays
		/// 0.
		/// </summary>
		public NotificationSender()
		{
			Name = string.Empty;
			Department = string.Empty;
		}

		public NotificationSender(string uuid, string name, string department)
		{
			Uuid = uuid;
			Name = name;
			Department = department;
		}

		public NotificationSender(int face, string name, string department)
		{
			Face = face;
			Name = name;
			Department = department;
		}
	}

	/// <summary>
	/// A Size of -1 remains whenever no size was supplied or read.
	/// </summary>
	public class NotificationDocument
	{
		public string Id = "";
		public string Name = "";
		public string Link = "";
		public long Size = -1;

		public NotificationDocument()
		{
			Id = string.Empty;
			Name = string.Empty;
			Link = string.Empty;
			Size = -1;
		}

		public NotificationDocument(string id, string name, string link, long size = -1)
		{
			Id = id;
			Name = name;
			Link = link;
			Size = size;
		}
	}

	/// <summary>
	/// The notification class.
	/// </summary>
	public class Notification
	{
		/// <summary>
		/// The ID.
		/// </summary>
		public NotificationID ID;

		/// <summary>
		/// Date and time.
		/// </summary>
		public DateTime DateTime { get; set; }

		/// <summary>
		/// Site URL.
		/// </summary>
		public string Site { get; set; }

		/// <summary>
		/// The text.
		/// </summary>
		public string Text { get; set; }

		/// <summary>
		/// The link.
		/// </summary>
		public string Link { get; set; }

		/// <summary>
		/// The sender.
		/// </summary>
		public NotificationSender Sender { get; set; }

		/// <summary>
		/// The documents.
		/// </summary>
		public List<NotificationDocument> Documents { get; set; }

		/// <summary>
		/// The AttachedFiles.
		/// </summary>
		public List<NotificationDocument> AttachedFiles { get; set; }

		/// <summary>
		/// The image path.
		/// </summary>
		public string Image { get; set; }

		/// <summary>
		/// Уведомление отображается как новое у пользователя, но присутствует в других сессиях, при условии что есть более одного входа с других аккаунтов.
		/// </summary>
		public bool IsNotificationWasPresentInOtherAccounts { get; set; }
		/// <summary>
		/// Число сообщений в теме (ветке)
		/// </summary>
		public int ThemeMessagesCount { get; set; }

		/// <summary>
		/// Sets only the identifier; the lists stay null, the strings stay null and the counters
		/// stay zero.
		/// </summary>
		public Notification(NotificationID id)
		{
			ID = id;
		}

		/// <summary>
		/// The id string becomes the BLObjectID of the NotificationID. A null themeID is turned
		/// into NotificationID.NoThemeID there, and either list may be null.
		/// </summary>
		public Notification(string id, AccountID accountID, NotificationType notificationType, string themeID, DateTime dateTime,
			string site, string text, string link, NotificationSender sender
			, List<NotificationDocument> attachedFiles = null, List<NotificationDocument> attachedDocuments = null)
		{
			ID = new NotificationID(accountID, notificationType, id, themeID);
			DateTime = dateTime;
			Site = site;
			Text = text;
			Link = link;
			Sender = sender;
			AttachedFiles = attachedFiles;
			Documents = attachedDocuments;
			// The fields set from here on do not come from the arguments; Create overwrites Image
			// and ThemeMessagesCount afterwards when it has values for them.
			IsNotificationWasPresentInOtherAccounts = false;

			Image = string.Empty;
			ThemeMessagesCount = 0;
		}

		public static string GetSiteHostName(string site)
		{
			try {
				Uri siteUri = new Uri((!site.StartsWith("http://") && !site.StartsWith("https://")) ? "http://" + site : site);
				return siteUri.Host;
			}
			catch {
				return site;
			}
		}

		/// <summary>
		/// Конвертер нотфифкационного центра.
		/// </summary>
		/// <param name="notificationType">Тип уведомления.</param>
		/// <returns>Тип уведомления нотификационного центра.</returns>
		public static NotificationTypeNC NotyficationTypeToNC(NotificationType notificationType)
		{
			// Unmapped types are logged and fall back to ntInternalDocument, so this direction
			// never throws.
			switch (notificationType)
			{
				case NotificationType.NotificationDoc			    : return NotificationTypeNC.ntInternalDocument;
				case NotificationType.NotificationDocRejected		: return NotificationTypeNC.ntExternalDocumentRejected;
				case NotificationType.NotificationTask				: return NotificationTypeNC.ntTask;
				case NotificationType.NotificationMessage			: return NotificationTypeNC.ntMessage;
				case NotificationType.NotificationDocApproved		: return NotificationTypeNC.ntExternalDocumentApproved;
				case NotificationType.NotificationCalendarEvent     : return NotificationTypeNC.ntCalendarEvent;
				case NotificationType.NotificationNews				: return NotificationTypeNC.ntNews;
				case NotificationType.NotificationTenderNew         : return NotificationTypeNC.ntTender;
				case NotificationType.NotificationMeetingNew        : return NotificationTypeNC.ntMeeting;
				case NotificationType.NotificationDemand            : return NotificationTypeNC.ntDemand;	
				case NotificationType.NotificationWebinarStart      : return NotificationTypeNC.ntWebinar;
			}
			
			Log.WriteWarning(String.Format("Неизвестный тип уведомления: {0}. Будет возвращён тип {1}", notificationType, NotificationTypeNC.ntInternalDocument));
			return NotificationTypeNC.ntInternalDocument;
		}

		/// <summary>
		/// Конвертер нотфифкационного центра.
		/// </summary>
		/// <param name="notificationTypeNC">Тип уведомления нотификационного центра.</param>
		/// <returns>Тип уведомления.</returns>
		public static NotificationType NotyficationTypeFromNC(NotificationTypeNC notificationTypeNC)
		{
			// The reverse mapping is strict: any NC value without a case throws, and that
			// exception propagates out of Create.
			switch (notificationTypeNC)
			{
				case NotificationTypeNC.ntInternalDocument          : return NotificationType.NotificationDoc;
				case NotificationTypeNC.ntExternalDocumentRejected  : return NotificationType.NotificationDocRejected;
				case NotificationTypeNC.ntTask                      : return NotificationType.NotificationTask;
				case NotificationTypeNC.ntMessage                   : return NotificationType.NotificationMessage;
				case NotificationTypeNC.ntExternalDocumentApproved  : return NotificationType.NotificationDocApproved;
				case NotificationTypeNC.ntCalendarEvent             : return NotificationType.NotificationCalendarEvent;
				case NotificationTypeNC.ntNews                      : return NotificationType.NotificationNews;
				case NotificationTypeNC.ntTender                    : return NotificationType.NotificationTenderNew;
				case NotificationTypeNC.ntMeeting                   : return NotificationType.NotificationMeetingNew;
				case NotificationTypeNC.ntDemand                    : return NotificationType.NotificationDemand;
				case NotificationTypeNC.ntWebinar                   : return NotificationType.NotificationWebinarStart;
			}

			throw new Exception(String.Format("Неизвестный тип уведомления: {0}", notificationTypeNC));
		}

		private static void _LinkConvert(AccountID accountID, ref string link)
		{
			if(!String.IsNullOrEmpty(link))
			{
				Uri uri = new Uri(link, UriKind.RelativeOrAbsolute);
				if(!uri.IsAbsoluteUri)
				{
					if(link.StartsWith("/"))
						link = accountID.UrlToString() + link;
					else
						link = accountID.UrlToString() + "/" + link;
				}
			}
		}

		/// <summary>
		/// A missing key or a value of another JSON type leaves output unchanged, so the caller's
		/// defaults survive. For example, Badge and Sender.Face stay -1 when absent.
		/// </summary>
		private static void _DeserializeString(JsonObject jsonObject, string fieldName, ref string output)
		{
			if(jsonObject.ContainsKey(fieldName) && jsonObject[fieldName].JsonTypeCode == JsonTypeCode.String)
				output = ((JsonString)jsonObject[fieldName]).Value;
		}

		private static void _DeserializeInt32(JsonObject jsonObject, string fieldName, ref int output)
		{
			if(jsonObject.ContainsKey(fieldName) && jsonObject[fieldName].JsonTypeCode == JsonTypeCode.Number)
				output = (int)((JsonNumber)jsonObject[fieldName]).Value;
		}

		private static void _DeserializeInt64(JsonObject jsonObject, string fieldName, ref long output)
		{
			if(jsonObject.ContainsKey(fieldName) && jsonObject[fieldName].JsonTypeCode == JsonTypeCode.Number)
				output = (long)((JsonNumber)jsonObject[fieldName]).Value;
		}

		/// <summary>
		/// Returns null when the key is missing or holds a non-object; callers test for null before
		/// using it.
		/// </summary>
		private static JsonObject _DeserializeObject(JsonObject jsonObject, string fieldName)
		{
			JsonObject output = null;
			if (jsonObject.ContainsKey(fieldName) && jsonObject[fieldName].JsonTypeCode == JsonTypeCode.Object)
				output = (JsonObject)jsonObject[fieldName];
			return output;
		}

		/// <summary>
		/// Returns null when the key is missing or holds a non-array.
		/// </summary>
		private static JsonArray _DeserializeArray(JsonObject jsonObject, string fieldName)
		{
			JsonArray output = null;
			if (jsonObject.ContainsKey(fieldName) && jsonObject[fieldName].JsonTypeCode == JsonTypeCode.Array)
				output = (JsonArray)jsonObject[fieldName];
			return output;
		}

		/// <summary>
		/// Парсинг json-параметров нотификации
		/// </summary>
		private static NotificationParams _DeserializeParams(AccountID accountID, string paramsJsonString)
		{
			NotificationParams result = new NotificationParams();

			JsonObject json = JsonConvert.Deserialize<JsonObject>(paramsJsonString);

			// Link must be read before _LinkConvert runs, because the conversion works on the
			// value already in result.Link.
			_DeserializeString(json, "Id", ref result.Id);
			_DeserializeString(json, "Link", ref result.Link);
			_LinkConvert(accountID, ref result.Link);

			JsonObject jsonObjectSender = _DeserializeObject(json, "Sender");
			if (jsonObjectSender != null)
			{
				result.Sender = new NotificationParams.NotificationSender();
				_DeserializeString(jsonObjectSender, "Id", ref result.Sender.Id);
				_DeserializeInt32(jsonObjectSender, "Face", ref result.Sender.Face);
				_DeserializeString(jsonObjectSender, "Name", ref result.Sender.Name);
				_DeserializeString(jsonObjectSender, "Department", ref result.Sender.Department);
			}

			JsonObject jsonObjectDocument = _DeserializeObject(json, "Document");
			if (jsonObjectDocument != null)
			{
				// Only Id, Name and Link are read for the main document, so its Size stays -1.
				result.Document = new NotificationDocument();
				_DeserializeString(jsonObjectDocument, "Id", ref result.Document.Id);
				_DeserializeString(jsonObjectDocument, "Name", ref result.Document.Name);
				_DeserializeString(jsonObjectDocument, "Link", ref result.Document.Link);
				_LinkConvert(accountID, ref result.Document.Link);
			}

			JsonArray jsonObjectAttachedFiles = _DeserializeArray(json, "AttachedFiles");
			if (jsonObjectAttachedFiles != null)
			{
				result.AttachedFiles = new List<NotificationDocument>();

				// The typed foreach casts every array element to JsonObject, so each attached-file
				// entry must be a JSON object.
				foreach(JsonObject item in jsonObjectAttachedFiles)
				{
					NotificationDocument document = new NotificationDocument();
					_DeserializeString(item, "Id", ref document.Id);
					_DeserializeString(item, "Name", ref document.Name);
					_DeserializeString(item, "Link", ref document.Link);
					_LinkConvert(accountID, ref document.Link);
					_DeserializeInt64(item, "Size", ref document.Size);

					result.AttachedFiles.Add(document);
				}
			}

			// The icon link is resolved like the other links, so a relative icon path becomes an
			// absolute URL.
			_DeserializeString(json, "IconLink", ref result.IconLink);
			_LinkConvert(accountID, ref result.IconLink); // имхо возможна относительная ссылка
			_DeserializeInt32(json, "Badge", ref result.Badge);
			_DeserializeInt32(json, "ThemeMessagesCount", ref result.ThemeMessagesCount);
			_DeserializeString(json, "ThemeId", ref result.ThemeId);

			return result;
		}

		/// <summary>
		/// Maps an account and icon URL to the string stored as the notification's Image.
		/// </summary>
		public delegate string GetPathForIconByLink(AccountID accountID, string iconLink);

		/// <summary>
		/// Fails with an exception if type has no NotificationTypeNC mapping. Notification fields
		/// absent from the JSON keep their defaults.
		/// </summary>
		public static Notification Create(
			AccountID accountID,	// ид учетной записи
			string uuid,			// ид уведомления
			int type,				// тип уведомления
			string text,			// текст уведомления
			DateTime date,			// дата уведомления
			string paramsJsonString, // часть полезной нагрузки, приходит в json-строке
			GetPathForIconByLink getPathForIconByLink = null
		) 
		{
			NotificationParams notificationParams = _DeserializeParams(accountID, paramsJsonString);

			// Sender stays null when the JSON has no Sender object; otherwise the parsed Id
			// becomes the Uuid.
			NotificationSender notificationSender = null;
			if(notificationParams.Sender != null)
				notificationSender = new NotificationSender(notificationParams.Sender.Id, notificationParams.Sender.Name, notificationParams.Sender.Department);

			// documents is always a list, empty when no Document was parsed, whereas AttachedFiles
			// stays null when the array is absent.
			List<NotificationDocument> documents = new List<NotificationDocument>();
			if(notificationParams.Document != null)
				documents.Add(notificationParams.Document);

			// Site receives the full https account URL, not a host name.
			Notification notification = new Notification(uuid, accountID, NotyficationTypeFromNC((NotificationTypeNC)type), notificationParams.ThemeId, date,
				accountID.UrlToString() /*Set Site complete url*/, text, notificationParams.Link, notificationSender, notificationParams.AttachedFiles, documents);

			// Image stays the empty string set by the constructor when there is no callback or no
			// icon link.
			if(getPathForIconByLink != null && !String.IsNullOrEmpty(notificationParams.IconLink))
				notification.Image = getPathForIconByLink(accountID, notificationParams.IconLink);

			notification.ThemeMessagesCount = notificationParams.ThemeMessagesCount;

			return notification;
		}
	}

	/// <summary>
	/// Per-source notification counters.
	/// </summary>
	public class NotificationsCounts
	{
		public int Count;
		public int CountFromNC;
		public int CountFromService;

		public NotificationsCounts()
		{}
		
		public NotificationsCounts(int count, int countFromNC, int countFromService)
		{
			Count = count;
			CountFromNC = countFromNC;
			CountFromService = countFromService;
		}

		/// <summary>
		/// Adds element-wise into a new instance, for example (3,1,2) + (1,1,0) = (4,2,2). The
		/// operands are not modified, and a null operand throws.
		/// </summary>
		public static NotificationsCounts operator +(NotificationsCounts s1, NotificationsCounts s2)
		{
			return new NotificationsCounts(s1.Count + s2.Count, s1.CountFromNC + s2.CountFromNC, s1.CountFromService + s2.CountFromService);
		}

		public static NotificationsCounts operator -(NotificationsCounts s1, NotificationsCounts s2)
		{
			return new NotificationsCounts(s1.Count - s2.Count, s1.CountFromNC - s2.CountFromNC, s1.CountFromService - s2.CountFromService);
		}

		/// <summary>
		/// Writes the three counters as a JSON object keyed by field name.
		/// </summary>
		public override string ToString()
		{
			return JsonConvert.Serialize(new JsonObject()
			{
				{ "Count", Count },
				{ "CountFromNC", CountFromNC },
				{ "CountFromService", CountFromService },
			}, false);
		}
	}
}
