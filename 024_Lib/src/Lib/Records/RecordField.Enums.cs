namespace Lib.Records
{
    /// <summary>
    /// Перечисление типов данных представленных в Json-формате
    /// </summary>
    public enum FieldType
    {
        UnknownJson = 0,
        /// <summary>
        /// Member names are in Russian; the numbers, not the names, should be treated as the stable
        /// codes.
        /// </summary>
        Запись = 1,
        Выборка = 2,
        Строка = 3,
        Текст = 4,
        ЧислоЦелое = 5,
        Логическое = 6,
        ДатаИВремя = 7,
        UUID = 8,
        Двоичное = 9,
    }

    /// <summary>
    /// Уточняющий тип по строке.
    /// </summary>
    public enum StringFieldType
    {
        /// <summary>
        /// Нет. Строка с неограниченным количеством символов.
        /// </summary>
        FieldString = 0,

        /// <summary>
        /// Текст
        /// </summary>
        FieldText = 1,

        /// <summary>
        /// UUID/GUID
        /// </summary>
        FieldUUID = 2,

        /// <summary>
        /// Двоичное
        /// </summary>
        FieldBinary = 3
    }
}
