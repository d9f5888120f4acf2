/*
 * Listens on three event channels for video calls, conferences and webinars, asks the account's
 * server for form markup over an HTTP POST, and shows the returned markup as notification forms. A
 * call invite or a new conference or webinar notice leads to a request carrying a freshly
 * generated request id. The server's later markup message is acted on only if that id is still in
 * the pending list, and the id is removed when it matches. For calls, the user's actions on the
 * form are posted back to the server, and a cancel message closes the last call form shown. The
 * event logger, the pending ids and the last call form id are shared across these handlers.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.IO;
using System.Windows.Forms;
using System.Text;
using Json;
using Lib;
using Lib.Net;

namespace Plugin.VideoCallService
{
    /// <summary>
    /// Класс подписывается на события плагина ws 
    /// и обрабатывает их.
    /// </summary>
    public class MeetingServerListener : global::Plugin.ISBISPlugin
    {
        /// <summary>
        /// Тип закрытия
        /// </summary>
        public enum CloseReason
        {
            /// <summary>
            /// Закрытие вручную
            /// </summary>
            Manual = 0,
            /// <summary>
            /// Закрытие из-за внутренней ошибки
            /// </summary>
            InternalError = 1
        }

        /// <summary>
        /// Событие при закрытии экземпляра класса
        /// </summary>
        public event EventHandler<WebRtcListenerCloseEventArgs> Closed;

        /// <summary>
        /// Url аккаунта
        /// </summary>
        public global::Lib.AccountID AccountId
        {
            get
            {
                return _AccountId;
            }
        }

        /// <summary>
        /// Uuid пользователя
        /// </summary>
        public string Uuid
        {
            get
            {
                return _Uuid;
            }
        }

        /// <summary>
        /// Sid пользователя
        /// </summary>
        public string Sid
        {
            get
            {
                return _Sid;
            }
        }

        /// <summary>
        /// Браузер пользователя
        /// </summary>
        public string Browser
        {
            get
            {
                return _Browser;
            }
        }

        /// <summary>
        /// Домен пользователя
        /// </summary>
        public string Domain
        {
            get
            {
                return _Domain;
            }
        }

        /// <summary>
        /// Аккаунт на котором крутится оболочка
        /// </summary>
        private AccountID _AccountId;
        /// <summary>
        /// Sid пользователя
        /// </summary>
        private string _Sid;
        /// <summary>
        /// Uuid пользователя
        /// </summary>
        private string _Uuid;
        /// <summary>
        /// Браузер пользователя
        /// </summary>
        private string _Browser;
        /// <summary>
        /// Домен пользователя
        /// </summary>
        private string _Domain;

        /// <summary>
        /// ID формы с входящим видеозвонком
        /// </summary>
        private string _FormId;

        /// <summary>
        /// Признак закрытия видеоплагина
        /// </summary>
        private bool StateClosed = false;

        /// <summary>
        /// Класс, предоставляющий API для отображения системных сообщений на стороне клиента
        /// </summary>
        private Informer _Informer = Informer.Instance;

        /// <summary>
        /// Класс, логирующий события плагина
        /// </summary>
        private MeetingServerEventLogger _EventLogger = new MeetingServerEventLogger(null, null, null, null);

        /// <summary>
        /// Список сгенерированных для данного клиента _requestId. Для каждого входящего
        /// сообщения от непубличного описателя с _requestId, будет происходить поиск _requestId в этом списке.
        /// Если будет найдено совпадение, сообщение будет обработано, в противном случае
        /// сообщения будет отброшено.
        /// </summary>
        private List<string> _RequestIds = new List<string>();

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="AccountId">Url аккаунта пользователя.</param>
        /// <param name="Sid">Идентификатор сессии пользователя</param>
        /// <param name="Uuid">Uuid (c2id)</param>
        /// <param name="Browser">Браузер</param>
        public MeetingServerListener(AccountID AccountId, string Sid, string Uuid, string Browser)
        {
            // An invalid account or a null or empty sid or uuid is rejected with ArgumentException
            // before any subscription is made. A null browser is allowed and becomes an empty
            // string below.
            if (!AccountId.IsValid() || Sid == null || Uuid == null ||
                 Sid.Length <= 0 || Uuid.Length <= 0)
            {
                Log.WriteDebug("[" + AccountId + " | " + Browser + "]. Illegal arguments. Throwing exception");
                throw new ArgumentException("MeetingServerListener. Wrong arguments");
            }

            // Browser goes into every log prefix and is later checked with IsNullOrEmpty before
            // being sent as user_agent, so it is normalised to an empty string here.
            if (Browser == null) Browser = "";

            Log.WriteDebug("[" + AccountId + "|" + Browser + "]");
            _AccountId = AccountId;
            _Uuid = Uuid;
            _Sid = Sid;
            _Browser = Browser;
            // The domain is taken from the account id rather than passed in separately.
            _Domain = AccountId.Domain;

            Log.WriteDebug("[" + _AccountId + "|" + _Browser + "]. Подписываемся на события videocall.common, notificatorvideoconf");
            // Each channel gets its own handler: call messages and markup replies arrive on
            // videocall.common, conference notices on notificatorvideoconf and webinar notices on
            // notificationcenter.new. Shutdown removes the same three subscriptions.
            Subscribe("videocall.common", OnMeetingServerMessage);
            Subscribe("notificatorvideoconf", OnIncomingConference);
            Subscribe("notificationcenter.new", OnIncomingWebinar);
        }

        /// <summary>
        ///  Остановить выполнение потока
        /// </summary>
        public override void Shutdown()
        {
            Log.WriteDebug("[" + _AccountId + "|" + _Browser + "]. Отписываемся от событий videocall.common, notificatorvideoconf");
            // Unsubscribing stops all three handlers. It neither raises Closed nor sets
            // StateClosed; only Close does that.
            Unsubscribe("videocall.common");
            Unsubscribe("notificatorvideoconf");
            Unsubscribe("notificationcenter.new");
        }

        /// <summary>
        /// Создает WebRequest и отправляет тело запроса на сервер
        /// </summary>
        /// <param name="data">Тело запроса</param>
        /// <returns>Ответ сервера</returns>
        private string UploadString(string data)
        {
            try
            {
                Log.WriteDebug("[" + _AccountId + "|" + _Browser + "]. " + data);
                // The body is sent as UTF-8, and ContentLength is the byte count rather than the
                // string length, so non-ASCII text such as Cyrillic titles is measured correctly.
                byte[] bytes = Encoding.UTF8.GetBytes(data);
                // Every request goes to the account's base URL plus /webrtc/message, whatever the
                // message type is.
                Uri url = new Uri(_AccountId.UrlToString() + "/webrtc/message");

                TorvoviaHttpRequest httpWebRequest = TorvoviaHttpRequest.Create(url);
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/json";
                httpWebRequest.ContentLength = bytes.Length;
                // Each request gets a new cookie container carrying the session id, the user uuid
                // and a fixed useragent value that identify this client to the server.
                httpWebRequest.CookieContainer = new CookieContainer();

                httpWebRequest.CookieContainer.Add(url, new System.Net.Cookie("sid", _Sid));
                httpWebRequest.CookieContainer.Add(url, new System.Net.Cookie("CpsUserId", _Uuid));
                httpWebRequest.CookieContainer.Add(url, new System.Net.Cookie("useragent", "notifier"));

                using (Stream dataStream = httpWebRequest.GetRequestStream(null))
                {
                    dataStream.Write(bytes, 0, bytes.Length);
                }

                using (HttpWebResponse httpResponse = (HttpWebResponse)httpWebRequest.GetResponse(null))
                {
                    using (Stream stream = httpResponse.GetResponseStream())
                    {
                        using (StreamReader streamReader = new StreamReader(stream))
                        {
                            string result = streamReader.ReadToEnd();
                            Log.WriteDebug("[" + _AccountId + "|" + _Browser + "]. Ответ от сервера " +
                                                    httpResponse.StatusCode + " " + result);
                            // The body is read and logged before the status check, so a non-OK
                            // answer still shows up in the log; that answer is then turned into an
                            // exception.
                            if (httpResponse.StatusCode != HttpStatusCode.OK)
                                throw new Exception("Status code = " + httpResponse.StatusCode);

                            return result;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are logged here and rethrown, and each caller's own catch then stops
                // handling the current message.
                Log.WriteError("[" + _AccountId + "|" + _Browser + "]. " + e);
                throw e;
            }
        }

        /// <summary>
        /// Разбирает полученное сообщение в строку выделяя JSON
        /// </summary>
        /// <param name="message">Входная строка</param>
        /// <returns>Объект JSON</returns>
        private JsonObject ParseStompMessage(string message)
        {
            try
            {
                Log.WriteDebug("[" + _AccountId + "|" + _Browser + "]. " + message);
                Log.WriteDebug("[" + _AccountId + "|" + _Browser + "]. Заменяем лишние слэши и переводы строк");
                // Unescaping runs in a fixed order: doubled backslashes first, then backslash-n to
                // a newline, then backslash-quote to a quote. For example, {\"_type\":\"invite\"}
                // becomes {"_type":"invite"}.
                message = message.Replace("\\\\", "\\").Replace("\\n", "\n").Replace("\\\"", "\"");
                Log.WriteDebug("[" + _AccountId + "|" + _Browser + "]. Конвертируем в JSON следующее сообщение " + message);
                // Any replace or parse failure yields null, and every caller checks for null
                // before reading fields.
                return JsonConvert.Deserialize<JsonObject>(message);
            }
            catch (Exception e)
            {
                Log.WriteError("[" + _AccountId + "|" + _Browser + "]. " + e);
                return null;
            }
        }

        /// <summary>
        /// Метод рассматривает _requestId в контексте поиска в списке _RequestIds
        /// </summary>
        /// <param name="_id">Идентификатор запроса</param>
        /// <returns></returns>
        private bool GuardByRequestId(string _id)
        {
            // A null or empty id never matches, so markup without a usable id is dropped.
            if (_id == null || _id.Length <= 0) return false;

            string id = null;
            foreach (string _requestId in _RequestIds)
            {
                // The scan is linear with string equality, and the list stays short because each
                // id is removed once it matches.
                if (_requestId.Equals(_id)) { id = _requestId; break; }
            }

            // Removing the match makes each id single-use: a markup reply with id X is accepted
            // the first time and rejected on any repeat.
            if (id != null) { _RequestIds.Remove(id); return true; }
            return false;
        }

        /// <summary>
        /// Генерирует новый _requestId, добавляет в список обрабатываемых requestId и возвращает его.
        /// </summary>
        private string GenerateRequestId()
        {
            // The random GUID is stored before it is returned, so the matching markup reply can
            // pass GuardByRequestId.
            string requestId = Guid.NewGuid().ToString();
            _RequestIds.Add(requestId);
            return requestId;
        }

        /// <summary>
        /// Обработчик входящих сообщений сервера конференций
        /// </summary>
        /// <param name="data">JSON объект сообщения</param>
        private void OnMeetingServerMessage(JsonObject data)
        {
            try
            {
                Log.WriteDebug("[" + _AccountId + "|" + _Browser + "]. " + JsonConvert.Serialize(data, false));
                Log.WriteDebug("[" + _AccountId + "|" + _Browser + "]. Разбираем полученное сообщение");
                // The payload is a string field named Message that holds escaped JSON. A missing
                // field or a wrong type throws, and the catch below logs it.
                JsonObject json = ParseStompMessage((string)((JsonString)data["Message"]).Value);

                if (json == null)
                {
                    Log.WriteError("[" + _AccountId + "|" + _Browser + "]. Не удалось разобрать полученное сообщение. Json is null");
                    return;
                }

                string type = (string)((JsonString)json["_type"]).Value;
                Log.WriteDebug("[" + _AccountId + "|" + _Browser + "]. Обрабатываем сообщение " + type);
                // Only markup, invite and cancel are acted on; any other _type is ignored after
                // the debug log.
                switch (type)
                {
                    case ("markup"):
                        OnMarkup((JsonObject)json["_data"]);
                        break;
                    case ("invite"):
                        OnVideoCallInvite((JsonObject)json["_data"]);
                        break;
                    case ("cancel"):
                        OnVideoCallCancel((JsonObject)json["_data"]);
                        break;
                }
            }
            catch (Exception e)
            {
                Log.WriteError("[" + _AccountId + "|" + _Browser + "]. " + e);
            }
        }

        /// <summary>
        /// Обработчик сообщения с разметкой
        /// </summary>
        /// <param name="data">Разметка</param>
        private void OnMarkup(JsonObject data)
        {
            try
            {
                // Three checks run in order: the id must exist, it must be pending (and is
                // consumed at that point), and the data must name a type. The id is consumed even
                // if type then turns out to be missing.
                if (!data.ContainsKey("_requestId"))
                {
                    Log.WriteDebug("[" + _AccountId + "|" + _Browser + "]. Не обрабатываем сообщение, т.к. " +
                                            "data не содержит поля _requestId");
                    return;
                }

                if (!GuardByRequestId((string)(JsonString)data["_requestId"]))
                {
                    Log.WriteDebug("[" + _AccountId + "|" + _Browser + "]. Не обрабатываем сообщение, т.к. " +
                                            "_requestId " + (string)(JsonString)data["_requestId"] + " не найден");
                    return;
                }

                if (!data.ContainsKey("type"))
                {
                    Log.WriteDebug("[" + _AccountId + "|" + _Browser + "]. Не обрабатываем сообщение, т.к. _data.type не найден");
                    return;
                }

                Log.WriteDebug("[" + _AccountId + "|" + _Browser + "]. " + JsonConvert.Serialize(data, false));
                string type = (string)(JsonString)data["type"];
                // call, meeting and webinar are routed; webinar markup ends up handled exactly
                // like conference markup. Any other type is ignored.
                switch (type)
                {
                    case ("call"):
                        OnVideoCallMarkup(data);
                        break;
                    case ("meeting"):
                        OnConferenceMarkup(data);
                        break;
                    case ("webinar"):
                        OnWebinarMarkup(data);
                        break;
                }
            }
            catch (Exception e)
            {
                Log.WriteError("[" + _AccountId + "|" + _Browser + "]. " + e);
            }
        }

        /// <summary>
        /// Обработчик сообщения с приглашением
        /// </summary>
        /// <param name="data">Данные о приглашении</param>
        private void OnVideoCallInvite(JsonObject data)
        {
            try
            {
                Log.WriteDebug("[" + _AccountId + "|" + _Browser + "]. " + JsonConvert.Serialize(data, false));
                // Each invite replaces the logger with one bound to this room. Later Start and End
                // calls in the markup and form-result handlers therefore record against the most
                // recent invite.
                _EventLogger = new MeetingServerEventLogger(_Uuid,
                                                            _Sid,
                                                            (string)((JsonString)data["roomId"]),
                                                            _AccountId.UrlToString());
                // The raw invite data is recorded as a point event before the markup request is
                // built.
                _EventLogger.PointEvent("notifier_invite").StartPointContent = data;
                Log.WriteDebug("[" + _AccountId + "|" + _Browser + "]. Формируем get_markup запрос");
                JsonObject _getMarkupParams = new JsonObject();
                // The size of the primary screen is sent as width x height, for example 1920x1080.
                _getMarkupParams.Add("screenResolution", Screen.PrimaryScreen.Bounds.Width + "x" + Screen.PrimaryScreen.Bounds.Height);
                _getMarkupParams.Add("_requestId", GenerateRequestId());

                JsonObject _getMarkup = new JsonObject();
                _getMarkup.Add("_type", "get_markup");
                _getMarkup.Add("_data", _getMarkupParams);

                // The get_markup event started here is ended in OnVideoCallMarkup when the
                // matching markup arrives.
                _EventLogger.StartEvent("notifier_get_markup", _getMarkup);
                UploadString(JsonConvert.Serialize(_getMarkup, false));
            }
            catch (Exception e)
            {
                Log.WriteError("[" + _AccountId + "|" + _Browser + "]. " + e);
            }
        }

        /// <summary>
        /// Обработчик сообщения с разметкой видеозвонка
        /// </summary>
        /// <param name="data">Разметка входящего видеозвонка</param>
        private void OnVideoCallMarkup(JsonObject data)
        {
            try
            {
                Log.WriteDebug("MeetingServerListener OnVideoCallMarkup [" + _AccountId + "|" + _Browser + "]. " + JsonConvert.Serialize(data, false));
                // Closes the timing event that OnVideoCallInvite opened, with the received markup
                // as its content.
                _EventLogger.EndEvent("notifier_get_markup", data);

                MeetingServerEvent _creatingForm = _EventLogger.StartEvent("notifier_creating_form");

                Log.WriteDebug("MeetingServerListener OnVideoCallMarkup [" + _AccountId + "|" + _Browser + "]. Обрабатываем сообщение " +
                                        "с разметкой для уведомления о входящем видеозвонке");
                Log.WriteDebug("[" + _AccountId + "|" + _Browser + "]. " +
                                        "Обрабатываем сообщение с разметкой для уведомления о входящем видеозвонке");
                // The option keys are the ones InformerConfiguration reads: html, sound, width,
                // url, user_agent and sound_duration, with width and sound_duration as integers.
                // sound_duration is added only when the markup carries stopPlayer.
                JsonObject options = new JsonObject();
                options.Add("html", data["markup"]);
                options.Add("sound", "sound");
                options.Add("width", 380);
                options.Add("url", _AccountId.UrlToString());
                if (!String.IsNullOrEmpty(_Browser))
                    options.Add("user_agent", _Browser);
                if (data.ContainsKey("stopPlayer"))
                    options.Add("sound_duration", 60);

                Log.WriteDebug("[" + _AccountId + "|" + _Browser + "]. Создаем и показываем форму");
                FormInfo info = _Informer.Show(options);
                // Remembered so that a later cancel message can close this form; each new call
                // markup overwrites it.
                _FormId = info.Id;

                Log.WriteDebug("MeetingServerListener OnVideoCallMarkup [" + _AccountId + "|" + _Browser + "]. " +
                                        "Форма с id=" + info.Id + ", owner=" + info.Owner + " создана");

                JsonObject _createFormAnswerContent = new JsonObject();
                _createFormAnswerContent.Add("id", info.Id);
                _createFormAnswerContent.Add("owner", info.Owner);

                // A missing form is recorded as an error in the creation event, and that event is
                // still ended and uploaded below.
                if (info.Form == null)
                {
                    _createFormAnswerContent.Add("error", "Can't subscribe on OnResult event: info.Form is null");
                    _creatingForm.IsError = true;
                }

                _EventLogger.EndEvent("notifier_creating_form", _createFormAnswerContent);
                _EventLogger.Upload();

                // Only when this listener owns the form does it open the waiting event and
                // subscribe to results; OnVideoCallFormResult ends that event.
                if (info.Owner)
                {
                    _EventLogger.StartEvent("notifier_waiting_for_an_action");
                    Log.WriteDebug("[" + _AccountId + "|" + _Browser + "]. Owner созданной формы true, подписываемся на событие OnResult");
                    info.Form.OnResult += OnVideoCallFormResult;
                }
            }
            catch (Exception e)
            {
                Log.WriteError("[" + _AccountId + "|" + _Browser + "]. " + e);
            }
        }

        /// <summary>
        /// Обработчик сообщения с отменой видеозвонка
        /// </summary>
        /// <param name="data">Объект сообщения отмены видеозвонка</param>
        private void OnVideoCallCancel(JsonObject data)
        {
            try
            {
                Log.WriteDebug("[" + _AccountId + "|" + _Browser + "]. " + JsonConvert.Serialize(data, false));
                Log.WriteDebug("[" + _AccountId + "|" + _Browser + "]. Обрабатываем сообщение закрытия уведомления");
                // Closes the form remembered from the most recent call markup.
                _Informer.Close(_FormId);
                Log.WriteDebug("[" + _AccountId + "|" + _Browser + "]. Уведомление успешно закрыто");
            }
            catch (Exception e)
            {
                Log.WriteError("[" + _AccountId + "|" + _Browser + "]. " + e);
            }
        }

        /// <summary>
        /// OnResult обработчик результата, событие возникает при взаимодействии пользователя с формой, 
        /// посылает данные на сервер
        /// </summary>
        /// <param name="giSender">Отправитель события</param>
        /// <param name="parameters">Данные события</param>
        private void OnVideoCallFormResult(object giSender, InformerEventArgs parameters)
        {
            try
            {
                Log.WriteDebug("[" + _AccountId + "|" + _Browser + "]. " + parameters.EventName);
                // close events are ignored, and error events are logged as a point event; neither
                // kind is sent to the server.
                if (parameters.EventName == "close")
                {
                    Log.WriteDebug("[" + _AccountId + "|" + _Browser + "]. Получено событие close, не обрабатываем");
                    return;
                }


                if (parameters.EventName == "error")
                {
                    JsonObject _content = new JsonObject();
                    _content.Add("message", parameters.EventData);

                    MeetingServerEvent _evt = _EventLogger.PointEvent("notifier_form_error");
                    _evt.StartPointContent = _content;
                    _evt.IsError = true;
                    _EventLogger.Upload();
                    return;
                }

                Log.WriteDebug("[" + _AccountId + "|" + _Browser + "]. " +
                        "Формируем запрос для уведомления meeting server-a");
                JsonObject request = new JsonObject();
                // The form's event name becomes the message type, and its data, when non-empty,
                // becomes _data. For example, an event X with no data is sent as {"_type":"X"}.
                request.Add("_type", parameters.EventName);
                if (parameters.EventData != null && parameters.EventData.Length > 0)
                    request.Add("_data", parameters.EventData);

                // The logger is uploaded before the reply is posted, so the recorded action is
                // sent even if the post then fails.
                _EventLogger.EndEvent("notifier_waiting_for_an_action", request);
                _EventLogger.Upload();
                UploadString(JsonConvert.Serialize(request, false));
            }
            catch (Exception e)
            {
                Log.WriteError("[" + _AccountId + "|" + _Browser + "]. " + e);
            }
        }

        /// <summary>
        /// Обработчик сообщений о новых конференциях
        /// </summary>
        /// <param name="data"></param>
        private void OnIncomingConference(JsonObject data)
        {
            try {
                Log.WriteDebug("[" + _AccountId + "|" + _Browser + "]. " + JsonConvert.Serialize(data, false));
                Log.WriteDebug("[" + _AccountId + "|" + _Browser + "]. Разбираем полученное сообщение");

                // Uses the same escaped Message format as the call messages.
                JsonObject json = ParseStompMessage((string)((JsonString)data["Message"]).Value);
                if (json == null)
                {
                    Log.WriteError("[" + _AccountId + "|" + _Browser + "]. Не удалось разобрать полученное сообщение. Json is null");
                    return;
                }

                Log.WriteDebug("[" + _AccountId + "|" + _Browser + "]. Формируем get_meeting_markup запрос");
                JsonObject content = new JsonObject();
                content.Add("_type", "get_meeting_markup");
                JsonObject _data = new JsonObject();
                _data.Add("_requestId", GenerateRequestId());
                // Built with String.Format but giving the same width x height text as for calls.
                _data.Add("screenResolution", String.Format(@"{0}x{1}", Screen.PrimaryScreen.Bounds.Width, Screen.PrimaryScreen.Bounds.Height));

                // Optional fields are copied only when present: Date becomes time, and the nested
                // Params string supplies link, members and note.
                if (json.ContainsKey("Date"))
                    _data.Add("time", json["Date"]);


                if (json.ContainsKey("Params"))
                {
                    try
                    {
                        // Params is itself a JSON string inside the parsed message, so it is
                        // deserialized a second time.
                        JsonObject conferenceParams = JsonConvert.Deserialize<JsonObject>((string)((JsonString)json["Params"]).Value);

                        if (conferenceParams.ContainsKey("Ссылка"))
                            _data["url"] = conferenceParams["Ссылка"];

                        if (conferenceParams.ContainsKey("Участники"))
                            _data["members"] = conferenceParams["Участники"];

                        if (conferenceParams.ContainsKey("Примечание"))
                        {
                            // The note is read as a string, so a note of another JSON type throws
                            // and is caught below.
                            string title = (string)((JsonString)conferenceParams["Примечание"]).Value;
                            _data["title"] = new JsonString(title);
                        }
                    }
                    catch (Exception e)
                    {
                        // A malformed Params value is logged and skipped, and the request is still
                        // sent without url, members or title.
                        Log.WriteError("[" + _AccountId + "|" + _Browser + "]. " + e);
                    }
                }

                content["_data"] = _data;
                Log.WriteDebug("[" + _AccountId + "|" + _Browser + "]. Запрос get_meeting_markup сформирован " +
                                    JsonConvert.Serialize(content, false));
                UploadString(JsonConvert.Serialize(content, false));
            }
            catch (Exception e)
            {
                Log.WriteError("[" + _AccountId + "|" + _Browser + "]. " + e);
            }
        }

        /// <summary>
        /// Обработчик сообщения с разметкой конференции
        /// </summary>
        /// <param name="data">Разметка конференции</param>
        private void OnConferenceMarkup(JsonObject data)
        {
            try
            {
                Log.WriteDebug("[" + _AccountId + "|" + _Browser + "]. " + JsonConvert.Serialize(data, false));
                // Uses the same options as a call. The form id is not stored and no result handler
                // is attached, so cancel messages do not close this form and user actions on it
                // are not posted.
                JsonObject options = new JsonObject();
                options.Add("html", data["markup"]);
                options.Add("sound", "sound");
                options.Add("width", 380);
                options.Add("url", _AccountId.UrlToString());
                if (!String.IsNullOrEmpty(_Browser))
                    options.Add("user_agent", _Browser);
                if (data.ContainsKey("stopPlayer"))
                    options.Add("sound_duration", 60);

                Log.WriteDebug("[" + _AccountId + "|" + _Browser + "]. Создаем и показываем форму");
                FormInfo info = _Informer.Show(options);
                Log.WriteDebug("[" + _AccountId + "|" + _Browser + "]. Форма с id=" + info.Id + ", owner=" + info.Owner + " создана");
            }
            catch (Exception e)
            {
                Log.WriteError("[" + _AccountId + "|" + _Browser + "]. " + e);
            }
        }

        /// <summary>
        /// Обработчик сообщений о новых вебинарах.
        /// </summary>
        /// <param name="data"></param>
        private void OnIncomingWebinar(JsonObject data)
        {
            try
            {
                JsonObject json = ParseStompMessage((string)((JsonString)data["Message"]).Value);
                if (json == null)
                {
                    Log.WriteError("[" + _AccountId + "|" + _Browser + "]. Не удалось разобрать полученное сообщение. Json is null");
                    return;
                }

                // Only notices whose Type equals 12 lead to a markup request. A missing or
                // non-numeric Type throws and is logged.
                if ((int)(Json.JsonNumber)json["Type"] != 12) return;

                Log.WriteDebug("[" + _AccountId + "|" + _Browser + "]. Формируем get_webinar_markup запрос");
                JsonObject content = new JsonObject();
                content.Add("_type", "get_webinar_markup");
                JsonObject _data = new JsonObject();
                // Unlike the conference request, no screen resolution or member list is sent.
                _data.Add("_requestId", GenerateRequestId());

                if (json.ContainsKey("Date"))
                    _data.Add("time", json["Date"]);

                if (json.ContainsKey("Params"))
                {
                    try
                    {
                        JsonObject webinarParams = JsonConvert.Deserialize<JsonObject>((string)((JsonString)json["Params"]).Value);

                        if (webinarParams.ContainsKey("Ссылка"))
                            _data["url"] = webinarParams["Ссылка"];

                        if (webinarParams.ContainsKey("Примечание"))
                        {
                            string title = (string)((JsonString)webinarParams["Примечание"]).Value;
                            _data["title"] = new JsonString(title);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.WriteError("[" + _AccountId + "|" + _Browser + "]. " + e);
                    }
                }

                content["_data"] = _data;
                Log.WriteDebug("[" + _AccountId + "|" + _Browser + "]. " +
                                    "Запрос get_webinar_markup сформирован " + JsonConvert.Serialize(content, false));
                UploadString(JsonConvert.Serialize(content, false));
            }
            catch (Exception e)
            {
                Log.WriteError("[" + _AccountId + "|" + _Browser + "]. " + e);
            }
        }

        /// <summary>
        /// Обработчик сообщения с разметкой вебинара
        /// на данный момент все то же самое, как и с конференцией
        /// </summary>
        /// <param name="data">Разметка вебинара</param>
        private void OnWebinarMarkup(JsonObject data)
        {
            // Delegates entirely, so webinar forms behave like conference forms.
            OnConferenceMarkup(data);
        }

        /// <summary>
        /// Закрыть соединение.
        /// </summary>
        public void Close()
        {
            Log.WriteDebug("[" + _AccountId + "|" + _Browser + "]");
            // The public Close always reports the Manual reason.
            Close(CloseReason.Manual);
        }

        /// <summary>
        /// Закрыть соединение.
        /// </summary>
        private void Close(CloseReason reason)
        {
            // StateClosed makes closing one-shot: any later call returns before raising Closed
            // again.
            if (StateClosed)
            {
                return;
            }
            StateClosed = true;

            try
            {
                Log.WriteDebug("[" + _AccountId + "|" + _Browser + "]. " + reason);
                // Subscribers are invoked inside the try, so an exception thrown by one is logged
                // instead of reaching the caller of Close.
                if (Closed != null)
                {
                    Log.WriteDebug("[" + _AccountId + "|" + _Browser + "]. Оповещаем о закрытии");
                    Closed(this, new WebRtcListenerCloseEventArgs(reason));
                }
            }
            catch (Exception e)
            {
                Log.WriteError("[" + _AccountId + "|" + _Browser + "]. " + e);

            }
        }
    }

    /// <summary>
    /// Параметры события закрытия
    /// </summary>
    public class WebRtcListenerCloseEventArgs : EventArgs
    {
        private MeetingServerListener.CloseReason closeReason;
        public MeetingServerListener.CloseReason reason
        {
            get { return closeReason; }
        }

        /// <summary>
        /// Stores the reason that the reason property exposes.
        /// </summary>
        public WebRtcListenerCloseEventArgs(MeetingServerListener.CloseReason closeReason)
        {
            this.closeReason = closeReason;
        }
    }
}
