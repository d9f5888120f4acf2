namespace Lib
{
    /// <summary>
    /// Режимы клиентского прокси.
    /// </summary>
    public enum ProxyMode
    {
        /// <summary>
        /// Использовать режим прокси "Авто".
        /// </summary>
        Auto = 0,

        /// <summary>
        /// Использовать режим прокси "Прямое подключение".
        /// </summary>
        Direct = 1,

        /// <summary>
        /// Использовать режим прокси "Ручные настройки".
        /// </summary>
        Manual = 2
    }
}
