namespace Lib
{
    /// <summary>
    /// Сопоставления кода идентификатора браузера и его имени для УАКов.
    /// </summary>
    public enum SupportedBrowsersTypes:uint
    {
        /// <summary>
        /// Explicit numeric codes; keep them unchanged, since the type is mapped by its number.
        /// </summary>
        UNKNOWN = 0,
        EXPLORER = 1,
        FIREFOX = 2,
        CHROME = 3,
        OPERA = 4,
        YANDEX = 5,
        CHROMIUM = 6,
        EDGE = 7
    }
}
