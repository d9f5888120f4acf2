namespace Lib
{
    /// <summary>
    /// Перечисление версии API.
    /// </summary>
    public static class Versions
    {
        /// <summary>
        /// Протокол JSON-RPC
        /// </summary>
        public const string VersionApi = "7";

        /// <summary>
        /// Numeric representation <see cref="VersionApi"/>.
        /// </summary>
        public const int VersionApiNumber = 7;
    }
}
