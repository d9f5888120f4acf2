using System.Collections.Generic;
using System.Diagnostics;

namespace Plugin.EGAIS {
    /// <summary>
    /// Класс задачи в ИС "Соблазн" для непроцесированных исходящих документов из ЕГАИС
    /// </summary>
    internal class TaskUnprocessed : Task {
        /// <summary>
        /// Конструктор класса
        /// </summary>
        /// <param name="connectToServer">Ссылка на объект связи с сервером</param>
        /// <param name="document">XML документа для отправки в ЕГАИС</param>
        public TaskUnprocessed(ConnectToServer connectToServer, long task, string document, System.Uri url, string FSRAR, string regex)
            : base(connectToServer, task, document, url, FSRAR, regex) {
        }
        /// <summary>
        /// Отправляет документ в УТМ и передаёт полученную квитанцию в ИС "Соблазн"
        /// </summary>
        /// <returns>Возвращает false при ошибке.</returns>
        public override bool Execute() {
            Stopwatch time = new Stopwatch();
            time.Start();
            // The document is posted only when the transport module reports the same FSRAR as the
            // task, so it is never sent under another organization.
            if (CheckFSRAR()) {
                Ticket reply = new Request(_url).Execute(_document);
                // Elapsed time covers the identity check and the upload, not the report to the
                // server.
                time.Stop();
                // A null reply or a failed report leaves the task unconfirmed and returns false,
                // so it can come back with a waiting status.
                if (reply != null && base.Execute())
                    if (_connectToServer.SendReply(_task, reply.ToString(), time.Elapsed)) return true;
            } else {
                time.Stop();
                // A mismatch is reported as an ordinary reply shaped like an error document, not
                // through SendError, and Execute still returns false.
                _connectToServer.SendReply(_task, string.Format("<A><error>{0}</error><ver>T</ver></A>",
                    string.Format("Переданный FSRAR {0} не совпадает с FSRAR УТМ {1}.", FSRAR, UTMFSRAR)), time.Elapsed);
            }
            return false;
        }
        /// <summary>
        /// Выполняет отправку текста ошибки в ИС "Соблазн"
        /// </summary>
        public override void SendError(string message) {
            _connectToServer.SendError(ConnectToServer.OUT_DOCS, _task, message);
        }
    }
    /// <summary>
    /// Класс задачи в ИС "Соблазн" для запроса с номерами исходящих документов из ЕГАИС
    /// </summary>
    internal class TaskUnprocessedID : Task {

        private string _replyID;

        /// <summary>
        /// Конструктор класса.
        /// </summary>
        /// <param name="connectToServer">Ссылка на объект связи с сервером</param>
        /// <param name="document">Номер документа отправленного в УТМ</param>
        public TaskUnprocessedID(ConnectToServer connectToServer, long task, string document, System.Uri url, string FSRAR, string regex)
            : base(connectToServer, task, document, url, FSRAR, regex) {
            // For this task the document field holds the identifier of a reply to look up, not an
            // XML body.
            this._replyID = document;
        }
        /// <summary>
        /// Отправляет запрос на статусы документов отправленных в УТМ
        /// </summary>
        /// <returns>Возвращает false при ошибке.</returns>
        public override bool Execute() {
            if (CheckFSRAR()) {
                Stopwatch time = new Stopwatch();
                time.Start();
                List<string> documents = new List<string>();
                // Per-document download errors are reported to the server one by one while the
                // remaining matches are still collected.
                DocumentList.GetInList(_url).FindById(_replyID).ForEach(i => {
                    try {
                        string str = i.GetBody();
                        if (str != null && str.Length > 0)
                            documents.Add(str);
                    } catch (System.Exception ex) {
                        SendError(ex.Message);
                    }
                });
                time.Stop();
                // With no matching replies nothing goes to the server and false is returned, so
                // the task stays pending until replies arrive.
                if (documents.Count > 0 && base.Execute()) {
                    if (_connectToServer.SendOutputDoc(_task, documents, time.Elapsed))
                        return true;
                }
            } else {
                // Here the mismatch text goes through SendError to the OutDocs error method
                // instead of as a reply.
                SendError(string.Format("<A><error>{0}</error><ver>T</ver></A>",
                    string.Format("Переданный FSRAR {0} не совпадает с FSRAR УТМ {1}.", FSRAR, UTMFSRAR)));
            }
            return false;
        }
        /// <summary>
        /// Выполняет отправку текста ошибки в ИС "Соблазн"
        /// </summary>
        public override void SendError(string message) {
            _connectToServer.SendError(ConnectToServer.OUT_DOCS, _task, message);
        }
    }
    /// <summary>
    /// Класс задачи в ИС "Соблазн" для запроса на удаление исходящих документов из ЕГАИС
    /// </summary>
    internal class TaskUnprocessedRemove : Task {

        private string _replyID;

        /// <summary>
        /// Конструктор класса.
        /// </summary>
        /// <param name="connectToServer">Ссылка на объект связи с сервером</param>
        /// <param name="document">Номер документа отправленного в УТМ</param>
        public TaskUnprocessedRemove(ConnectToServer connectToServer, long task, string document, System.Uri url, string FSRAR, string regex)
            : base(connectToServer, task, document, url, FSRAR, regex) {
            this._replyID = document;
        }
        /// <summary>
        /// Удаляет документы с указанным номером из входящих и исходящих УТМ
        /// </summary>
        /// <returns>Возвращает false при ошибке.</returns>
        public override bool Execute() {
            if (CheckFSRAR()) {
                Stopwatch time = new Stopwatch();
                time.Start();
                System.Uri inUrl = new System.Uri(_url + "in");
                System.Uri outUrl = new System.Uri(_url + "out");
                // Получаем и выполняем запрос
                DocumentList.GetInList(inUrl).RemoveById(_replyID);
                DocumentList.GetOutList(outUrl).RemoveById(_replyID);
                time.Stop();
                // Если выполнено успешно
                if (base.Execute())
                    if (_connectToServer.OutDocRemoved(_task, time.Elapsed)) return true;
            } else {
                SendError(string.Format("<A><error>{0}</error><ver>T</ver></A>",
                    string.Format("Переданный FSRAR {0} не совпадает с FSRAR УТМ {1}.", FSRAR, UTMFSRAR)));
            }
            return false;
        }
        /// <summary>
        /// Выполняет отправку текста ошибки в ИС "Соблазн"
        /// </summary>
        public override void SendError(string message) {
            _connectToServer.SendError(ConnectToServer.OUT_DOCS, _task, message);
        }
    }
}
