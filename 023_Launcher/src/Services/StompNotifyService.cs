using Json;
using Lib;
using Lib.Notifications;
using Plugin;
using System;
using System.IO;
using System.Collections.Generic;

namespace Launcher.Services
{
    /// <summary>
    /// The only shared state is the name-to-type dictionary. It is filled once in the constructor
    /// and then read when subscribing and when mapping a channel to a type.
    /// </summary>
    public class StompNotifyService
    {
        /// <summary>
        /// Raised for new and edited notifications from both formats. The int in the event args is
        /// the badge or count, and it is -1 when the message gives none.
        /// </summary>
        internal event EventHandler<StompNotificationEventArgs> NotificationReceived;
        /// <summary>
        /// Raised only by the old-format read handler, so only for servers below 3.7.3.150.
        /// </summary>
        internal event EventHandler<StompNotificationReadEventArgs> NotificationReaded;
        /// <summary>
        /// Raised by all three delete handlers. For newer servers it is also raised for a message
        /// read, since Notification.Message.Read is also routed to the NC delete handler.
        /// </summary>
        internal event EventHandler<StompNotificationDeleteEventArgs> NotificationDeleted;

        /// <summary>
        /// Keys are lower-cased event names, and each value is the type given at the first
        /// registration of that name. The key set is exactly the list of names sent to the server
        /// on subscribe.
        /// </summary>
        private Dictionary<string, NotificationType> _Dic_EventType_NotificationType = new Dictionary<string, NotificationType>();

        public StompNotifyService()
        {
            // Each event gets an empty handler, so raising it never meets a null delegate; the
            // handlers below invoke the events without a null check.
            NotificationReceived += terminator;
            NotificationReaded += terminator;
            NotificationDeleted += terminator;

            // Доставка сообщений с конкретным типом контента
            _RegistrateEventType("Notification.Message.New", _StompClient_OnNotification, Lib.Notifications.NotificationType.NotificationMessage);
            // Each call both records the name's type and subscribes the handler. Names are
            // lower-cased inside, so the casing written here does not matter.
            _RegistrateEventType("Notification.Message.Edited", _StompClient_OnNotification, Lib.Notifications.NotificationType.NotificationMessage);
            _RegistrateEventType("Notification.Message.Read", _StompClient_OnNotificationRead, Lib.Notifications.NotificationType.NotificationMessage);
            _RegistrateEventType("Notification.Message.Deleted", _StompClient_OnNotificationDelete, Lib.Notifications.NotificationType.NotificationMessage);

            _RegistrateEventType("Notification.News.New", _StompClient_OnNotification, Lib.Notifications.NotificationType.NotificationNews);
            _RegistrateEventType("Notification.News.Read", _StompClient_OnNotificationRead, Lib.Notifications.NotificationType.NotificationNews);
            _RegistrateEventType("Notification.News.Deleted", _StompClient_OnNotificationDelete, Lib.Notifications.NotificationType.NotificationNews);

            _RegistrateEventType("Notification.Task.New", _StompClient_OnNotification, Lib.Notifications.NotificationType.NotificationTask);
            _RegistrateEventType("Notification.Task.Read", _StompClient_OnNotificationRead, Lib.Notifications.NotificationType.NotificationTask);
            _RegistrateEventType("Notification.Task.Deleted", _StompClient_OnNotificationDelete, Lib.Notifications.NotificationType.NotificationTask);

            // Calendar events, documents, tenders and meetings have no Read or Deleted name
            // registered here.
            _RegistrateEventType("Notification.CalendarEvent.New", _StompClient_OnNotification, Lib.Notifications.NotificationType.NotificationCalendarEvent);

            _RegistrateEventType("Notification.Doc.Approved", _StompClient_OnNotification, Lib.Notifications.NotificationType.NotificationDocApproved);
            _RegistrateEventType("Notification.Doc.Rejected", _StompClient_OnNotification, Lib.Notifications.NotificationType.NotificationDocRejected);

            _RegistrateEventType("Notification.Tender.New", _StompClient_OnNotification, Lib.Notifications.NotificationType.NotificationTenderNew);
            _RegistrateEventType("Notification.Meeting.New", _StompClient_OnNotification, Lib.Notifications.NotificationType.NotificationMeetingNew);

            // Нотификация может послужить основание на что то 
            _RegistrateEventType("NotificationCenter.New", _StompClient_OnNotificationNC);
            // These two names are registered with no type, so their dictionary type is Undefined.
            // Their handlers take the type from the message itself.
            _RegistrateEventType("NotificationCenter.Delete", _StompClient_OnNotificationDeleteNC);

            //Новый формат старые типы
            _RegistrateEventType("Notification.Message.New", _StompClient_OnNotificationNC);
            // These names are already in the dictionary, so registering them again keeps the
            // earlier type and only adds a second dispatcher subscription. The version checks in
            // the two handler families let only one of them act for a given account.
            _RegistrateEventType("Notification.Message.Edited", _StompClient_OnNotificationNC);
            _RegistrateEventType("Notification.Message.Deleted", _StompClient_OnNotificationDeleteNC);
            // For newer servers, a read on the message channel goes to the NC delete handler, so
            // it is reported through NotificationDeleted, with the type taken from the message.
            _RegistrateEventType("Notification.Message.Read", _StompClient_OnNotificationDeleteNC);
        }

