namespace Plugin.EGAIS {
    /// <summary>
    /// Вспомогательный интерфейс для логирования
    /// </summary>
    internal interface ILog {
        /// <summary>
        /// Метод запись в лог
        /// </summary>
        /// <param name="text">Текст записи</param>
        void toLog(string text);
    }
    /// <summary>
    /// Вспомогательный класс для логирования
    /// </summary>
    internal class Log {
        /// <summary>
        /// Закрытое поле - вызыващий интерфейс
        /// </summary>
        private static ILog log;
        /// <summary>
        /// Задаёт вызывающий интерфейс
        /// </summary>
        /// <param name="log">Вызывающий интерфейс</param>
        public static void setLog(ILog log) {
            Log.log = log;
        }
        /// <summary>
        /// Метод для записи в лог
        /// </summary>
        /// <param name="text">Текст</param>
        public static void toLog(string text) {
            // Messages written before setLog is called are dropped without any error.
            if (log != null)
                log.toLog(text);
        }
    }
}
