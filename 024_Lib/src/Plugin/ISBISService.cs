namespace Plugin {
    /// <summary>
    /// Класс исходного кода службы.
    /// </summary>
    public abstract class ISBISService : ISBISPlugin {
        /// <summary>
        /// Конструктор без параметров.
        /// </summary>
        protected ISBISService () {}

        /// <summary>
        /// Инициализация службы.
        /// </summary>
        public virtual void Init () {}
    }
}
