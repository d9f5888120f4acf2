using Json;

namespace Lib.Records
{
    /// <summary>
    /// Текстовое поле записи
    /// </summary>
    public class FieldText : Field
    {
        /// <summary>
        /// Значение поля
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="val"></param>
        public FieldText(string val)
            : base("Текст")
        {
            // null is allowed and is written as JSON null.
            Value = val;
        }

        /// <summary>
        /// Создает поле записи по данным из JsonType
        /// </summary>
        /// <param name="json">Исходные данные</param>
        /// <returns></returns>
        public static FieldText FromJson(IJsonType json)
        {
            // Any non-string JSON, including numbers and null, gives a field with a null value
            // rather than an error.
            var s = json is JsonString ? ((JsonString)json).Value : null;
            var field = new FieldText(s);
            return field;
        }

        /// <summary>
        /// Конвертирует объект в формат JSON
        /// </summary>
        /// <returns></returns>
        public override IJsonType ToJson()
        {
            lock (Sync)
            {
                // Locking keeps Value from changing between the null check and the read.
                return Value == null ? JsonNull.Null : new JsonString(this.Value);
            }
        }
    }
}
