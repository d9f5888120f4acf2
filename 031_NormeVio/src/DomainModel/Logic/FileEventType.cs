namespace NormeVio.DomainModel.Logic
{
    /// <summary>
    /// Перечисление типов событий над файлами
    /// </summary>
    internal enum FileEventType
    {
        /// <summary>
        /// Событие создания файла
        /// </summary>
        Create = 0,

        /// <summary>
        /// Событие изменения свойств файла
        /// </summary>
        PropertyChange,

        /// <summary>
        /// Событие изменения бинарных данных файла
        /// </summary>
        BinaryDataChange,

        /// <summary>
        /// Событие удаления файла
        /// </summary>
        Delete,

        /// <summary>
        /// Событие перемещения файла
        /// </summary>
        Move,

        /// <summary>
        /// Событие копирования файла
        /// </summary>
        Copy,

        /// <summary>
        /// Событие восстановления файла
        /// </summary>
        Recover
    }
}
