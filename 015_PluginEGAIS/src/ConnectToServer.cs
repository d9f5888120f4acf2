/*
 * Wraps the JSON RPC calls the plugin makes to a single server endpoint. Three methods
 * (GetProcessOutputTask, GetProcessInputTask, GetReadInputTask) fetch task lists for the given
 * organization codes and turn each returned record into a task object that keeps a reference back
 * to this instance. The other public methods report task results together with the elapsed time.
 * Every call goes through NetHelper.CallBLObject with the same URL and session id, and all of them
 * except SendError attach the user block built by GetUser. Methods log failures and return null or
 * false instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Json;
using Lib;
using Lib.Records;

namespace Plugin.EGAIS {
    /// <summary>
    /// Класс для связи с ИС "Соблазн" для получения списка задач.
    /// </summary>
    internal class ConnectToServer {
        /// <summary>
        /// True если передан номер аккаунта и адрес сервера, в ином случае false.
        /// </summary>
        private bool _isInit = false;
        /// <summary>
        /// Хранит номер аккаунта.
        /// </summary>
        private string _accountID;
        /// <summary>
        /// Хранит адрес УТМ на котором данный плагин зарегистрирован.
        /// </summary>
        private string _url;
        /// <summary>
        /// Хранит номер версии плагина для передачи информации о версии.
        /// </summary>
        private static string PLUGIN_VERSION = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        /// <summary>
        /// The session id is sent twice: as the session argument of every CallBLObject call, and as
        /// the "_sid" field inside the user block.
        /// </summary>
        private string _sid;
        /// <summary>
        /// Recomputed on every read by appending a fixed path to _url, so the endpoint always
        /// follows the stored server address.
        /// </summary>
        private string _callUrl => _url + "/egais/service/torvovia-rpc-service300.dll";

        /// <summary>
        /// Чтение документов
        /// </summary>
        public static string READ_IN_DOCS = "ReadInDocs";
        /// <summary>
        /// Исходящие документы
        /// </summary>
        public static string OUT_DOCS = "OutDocs";
        /// <summary>
        /// Входящие документы
        /// </summary>
        public static string IN_DOCS = "InDocs";
        /// <summary>
        /// Конструктор ИС "Соблазн".
        /// Нужно передать для создания запроса.
        /// </summary>
        /// <param name="accountID">Значение в поле <code>Идентификатор аккаунта</code>.</param>
        /// <param name="url">Значение в поле <code>Адрес УТМ</code>. Например:
        /// <code>http://localhost:8080/</code>.</param>
        public ConnectToServer(string accountID, string url, string sid) {
            _accountID = accountID;
            _url = url;
            _sid = sid;
            _isInit = true;
        }
        /// <summary>
        /// The result is JSON text, not an object, so callers nest it under "UserTo" as a string
        /// value that the server must parse again.
        /// </summary>
        private string GetUser(JsonObject extraParams = null) {
            JsonObject user = new JsonObject();
            user.Add("_sid", _sid);
            user.Add("ClientID", _accountID); // обязательное поле skPlugins.UserManager
            user.Add("Site", _url); // предустановленный УТМ, чтобы видеть с какого сервера пришли данные 
            // Machine and domain names come from the environment of the process running the
            // plugin, so the server can tell which computer made the call.
            user.Add("MachineName", Environment.MachineName.ToString());
            user.Add("UserDomainName", Environment.UserDomainName.ToString());
            user.Add("Plugin", PLUGIN_VERSION);
            // The reply methods pass a block with Task and TaskTime here, and its entries are
            // added after the six fixed fields. The task-list methods pass nothing.
            if (extraParams != null)
                foreach (var item in extraParams) {
                    user.Add(item.Key, item.Value);
                }
            return user.Serialize();
        }
        /// <summary>
        /// Преобразует структуру TimeSpan в строку
        /// </summary>
        /// <param name="time">Предосталяет метод Pase.Elapsed класса StopWatch</param>
        /// <returns>Строка формата "час:мин:сек.мсе"</returns>
        private string timeToString(TimeSpan time) {
            // Days are not included, and milliseconds are cut to hundredths by integer division.
            // For example, 1 h 2 min 3 s 456 ms gives "01:02:03.45", and 25 h gives "01:00:00.00".
            return string.Format("{0:00}:{1:00}:{2:00}.{3:00}", time.Hours, time.Minutes, time.Seconds, time.Milliseconds / 10);
        }
        /// <summary>
        /// Используется для получения списка доступных задач для 
        /// обработки плагином
        /// </summary>
        /// <returns>
        /// Список задач выполняющихся плагином в порядке пришедшем от сервера.
        /// </returns>
        public List<Task> GetProcessOutputTask(List<int> organizations) {
            // This early exit returns null, the same as a failed call, so the caller cannot tell
            // the two cases apart.
            if (!_isInit) return null; // Если не был передан номер аккаунта, то ничего не делаем.
            try {
                var userTo = new JsonObject();
                // The request has the shape { "UserTo": "<user JSON text>", "Orgs": [codes...] }.
                userTo.Add("UserTo", GetUser());
                var Organizations = new JsonArray();
                // An empty list sends an empty array. A null list throws here, the outer catch
                // logs it, and the method returns null.
                organizations.ForEach(i => Organizations.Add(i));
                userTo.Add("Orgs", Organizations);
                // The three task-list methods differ only in this method name, the task type they
                // build and the object name used to report errors.
                IJsonType task = NetHelper.CallBLObject(_callUrl, _sid, "OutDocs.GetTaskList", userTo);
                // A JSON null reply yields null, while a reply with no records yields an empty
                // list.
                if (task.JsonTypeCode == JsonTypeCode.Null) {
                    return null;
                }
                Lib.Log.WriteDebug("OutDocs.GetTaskList = " + task.Serialize());
                // Получаем последние задачи на обработку
                RecordSet tasks = RecordSet.FromJson(task);
                List<Task> taskList = new List<Task>();
                foreach (var item in tasks.GetRecordList()) {
                    // There are two levels of try. If reading "Task" fails, there is no id to
                    // report, so the error is only logged. Failures after that are reported to the
                    // server under OutDocs with that id. In both cases the record is skipped and
                    // the loop goes on.
                    try {
                        int id = item.GetInteger("Task");
                        try {
                            // The integer Status is cast to ETaskStatus, and CreateTask picks the
                            // task subclass from it. A malformed "Url" makes the System.Uri
                            // constructor throw, which is caught and reported below.
                            Task taskcl = Task.CreateTask(this, id, (ETaskStatus)item.GetInteger("Status"), item.GetString("DocContent"),
                                                                  (new System.Uri(item.GetString("Url"))), item.GetString("FSRAR"),
                                                                  item.GetString("Regex"));
                            taskList.Add(taskcl);
                        } catch (System.Exception ex) {
                            SendError(OUT_DOCS, id, ex.ToString());
                        }
                    } catch (Exception ex) {
                        Lib.Log.WriteError(ex.ToString());
                    }
                }
                // Tasks stay in the order of the server's records, minus any that failed.
                return taskList;
            } catch (Exception ex) {
                Lib.Log.WriteError(ex.ToString());
            }
            return null;
        }
        /// <summary>
        /// Same flow as GetProcessOutputTask, but it calls "InDocs.GetTaskList", builds
        /// ProcessInputTask from Url, FSRAR and Regex only, and reports record errors under InDocs.
        /// </summary>
        public List<ProcessInputTask> GetProcessInputTask(List<int> organizations) {
            if (!_isInit) return null; // Если не был передан номер аккаунта, то ничего не делаем.
            try {
                var userTo = new JsonObject();
                userTo.Add("UserTo", GetUser());
                var Organizations = new JsonArray();
                organizations.ForEach(i => Organizations.Add(i));
                userTo.Add("Orgs", Organizations);
                IJsonType task = NetHelper.CallBLObject(_callUrl, _sid, "InDocs.GetTaskList", userTo);
                if (task.JsonTypeCode == JsonTypeCode.Null) {
                    return null;
                }
                Lib.Log.WriteDebug("CallBLService: EGAIS.GetUTMListForCheck = " + task.Serialize());
                RecordSet recordSet = RecordSet.FromJson(task);
                List<ProcessInputTask> taskList = new List<ProcessInputTask>();
                foreach (var item in recordSet.GetRecordList()) {
                    try {
                        int id = item.GetInteger("Task");
                        try {
                            ProcessInputTask taskcl = new ProcessInputTask(this, id, new System.Uri(item.GetString("Url")),
                                                                  item.GetString("FSRAR"),
                                                                  item.GetString("Regex"));
                            taskList.Add(taskcl);
                        } catch (System.Exception ex) {
                            SendError(IN_DOCS, id, ex.ToString());
                        }
                    } catch (Exception ex) {
                        Lib.Log.WriteError(ex.ToString());
                    }
                }
                return taskList;
            } catch (Exception ex) {
                Lib.Log.WriteError(ex.ToString());
            }
            return null;
        }
        /// <summary>
        /// Same flow again, calling "ReadInDocs.GetTaskList", building CkeckInputTask objects and
        /// reporting record errors under ReadInDocs.
        /// </summary>
        public List<CkeckInputTask> GetReadInputTask(List<int> organizations) {
            if (!_isInit) return null; // Если не был передан номер аккаунта, то ничего не делаем.
            try {
                var userTo = new JsonObject();
                userTo.Add("UserTo", GetUser());
                var Organizations = new JsonArray();
                organizations.ForEach(i => Organizations.Add(i));
                userTo.Add("Orgs", Organizations);
                IJsonType task = NetHelper.CallBLObject(_callUrl, _sid, "ReadInDocs.GetTaskList", userTo);
                if (task.JsonTypeCode == JsonTypeCode.Null) {
                    return null;
                }
                Lib.Log.WriteDebug("CallBLService: EGAIS.GetUTMListForCheck = " + task.Serialize());
                RecordSet recordSet = RecordSet.FromJson(task);
                List<CkeckInputTask> taskList = new List<CkeckInputTask>();
                foreach (var item in recordSet.GetRecordList()) {
                    try {
                        int id = item.GetInteger("Task");
                        try {
                            CkeckInputTask taskcl = new CkeckInputTask(this, id, new System.Uri(item.GetString("Url")),
                                                                  item.GetString("FSRAR"),
                                                                  item.GetString("Regex"));
                            taskList.Add(taskcl);
                        } catch (System.Exception ex) {
                            SendError(READ_IN_DOCS, id, ex.ToString());
                        }
                    } catch (Exception ex) {
                        Lib.Log.WriteError(ex.ToString());
                    }
                }
                return taskList;
            } catch (Exception ex) {
                Lib.Log.WriteError(ex.ToString());
            }
            return null;
        }
        /// <summary>
        /// Используется для отправки подтверждения успешной отправки документа
        /// для выполнеия которого возникла задача
        /// </summary>
        /// <param name="task">Код выполненной задачи.</param>
        /// <param name="ticket">Номер отправленного документа</param>
        /// <param name="taskTime">Время выполнения документа</param>
        /// <returns>true - если подтверждение успешно отправлено серверу - иначе false.</returns>
        public bool SendReply(long task, string ticket, TimeSpan taskTime) {
            if (!_isInit) return false; // Если не был передан номер аккаунта, то ничего не делаем.
            try {
                // Task and TaskTime go into the user block, and Task is also repeated at the top
                // level next to Ticket.
                JsonObject timeTask = new JsonObject();
                timeTask.Add("Task", task);
                timeTask.Add("TaskTime", timeToString(taskTime));
                JsonObject TaskSend = new JsonObject();
                TaskSend.Add("Task", task);
                TaskSend.Add("Ticket", ticket);
                // The result is { "Task", "Ticket", "UserTo": "<user JSON with Task and TaskTime>"
                // }.
                TaskSend.Add("UserTo", GetUser(timeTask));
                IJsonType reply = NetHelper.CallBLObject(_callUrl, _sid, "OutDocs.DocSent", TaskSend);
                // Any non-null reply counts as success, whatever it contains.
                if (reply.JsonTypeCode == JsonTypeCode.Null) {
                    return false;
                }
                Lib.Log.WriteDebug("CallBLService: EGAIS.DocumentSent = " + reply.Serialize());
                return true;
            } catch (Exception ex) {
                Lib.Log.WriteError(ex.ToString());
            }
            return false;
        }
        /// <summary>
        /// Sends the documents found for an outgoing task. Each string becomes one element of the
        /// "Reply" array, in list order. A null list throws and the method returns false.
        /// </summary>
        public bool SendOutputDoc(long task, List<string> reply, TimeSpan taskTime) {
            if (!_isInit) return false;
            try {
                JsonObject timeTask = new JsonObject();
                timeTask.Add("Task", task);
                timeTask.Add("TaskTime", timeToString(taskTime));
                JsonObject TaskSend = new JsonObject();
                TaskSend.Add("Task", task);
                JsonArray files = new JsonArray();
                reply.ForEach(i => files.Add(i));
                TaskSend.Add("Reply", files);
                TaskSend.Add("UserTo", GetUser(timeTask));
                IJsonType JsonReply = NetHelper.CallBLObject(_callUrl, _sid, "OutDocs.ReplyReceived", TaskSend);
                if (JsonReply.JsonTypeCode == JsonTypeCode.Null) {
                    return false;
                }
                Lib.Log.WriteDebug("CallBLService: OutDocs.ReplyReceived = " + JsonReply.Serialize());
                return true;
            } catch (Exception ex) {
                Lib.Log.WriteError(ex.ToString());
            }
            return false;
        }
        /// <summary>
        /// Confirms a removal task with only the task id and timing, through "OutDocs.DocRemoved".
        /// </summary>
        public bool OutDocRemoved(long task, TimeSpan taskTime) {
            if (!_isInit) return false; // Если не был передан номер аккаунта, то ничего не делаем.
            try {
                JsonObject timeTask = new JsonObject();
                timeTask.Add("Task", task);
                timeTask.Add("TaskTime", timeToString(taskTime));
                JsonObject TaskSend = new JsonObject();
                TaskSend.Add("Task", task);
                TaskSend.Add("UserTo", GetUser(timeTask));
                IJsonType reply = NetHelper.CallBLObject(_callUrl, _sid, "OutDocs.DocRemoved", TaskSend);
                if (reply.JsonTypeCode == JsonTypeCode.Null) {
                    return false;
                }
                Lib.Log.WriteDebug("CallBLService: OutDocs.DocRemoved = " + reply.Serialize());
                return true;
            } catch (Exception ex) {
                Lib.Log.WriteError(ex.ToString());
            }
            return false;
        }
        /// <summary>
        /// Urls and Docs are sent as two arrays matched by index. CkeckInputTask adds a link and
        /// its document body in the same step, so Urls[i] belongs to Docs[i].
        /// </summary>
        public bool SendInputDoc(long task, List<string> links, List<string> docs, TimeSpan taskTime) {
            if (!_isInit) return false;
            try {
                JsonObject timeTask = new JsonObject();
                timeTask.Add("Task", task);
                timeTask.Add("TaskTime", timeToString(taskTime));
                JsonObject TaskSend = new JsonObject();
                TaskSend.Add("Task", task);
                JsonArray Urls = new JsonArray();
                links.ForEach(i => Urls.Add(i));
                TaskSend.Add("Urls", Urls);
                JsonArray Docs = new JsonArray();
                docs.ForEach(i => Docs.Add(i));
                TaskSend.Add("Docs", Docs);
                TaskSend.Add("UserTo", GetUser(timeTask));
                IJsonType JsonReply = NetHelper.CallBLObject(_callUrl, _sid, "ReadInDocs.SetResult", TaskSend);
                if (JsonReply.JsonTypeCode == JsonTypeCode.Null) {
                    return false;
                }
                Lib.Log.WriteDebug("CallBLService: ReadInDocs.SetResult = " + JsonReply.Serialize());
                return true;
            } catch (Exception ex) {
                // Unlike SendReply and SendOutputDoc, a failure here is also reported to the
                // server under ReadInDocs before it is logged.
                SendError(READ_IN_DOCS, task, ex.ToString());
                Lib.Log.WriteError(ex.ToString());
            }
            return false;
        }
        /// <summary>
        /// The incoming-documents counterpart of OutDocRemoved. It calls "InDocs.DocRemoved" and,
        /// on an exception, reports the error under InDocs.
        /// </summary>
        public bool InDocRemoved(long task, TimeSpan taskTime) {
            if (!_isInit) return false; // Если не был передан номер аккаунта, то ничего не делаем.
            try {
                JsonObject timeTask = new JsonObject();
                timeTask.Add("Task", task);
                timeTask.Add("TaskTime", timeToString(taskTime));
                JsonObject TaskSend = new JsonObject();
                TaskSend.Add("Task", task);
                TaskSend.Add("UserTo", GetUser(timeTask));
                IJsonType reply = NetHelper.CallBLObject(_callUrl, _sid, "InDocs.DocRemoved", TaskSend);
                if (reply.JsonTypeCode == JsonTypeCode.Null) {
                    return false;
                }
                Lib.Log.WriteDebug("CallBLService: InDocs.DocRemoved = " + reply.Serialize());
                return true;
            } catch (Exception ex) {
                SendError(IN_DOCS, task, ex.ToString());
                Lib.Log.WriteError(ex.ToString());
            }
            return false;
        }
        /// <summary>
        /// Отправляет в ИС "Соблазн" сообщение с ошибкой методу "Error" указанного объекта
        /// </summary>
        /// <param name="object_">Имя объекта на сервере</param>
        /// <param name="task">Код задачи</param>
        /// <param name="message">Текст с ошибкой для отправки</param>
        /// <returns>true - если подтверждение успешно отправлено серверу - иначе false.</returns>
        public bool SendError(string object_, long task, string message) {
            // The payload is just { "Task", "Error" } with no user block. The method name is the
            // object name plus ".Error", so OUT_DOCS gives "OutDocs.Error". A failure here is only
            // logged and is not reported again.
            if (!_isInit) return false; // Если не был передан номер аккаунта, то ничего не делаем.
            try {
                JsonObject errorSend = new JsonObject();
                errorSend.Add("Task", task);
                errorSend.Add("Error", message);
                IJsonType reply = NetHelper.CallBLObject(_callUrl, _sid, object_ + ".Error", errorSend);
                if (reply.JsonTypeCode == JsonTypeCode.Null) {
                    return false;
                }
                Lib.Log.WriteDebug("CallBLService: EGAIS.SetRemovedDoc = " + reply.Serialize());
                return true;
            } catch (Exception ex) {
                Lib.Log.WriteError(ex.ToString());
            }
            return false;
        }
    }
}