        /// <summary>
        /// Empty default handler attached to all three events in the constructor; it ignores its
        /// arguments.
        /// </summary>
        void terminator(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Only a created, loaded or re-authorized account (one with a new SID) leads to a
        /// subscription. Any other action is ignored, and no unsubscribe happens here. A missing or bad AccountID stops the method before the
        /// second try block, because that block's log message needs accountId.
        /// </summary>
        internal void AccountUpdated(JsonObject eventInfo)
        {
            AccountID accountId;
            try {
                accountId = AccountID.Parse(((JsonString)eventInfo["AccountID"]).Value);
            }
            catch (Exception ex) {
                Log.WriteError("Exception" + ex);
                return;
            }

            try {
                Log.WriteDebug("Use STOMP, accountID = " + accountId);

                // Enum.Parse throws on a name that is not an AccountAction member; the catch below
                // logs that together with the account id.
                AccountAction action = (AccountAction)Enum.Parse(typeof(AccountAction), ((JsonString)eventInfo["Action"]).Value);

                if (action == AccountAction.AccountCreated || action == AccountAction.AccountLoaded || action == AccountAction.AccountSidUpdated) {
                    string sid = ((JsonString)eventInfo["Sid"]).Value;
                    // The SID comes from the event itself and is passed on unchanged, with the
                    // account, to the StompService call.
                    _SubscribeToEvents(accountId, sid);
                }
            }
            catch (Exception ex) {
                Log.WriteError(string.Format("Can't connect to stomp service. AccountID = {0}, Exception: {1}", accountId, ex));
            }
        }

        /// <summary>
        /// The type defaults to Undefined for names whose handlers read the type from the message.
        /// A repeated name keeps its first type, but Subscribe is still called each time with the
        /// handler given in that call.
        /// </summary>
        private void _RegistrateEventType(string eventName, AcceptEventHandler eventHandler, Lib.Notifications.NotificationType notificationType = Lib.Notifications.NotificationType.Undefined)
        {
            // Lower-casing makes the key match _GetNotificationType, which lower-cases the
            // incoming channel the same way.
            string en = eventName.ToLower();

            if (!_Dic_EventType_NotificationType.ContainsKey(en)) {
                _Dic_EventType_NotificationType.Add(en, notificationType);
            }

            Program.Dispatcher.Subscribe(en, eventHandler);
        }

        /// <summary>
        /// Sends every registered event name to the StompService extension in one MultipleSubscribe
        /// call for this account. Failures are logged and not rethrown, so the caller gets no
        /// error.
        /// </summary>
        private void _SubscribeToEvents(AccountID accountId, string sid)
        {
            try {
                // добавляем клиента на который будет слушаться событие
                Log.WriteDebug(string.Format("Добавлен клиент {0}", accountId));

                
                TORVOVIAObject obj = null;
                try {
                    // The extension is requested by name and version on each call and released in
                    // the finally block, so no handle is kept between calls.
                    obj = Program.Dispatcher.GetExtension("StompService", "1.0.0.0", new JsonObject());
                    // Arguments go in this order: account, SID, the deduplicated lower-cased
                    // names, and the install id. There are 17 names after the constructor, because
                    // the four repeated message names add no keys.
                    Program.Dispatcher.CallExtensionMethod(
                        obj, 
                        "MultipleSubscribe", 
                        new object[] { 
                            accountId, 
                            sid,
                            new List<string>(_Dic_EventType_NotificationType.Keys).ToArray(), 
                            Program.InstallID 
                        }
                    );
                }
                catch (Exception ex) {
                    // Logged at debug level only; errors from the extension call itself never
                    // reach the outer catch.
                    Log.WriteDebug("StompService Subscribe exception " + ex);
                }
                finally {
                    // obj stays null when GetExtension throws, so only an extension that was
                    // actually obtained is released.
                    if (obj != null)
                        Program.Dispatcher.ReleaseExtension(obj);
                }
            }
            catch (Exception err)
            {
                // Reached only by errors outside the inner try, such as one thrown from
                // ReleaseExtension in the finally block.
                Log.WriteError(string.Format("Ошибка подписки на события: {0}", err));
            }
        }

        /// <summary>
        /// An unregistered channel gives Undefined instead of throwing. The lookup ignores letter
        /// case.
        /// </summary>
        private Lib.Notifications.NotificationType _GetNotificationType(string channel)
        {
            string cn = channel.ToLower();

            if (_Dic_EventType_NotificationType.ContainsKey(cn)) {
                return _Dic_EventType_NotificationType[cn];
            }
            else {
                return Lib.Notifications.NotificationType.Undefined;
            }
        }

        #region Новый формат
        /// <summary>
        /// Handles the old message format, for accounts whose server reports a BlServiceVersion
        /// below 3.7.3.150. It builds a Notification by hand from the message and its nested Params
        /// string, then raises NotificationReceived. Any parse or cast failure drops the whole
        /// notification and is logged.
        /// </summary>
        private void _StompClient_OnNotification(JsonObject eventInfo)
        {
            try
            {
                AccountID accountId = AccountID.Parse(((JsonString)eventInfo["AccountID"]).Value);
                string channel = ((JsonString)eventInfo["Channel"]).Value;
                // Undoes one level of escaping: first each double backslash becomes one, then each
                // backslash-quote becomes a plain quote. For example, the text {\"Id\":\"7\"}
                // becomes {"Id":"7"} before it is deserialized.
                string jsonString = ((JsonString)eventInfo["Message"]).Value.Replace(@"\\", @"\").Replace(@"\""", @"""");

                // В старом формате посылаются оповещения всех типов
                // Если версия сервера меньше 
                var account = Program.AccountManager.GetAccount(accountId);
                if (account == null || new Version(((JsonString)account["BlServiceVersion"]).Value) >= new Version("3.7.3.150"))
                    return;

                string baseurl = accountId.UrlToString();

                JsonObject obj = JsonConvert.Deserialize<JsonObject>(jsonString);
                /* Все параметры у нотификации в поле Params */
                var paramsString = (JsonString)obj["Params"];
                // Params is itself a JSON string, so it is deserialized a second time. Every field
                // read below except Text and Date comes from it.
                var paramsObj = JsonConvert.Deserialize<JsonObject>(paramsString.Value);
                
                // A missing or non-string Id gives an empty id rather than an error.
                string id = paramsObj.ContainsKey("Id") && paramsObj["Id"] is JsonString ? ((JsonString)paramsObj["Id"]).Value : string.Empty;
                string theme = null;
                if (paramsObj.ContainsKey("Theme"))
                {
                    theme = ((JsonString)paramsObj["Theme"]).Value;
                }

                // The type comes from the channel name through the dictionary, so an unregistered
                // channel gives Undefined.
                var nid = new Lib.Notifications.NotificationID(accountId, _GetNotificationType(channel), id, theme);
                var notification = new Lib.Notifications.Notification(nid);
                notification.Site = accountId.Domain;
                
                if (obj.ContainsKey("Text"))
                {
                    notification.Text = ((JsonString)obj["Text"]).Value;
                }

                if (obj.ContainsKey("Date"))
                {
                    string dt = ((JsonString)obj["Date"]).Value;
                    if (!dt.Contains("+")) {
                        // A time without '+' is taken as UTC+03. For example, 10:00 becomes
                        // 10:00+03, and DateTime.Parse then converts it to local time.
                        dt += "+03";
                    }
                    notification.DateTime = DateTime.Parse(dt);
                }
                else
                {
                    // Without a Date, the local current time is used.
                    notification.DateTime = DateTime.Now;
                }

                if (paramsObj.ContainsKey("Link"))
                {
                    notification.Link = ((JsonString)paramsObj["Link"]).Value;
                    // Absolute links are kept as they are; relative ones get the account base url
                    // in front.
                    if (!new Uri(notification.Link, UriKind.RelativeOrAbsolute).IsAbsoluteUri)
                    {
                        notification.Link = (baseurl + notification.Link);
                    }
                }
                else
                {
                    // Fallback links exist only for the message, task and news types. Every other
                    // type leaves Link at the Notification default.
                    switch (notification.ID.NotificationType)
                    {
                        case NotificationType.NotificationMessage:
                            notification.Link = baseurl + "/contacts.html";
                            break;
                        case NotificationType.NotificationTask:
                            notification.Link = baseurl + "/mydoc.html";
                            break;
                        case NotificationType.NotificationNews:
                            notification.Link = baseurl + "/#";
                            break;
                    }
                }

                // -1 marks a missing badge in the event args.
                int badge = -1;
                if (paramsObj.ContainsKey("Badge"))
                {
                    badge = (int)((JsonNumber)paramsObj["Badge"]).Value;
                }

                if (paramsObj.ContainsKey("Sender"))
                {
                    var senderObj = (JsonObject)paramsObj["Sender"];
                    var sender = new NotificationSender();

                    // Each sender field is read only when it is present with the expected JSON
                    // type, so a malformed sender field is skipped instead of failing the
                    // notification.
                    if (senderObj.ContainsKey("Id") && senderObj["Id"].JsonTypeCode == JsonTypeCode.String)
                    {
                        sender.Uuid = ((JsonString)senderObj["Id"]).Value;
                    }
                    if (senderObj.ContainsKey("Face") && senderObj["Face"].JsonTypeCode == JsonTypeCode.Number)
                    {
                        sender.Face = (int)((JsonNumber)senderObj["Face"]).Value;
                    }
                    if (senderObj.ContainsKey("Name") && senderObj["Name"].JsonTypeCode == JsonTypeCode.String)
                    {
                        sender.Name = ((JsonString)senderObj["Name"]).Value;
                    }
                    if (senderObj.ContainsKey("Department") && senderObj["Department"].JsonTypeCode == JsonTypeCode.String)
                    {
                        sender.Department = ((JsonString)senderObj["Department"]).Value;
                    }

                    notification.Sender = sender;

                    // Avatars are looked up only for message and task notifications. Other types
                    // get no image here unless the news avatar below sets one.
                    if (nid.NotificationType == NotificationType.NotificationMessage || nid.NotificationType == NotificationType.NotificationTask)
                    {
                        var account_t = Program.AccountManager.GetAccount(accountId);
                        if (string.IsNullOrEmpty(notification.Sender.Uuid))
                        {
                            notification.Image = Program.AvatarManager.GetPathForImageByFaceID(account_t, notification.Sender.Face,
                                true);
                        }
                        else
                        {
                            // new Guid throws on a Uuid that is not a GUID, which aborts the
                            // notification through the outer catch. The value 40 is passed to the
                            // avatar manager as is.
                            notification.Image = Program.AvatarManager.GetPathForImageByUUID(account_t,
                                new Guid(notification.Sender.Uuid), 40);

                            if (string.IsNullOrEmpty(
                                notification.Image)) // попробуем получить для пользователя из отдела 'служба поддержки'
                            {
                                // When the UUID lookup gives nothing, the face id is tried, as for
                                // a sender without a UUID.
                                notification.Image = Program.AvatarManager.GetPathForImageByFaceID(account_t,
                                    notification.Sender.Face, true);
                            }
                        }
                    }
                }

                // Document gives exactly one entry. Its Id, Name and Link are read without checks,
                // so a missing one fails the whole notification.
                if (paramsObj.ContainsKey("Document"))
                {
                    var docObj = (JsonObject)paramsObj["Document"];
                    notification.Documents = new List<NotificationDocument>();

                    var doc = new NotificationDocument();
                    doc.Id = ((JsonString)docObj["Id"]).Value;
                    doc.Name = ((JsonString)docObj["Name"]).Value;
                    doc.Link = ((JsonString)docObj["Link"]).Value;
                    if (!new Uri(doc.Link, UriKind.RelativeOrAbsolute).IsAbsoluteUri)
                    {
                        doc.Link = (baseurl + doc.Link);
                    }

                    notification.Documents.Add(doc);
                }

                if (paramsObj.ContainsKey("AttachedFiles"))
                {
                    JsonArray files = (JsonArray)paramsObj["AttachedFiles"];
                    notification.AttachedFiles = new List<NotificationDocument>();

                    // Each attachment needs an Id, Name, Link and numeric Size. One bad entry
                    // fails the whole notification, not just that file.
                    foreach (JsonObject file in files)
                    {
                        var doc = new NotificationDocument();
                        doc.Id = ((JsonString)file["Id"]).Value;
                        doc.Name = ((JsonString)file["Name"]).Value;
                        doc.Link = ((JsonString)file["Link"]).Value;
                        if (!new Uri(doc.Link, UriKind.RelativeOrAbsolute).IsAbsoluteUri)
                        {
                            doc.Link = (baseurl + doc.Link);
                        }
                        doc.Size = (long)((JsonNumber)file["Size"]).Value;

                        notification.AttachedFiles.Add(doc);
                    }
                }

                // News avatars arrive as base64 text and are converted by Helpers.ImageToPng64. A
                // non-string Avatar is ignored, but bad base64 makes Convert.FromBase64String
                // throw and drops the notification.
                if (nid.NotificationType == NotificationType.NotificationNews && paramsObj.ContainsKey("News"))
                {
                    JsonObject news = (JsonObject)paramsObj["News"];
                    if (news.ContainsKey("Avatar"))
                    {
                        var avatarObj = news["Avatar"];
                        if (avatarObj.JsonTypeCode == JsonTypeCode.String)
                        {
                            string picture = ((JsonString)avatarObj).Value;
                            notification.Image = Helpers.ImageToPng64(Convert.FromBase64String(picture));
                        }
                    }
                }

                // The channel keeps the case the server sent, so it is lower-cased before the
                // check, as in the NC handler.
                bool isEdited = channel.ToLower().EndsWith("edited");

                // The event args carry the notification, the badge (-1 if absent) and the edited
                // flag.
                NotificationReceived(this, new StompNotificationEventArgs(notification, badge, isEdited));
            }
            catch (Exception ex)
            {
                Log.WriteError(string.Format("Ошибка обработки OnNotification: {0}", ex));
            }
        }

        #endregion

        /// <summary>
        /// Reads the NC message's top-level fields into out values. Missing fields are logged as
        /// warnings and replaced by defaults: an empty GUID, type 0, count -1, empty text, the
        /// current time and empty Params. A field present with the wrong JSON type still throws on
        /// the cast.
        /// </summary>
        private void _ParseStompMessage(string message, out string uuid, out int type, out int count, out string text, out DateTime date, out string paramsJsonString)
        {
            /* Обработка в формате с указанием типа нотификации */
            JsonObject obj = JsonConvert.Deserialize<JsonObject>(message);

            // Обязательный параметр :GUID
            if (obj.ContainsKey("GUID"))
            {
                uuid = ((JsonString)obj["GUID"]).Value;
                if (string.IsNullOrEmpty(uuid))
                {
                    Log.WriteWarning("Поле \"GUID\" пусто");
                }
            }
            else
            {
                uuid = "";
                Log.WriteWarning("В пакете отсутствует обязательное поле \"GUID\"");
            }

            // Обязательный параметр Type
            if (obj.ContainsKey("Type"))
            {
                type = (int)((JsonNumber)obj["Type"]).Value;
            }
            else
            {
                type = 0;
                Log.WriteWarning("В пакете отсутствует обязательное поле \"Type\"");
            }

            // Обязательный параметр Count
            if (obj.ContainsKey("Count"))
            {
                count = (int)((JsonNumber)obj["Count"]).Value;
            }
            else
            {
                count = -1;
                Log.WriteWarning("В пакете отсутствует обязательное поле \"Count\", будет использовано значение -1");
            }

            /* Не обязательно поле */
            if (obj.ContainsKey("Text"))
            {
                text = ((JsonString)obj["Text"]).Value;
            }
            else
            {
                text = "";
            }

            /* Обязательный параметр Date */
            if (obj.ContainsKey("Date"))
            {
                string tmpDate = ((JsonString)obj["Date"]).Value;
                if (!tmpDate.Contains("+"))
                {
                    // Same offset rule as in the old handler: a time with no '+' is treated as
                    // UTC+03.
                    tmpDate = tmpDate + "+03";
                }
                date = DateTime.Parse(tmpDate);
            }
            else
            {
                date = DateTime.Now;
                Log.WriteWarning("В пакете отсутствует обязательное поле \"Date\", будет использовано текущее время " + date);
            }

            /* Обязательный параметр Params */
            if (obj.ContainsKey("Params"))
            {
                paramsJsonString = ((JsonString)obj["Params"]).Value;
            }
            else
            {
                paramsJsonString = "";
                Lib.Log.WriteWarning("В пакете отсутствует обязательное поле \"Params\"");
            }
        }

        #region Formats and methods for work with notification

        /// <summary>
        /// Обработка нотификации New в NotificationCenter
        /// </summary>
        /// <param name="eventInfo"></param>
        private void _StompClient_OnNotificationNC(JsonObject eventInfo)
        {
            try
            {
                /* Идентификатор */
                AccountID accountId = AccountID.Parse(((JsonString)eventInfo["AccountID"]).Value);

                // В старом формате посылаются оповещения всех типов
                // Если версия сервера меньше 
                var account = Program.AccountManager.GetAccount(accountId);
                if (account == null || new Version(((JsonString)account["BlServiceVersion"]).Value) < new Version("3.7.3.150"))
                    return;

                /* Получить тип сообщения int и string */
                string channel = ((JsonString)eventInfo["Channel"]).Value.ToLower();
                // The channel was lower-cased just above, so this matches Edited in any letter
                // case.
                bool isEdit = channel.EndsWith("edited");

                /* Получить сообщение */
                string jsonString = ((JsonString)eventInfo["Message"]).Value.Replace(@"\\", @"\").Replace(@"\""", @"""");

                String uuid;
                int type;
                int count;
                string text;
                DateTime date;
                string paramsJsonString;
                // All fields come from the message, with the defaults of _ParseStompMessage used
                // for missing ones.
                _ParseStompMessage(jsonString,
                                    out uuid,
                                    out type,
                                    out count,
                                    out text,
                                    out date,
                                    out paramsJsonString);

                // Messages of type 12 are dropped without raising any event.
                if (type == 12)
                {
                    return;
                }

                // On the message New and Edited channels, the type is set to 3 whatever the
                // message said. A string Id and a numeric Badge in Params replace the GUID and
                // Count read above; if they are absent, the parsed values stay.
                if(channel == "notification.message.new" || channel == "notification.message.edited")
                {
                    type = 3;
                    JsonObject paramsJsonObj = JsonConvert.Deserialize<JsonObject>(paramsJsonString);
                    if (paramsJsonObj.ContainsKey("Id") && paramsJsonObj["Id"].JsonTypeCode == JsonTypeCode.String)
                    {
                        uuid = ((JsonString)paramsJsonObj["Id"]).Value;
                    }
                    if (paramsJsonObj.ContainsKey("Badge") && paramsJsonObj["Badge"].JsonTypeCode == JsonTypeCode.Number)
                    {
                        count = (int)((JsonNumber)paramsJsonObj["Badge"]).Value;
                    }
                }

                /* Добавить сообщение в кеш и получить Notifyca*/
                Notification notifycaation = Notification.Create(accountId, uuid, type, text, date, paramsJsonString, Program.IconManager.GetPathForIconByLink);

                // count is -1 when neither Count nor a message Badge was given.
                NotificationReceived(this, new StompNotificationEventArgs(notifycaation, count, isEdit));
            }
            catch (Exception ex)
            {
                Log.WriteError(string.Format("Ошибка: {0}", ex.ToString()));
            }
        }

        /// <summary>
        /// Обработка нотификации Delete в NotificationCenter
        /// </summary>
        /// <param name="eventInfo"></param>
        private void _StompClient_OnNotificationDeleteNC(JsonObject eventInfo)
        {
            // Handles NotificationCenter.Delete and, for newer servers, the message Deleted and
            // Read names. GUID and Type are read directly here without the defaults of
            // _ParseStompMessage, so a message without them raises nothing.
            try
            {
                /* Идентификатор */
                AccountID accountId = AccountID.Parse(((JsonString)eventInfo["AccountID"]).Value);

                // В старом формате посылаются оповещения всех типов
                // Если версия сервера меньше 
                var account = Program.AccountManager.GetAccount(accountId);
                if (account == null || new Version(((JsonString)account["BlServiceVersion"]).Value) < new Version("3.7.3.150"))
                    return;

                /* Получить тип сообщения int и string */
                string channel = ((JsonString)eventInfo["Channel"]).Value;

                /* Получить сообщение */
                string jsonString = ((JsonString)eventInfo["Message"]).Value.Replace(@"\\", @"\").Replace(@"\""", @"""");
                // Заменяем \\n (отметку конца строки в параметрах нотификации) на \\m для конвертации в json
                // Заменяем \n (обычный перенос на новую строку) для отметки новой строки в нотификации
                // Заменить \\m на \\n для корректного отображения текста
                jsonString = jsonString.Replace(@"\\n", @"\\m").Replace(@"\n", "\n").Replace(@"\\m", @"\\n");

                JsonObject obj = JsonConvert.Deserialize<JsonObject>(jsonString);
                string id = ((JsonString)obj["GUID"]).Value;
                // The numeric Type is cast to NotificationTypeNC and mapped by
                // Notification.NotyficationTypeFromNC; the channel's dictionary type is not used.
                NotificationTypeNC type = (NotificationTypeNC)(int)((JsonNumber)obj["Type"]).Value;
                NotificationType nt = Notification.NotyficationTypeFromNC(type);
                // Without a ThemeId, the id carries null as its theme, while the old-format read
                // and delete handlers pass an empty string.
                string themeId = null;
                if (obj.ContainsKey("ThemeId"))
                {
                    themeId = ((JsonString)obj["ThemeId"]).Value;
                }

                NotificationDeleted(this, new StompNotificationDeleteEventArgs(new Lib.Notifications.NotificationID(accountId, nt, id, themeId), channel));
            }
            catch (Exception ex)
            {
                Log.WriteError(string.Format("Ошибка: {0}", ex.ToString()));
            }
        }

        /// <summary>
        /// Обработка нотификации Read и Delete в NotificationCenter
        /// </summary>
        /// <param name="eventInfo"></param>
        private void _StompClient_OnNotificationRead(JsonObject eventInfo)
        {
            try
            {
                AccountID accountId = AccountID.Parse(((JsonString)eventInfo["AccountID"]).Value);
                string channel = ((JsonString)eventInfo["Channel"]).Value;
                string jsonString = ((JsonString)eventInfo["Message"]).Value.Replace(@"\\", @"\").Replace(@"\""", @"""");
                // In this three-step rewrite, a literal backslash-n becomes a real line break. A
                // double backslash-n is parked as \\m and then restored, so it stays a double
                // backslash-n for the JSON parser.
                jsonString = jsonString.Replace(@"\\n", @"\\m").Replace(@"\n", "\n").Replace(@"\\m", @"\\n");

                // В старом формате посылаются оповещения всех типов
                // Если версия сервера меньше 
                var account = Program.AccountManager.GetAccount(accountId);
                // Newer servers are skipped here; their read events on the message channel go to
                // the NC delete handler instead.
                if (account == null || new Version(((JsonString)account["BlServiceVersion"]).Value) >= new Version("3.7.3.150"))
                    return;

                JsonObject obj = JsonConvert.Deserialize<JsonObject>(jsonString);
                // Old-format messages identify the item by Id, where the NC format uses GUID.
                string id = ((JsonString)obj["Id"]).Value; /* В старом формате использовался id*/
                NotificationType nt = _GetNotificationType(channel);

                // The theme is passed as an empty string because the old read message carries
                // none.
                NotificationReaded(this, new StompNotificationReadEventArgs(new Lib.Notifications.NotificationID(accountId, nt, id, ""), channel));
            }
            catch (Exception ex)
            {
                Log.WriteError(string.Format("ошибка обработки OnNotificationRead: {0}", ex));
            }
        }

        /// <summary>
        /// Обработка нотификации Read и Delete в NotificationCenter
        /// </summary>
        /// <param name="eventInfo"></param>
        private void _StompClient_OnNotificationDelete(JsonObject eventInfo)
        {
            // Old-format counterpart of _StompClient_OnNotificationRead, with the same parsing and
            // version gate, but it raises NotificationDeleted instead.
            try
            {
                AccountID accountId = AccountID.Parse(((JsonString)eventInfo["AccountID"]).Value);
                string channel = ((JsonString)eventInfo["Channel"]).Value;
                string jsonString = ((JsonString)eventInfo["Message"]).Value.Replace(@"\\", @"\").Replace(@"\""", @"""");
                jsonString = jsonString.Replace(@"\\n", @"\\m").Replace(@"\n", "\n").Replace(@"\\m", @"\\n");

                // В старом формате посылаются оповещения всех типов
                // Если версия сервера меньше 
                var account = Program.AccountManager.GetAccount(accountId);
                if (account == null || new Version(((JsonString)account["BlServiceVersion"]).Value) >= new Version("3.7.3.150"))
                    return;

                JsonObject obj = JsonConvert.Deserialize<JsonObject>(jsonString);
                string id = ((JsonString)obj["Id"]).Value; /* В старом формате использовался id*/
                // An unregistered channel maps to Undefined rather than failing.
                NotificationType nt = _GetNotificationType(channel);

                // The channel is passed as received, not lower-cased.
                NotificationDeleted(this,
                                    new StompNotificationDeleteEventArgs(
                                        new Lib.Notifications.NotificationID(accountId, nt, id, ""), channel));
            }
            catch (Exception ex)
            {
                Log.WriteError(string.Format("ошибка обработки OnNotificationDelete: {0}", ex));
            }
        }
        #endregion
    }
}
