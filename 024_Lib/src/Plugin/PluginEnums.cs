namespace Plugin
{
    /// <summary>
    /// Тип владельца расширения.
    /// </summary>
    public enum ExtensionOwnerType
    {
        /// <summary>
        /// Values are explicit so stored settings keep their meaning.
        /// </summary>
        OwnerTypeSocket = 0,

        OwnerTypeExtension = 1
    }

    /// <summary>
    /// Режим создания экземпляров.
    /// </summary>
    public enum InstanceMode
    {
        SingleInstance = 0,

        MultiInstance = 1
    }

    /// <summary>
    /// Потоковая модель.
    /// </summary>
    public enum ThreadingMode
    {
        /// <summary>
        /// Values are explicit; zero selects single-threaded apartment.
        /// </summary>
        SingleThreadApartment = 0,

        MultiThreadApartment = 1
    }
}
