namespace Plugin.EGAIS {
    /// <summary>
    /// Базовый класс деятелей.
    /// </summary>
    internal abstract class Task {
        /// <summary>
        /// Ссылка на объект связи с сервером
        /// </summary>
        protected readonly ConnectToServer _connectToServer;
        /// <summary>
        /// Код задачи
        /// </summary>
        protected readonly long _task;

        /// <summary>
        /// Базовый адрес запроса для сервера
        /// </summary>
        protected readonly System.Uri _url;
        /// <summary>
        /// Строка документа для отправки в ЕГАИС
        /// </summary>
        protected readonly string _document;
        /// <summary>
        /// Значение "FSRAR" плагина
        /// </summary>
        public readonly string FSRAR;
        /// <summary>
        /// Значение "FSRAR" УТМ
        /// </summary>
        public string UTMFSRAR;
        /// <summary>
        /// Регулярное выражение для выбора значения "FSRAR" из ответа УТМ
        /// </summary>
        protected readonly string _regex;

        /// <summary>
        /// Статический метод создания объекта задачи (<see cref="TaskUnprocessed"/>, <see cref="TaskUnprocessedID"/>
        /// или <see cref="TaskUnprocessedRemove"/>) по её статусу
        /// </summary>
        /// <param name="connectToServer">Ссылка на объект связи с сервером</param>
        /// <param name="task">Код задачи</param>
        /// <param name="state">Статус задачи</param>
        /// <param name="document">XML документа для отправки в ЕГАИС, или код документа на УТМ</param>
        /// <returns>
        /// Объект соотвествующий переданному состоянию задачи.
        /// </returns>
        public static Task CreateTask(ConnectToServer connectToServer, long task, ETaskStatus state, string document, System.Uri url,
            string FSRAR, string regex) {
            // Each pair of statuses, the "not started" one and the "waiting" one, builds the same
            // task type, so a task that has already been sent is simply run again.
            switch (state) {
            case ETaskStatus.Unprocessed:
            case ETaskStatus.WaitingProcessed:
                return new TaskUnprocessed(connectToServer, task, document, url, FSRAR, regex);
            case ETaskStatus.UnprocessedID:
            case ETaskStatus.WaitProcessingID:
                return new TaskUnprocessedID(connectToServer, task, document, url, FSRAR, regex);
            case ETaskStatus.UnprocessedRemove:
            case ETaskStatus.WaitPricessingRemove:
                return new TaskUnprocessedRemove(connectToServer, task, document, url, FSRAR, regex);
            default:
                // Unknown statuses yield null, and the caller adds that null to its task list as
                // is.
                return null;
            }
        }
        /// <summary>
        /// Конструктор класса
        /// </summary>
        /// <param name="connectToServer">Ссылка на объект связи с сервером</param>
        /// <param name="task">Код деятеля</param>
        /// <param name="url">Адрес УТМ</param>
        /// <param name="FSRAR">Значение "FSRAR" плагина</param>
        protected Task(ConnectToServer connectToServer, long task, string document, System.Uri url, string FSRAR, string regex) {
            _connectToServer = connectToServer;
            _task = task;
            _url = url;
            _document = document;
            this.FSRAR = FSRAR;
            this._regex = regex;
        }
        /// <summary>
        /// Виртуальный метод классов наследуемых от данного.
        /// Выполняет задачу для объекта.
        /// </summary>
        /// <returns>Возвращает false при ошибке.</returns>
        public virtual bool Execute() {
            // Subclasses call this after their work succeeds, so every completed task writes one
            // debug line of the form type:task.
            Lib.Log.WriteDebug(ToString());
            return true;
        }
        /// <summary>
        /// Выполняет GET запрос к УТМ и выбирает из ответа значение "FSRAR" по регулярному выражению.
        /// </summary>
        /// <returns>True, если FSRAR из ответа УТМ совпадает с FSRAR плагина.</returns>
        public bool CheckFSRAR() {
            // Only scheme, host and port are kept, so the identity check always hits the transport
            // module root whatever path the task URL has.
            string host = "http://" + _url.Host + ":" + _url.Port;
            string answer = HttpRequest.Get(host);
            // With no match, or no answer from Get, UTMFSRAR is an empty string, and the check
            // fails unless FSRAR is also empty.
            UTMFSRAR = System.Text.RegularExpressions.Regex.Match(answer ?? "", _regex).ToString();
            return UTMFSRAR == FSRAR;
        }
        /// <summary>
        /// Виртуальный метод классов наследуемых от данного.
        /// Выполняет отправку текста ошибки в ИС "Соблазн".
        /// </summary>
        public virtual void SendError(string message) { }
        /// <summary>
        /// Возвращает код задачи, к которой относится деятель.
        /// </summary>
        /// <returns>Номер задачи, к которой относится данный объект.</returns>
        public long GetTask() {
            return _task;
        }
        /// <summary>
        /// Переопределяет метод ToString.
        /// Возвращает тип объекта-деятеля и код задачи, для которой он был построен.
        /// </summary>
        /// <returns>Строку типа: <code>тип_деятеля:код_задачи</code>.</returns>
        public override string ToString() {
            // For example "Plugin.EGAIS.TaskUnprocessed:42".
            return this.GetType() + ":" + _task;
        }
    }
}
