using System.Collections.Generic;
using System.Diagnostics;

namespace Plugin.EGAIS {
    /// <summary>
    /// Класс задачи на проссмотр входящих накладных из УТМ
    /// </summary>
    internal class CkeckInputTask : Task {
        /// <summary>
        /// Конструктор класса задачи на проссмотр входящих накладных из УТМ
        /// </summary>
        /// <param name="connectToServer">Ссылка на объект связи с сервером</param>
        /// <param name="task">Код деятеля</param>
        /// <param name="url">Адрес сервера</param>
        /// <param name="FSRAR">Значение "FSRAR" плагина</param>
        public CkeckInputTask(ConnectToServer connectToServer, long task, System.Uri url, string FSRAR, string regex)
            : base(connectToServer, task, null, url, FSRAR, regex) {
        }
        /// <summary>
        /// Выполняет "просмотр" доступных во входящих документов
        /// </summary>
        /// <returns>True - если успешно</returns>
        public override bool Execute() {
            Stopwatch time;
            try {
                time = new Stopwatch();
                time.Start();
                List<string> docs = new List<string>();
                List<string> links = new List<string>();
                // Only documents without an Id are collected, so documents that already carry an
                // Id are skipped.
                DocumentList.GetInList(_url).DocList.ForEach(doc => {
                    // Each document is guarded on its own, so one failing download is logged and
                    // the rest of the list still goes through.
                    try {
                        if (doc.Id == null) {
                            string body = doc.GetBody();
                            if (body != null && body.Length > 0) {
                                docs.Add(body);
                                // Links and bodies are added together so both lists stay
                                // index-aligned for the server.
                                links.Add(doc.Url);
                            }
                        }
                    } catch (System.Exception exI) {
                        Lib.Log.WriteError("Проблема при обработке документа." + exI.ToString());
                    }
                });
                time.Stop();
                // Results are sent even when both lists are empty; the server then just gets the
                // elapsed time.
                _connectToServer.SendInputDoc(_task, links, docs, time.Elapsed);
                return true;
            } catch (System.Exception ex) {
                // A failure listing documents or sending results is reported under the ReadInDocs
                // object.
                SendError(ex.ToString());
            }
            return false;
        }
        /// <summary>
        /// Выполняет отправку текста ошибки в ИС "Соблазн"
        /// </summary>
        public override void SendError(string message) {
            _connectToServer.SendError(ConnectToServer.READ_IN_DOCS, _task, message);
        }
    }
    /// <summary>
    /// Класс задачи на удаление входящих накладных из УТМ
    /// </summary>
    internal class ProcessInputTask : Task {
        /// <summary>
        /// Конструктор класса задачи на удаление входящих накладных из УТМ
        /// </summary>
        /// <param name="connectToServer">Ссылка на объект связи с сервером</param>
        /// <param name="task">Код деятеля</param>
        /// <param name="url">Адрес сервера</param>
        /// <param name="FSRAR">Значение "FSRAR" плагина</param>
        public ProcessInputTask(ConnectToServer connectToServer, long task, System.Uri url, string FSRAR, string regex)
            : base(connectToServer, task, null, url, FSRAR, regex) {
        }
        /// <summary>
        /// Выполняет удаление входящих документов из УТМ
        /// </summary>
        /// <returns>True - если успешно</returns>
        public override bool Execute() {
            try {
                Stopwatch time = new Stopwatch();
                time.Start();
                // Deletion covers the whole incoming list at this URL, not separate documents.
                DocumentList.Delete(_url);
                time.Stop();
                _connectToServer.InDocRemoved(_task, time.Elapsed);
                return true;
            } catch (System.Exception ex) {
                SendError(ex.ToString());
            }
            return false;
        }
        /// <summary>
        /// Выполняет отправку текста ошибки в ИС "Соблазн"
        /// </summary>
        public override void SendError(string message) {
            _connectToServer.SendError(ConnectToServer.IN_DOCS, _task, message);
        }
    }
}
