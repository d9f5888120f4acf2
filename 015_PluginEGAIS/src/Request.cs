using System;

namespace Plugin.EGAIS {
    /// <summary>
    /// Выполняет POST запрос XML строки на адрес сервера
    /// </summary>
    internal class Request {
        protected readonly System.Uri _url;
        protected readonly string serverUrl;
        /// <summary>
        /// Конструктор класса, принимает адрес сервера
        /// </summary>
        /// <param name="url">Адрес сервера</param>
        public Request(System.Uri url) {
            if (url == null)
                throw new System.ArgumentException("URL cannot be null!");
            _url = url;
            // The string form is cached once, and Execute logs and posts to this exact text.
            serverUrl = _url.ToString();
        }

        /// <summary>
        /// Выполоняет POST запрос XML строки на адрес сервера
        /// </summary>
        /// <param name="xml">Строка для отправки</param>
        /// <returns><see cref="Ticket"/>Ответ сервера</returns>
        public Ticket Execute(string xml) {
            if (xml == null)
                throw new System.ArgumentException("XML cannot be null!");
            Log.toLog(string.Format("Send xml:\n{0}", xml.ToString()));
            Log.toLog(string.Format("Send to: {0}", serverUrl));
            // UploadFile returns null on send failures and on unreadable error responses; an HTTP
            // error page with a body still comes back as text and reaches the Ticket parser.
            string result = HttpRequest.UploadFile(serverUrl, xml.ToString());

            // Если результат от сервера = null
            if (result == null) {
                Log.toLog("Request.Execute request from server IS NULL");
                // Null here means "no reply", and callers treat it as a failed task without
                // throwing.
                return null;
            }

            // A reply that is empty or not XML throws from the Ticket constructor, and the caller
            // gets that exception.
            Ticket reply = new Ticket(result);
            Log.toLog(string.Format("Reply xml:\n{0}", reply.ToString()));
            return reply;
        }
    }
}
