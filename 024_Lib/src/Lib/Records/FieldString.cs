using Json;

namespace Lib.Records
{
    /// <summary>
    /// Строковое поле записи
    /// </summary>
    public class FieldString : Field
    {
        /// <summary>
        /// Значение поля
        /// </summary>
        public string Value { get; set; }

        public FieldString(string val)
            : base("Строка")
        {
            Value = val;
        }

        /// <summary>
        /// Any non-string JSON, null included, gives a field with a null value.
        /// </summary>
        public static FieldString FromJson(IJsonType json)
        {
            return new FieldString(json is JsonString ? ((JsonString)json).Value : null);
        }

        public override IJsonType ToJson()
        {
            lock (Sync)
            {
                return Value == null ? JsonNull.Null : new JsonString(Value);
            }
        }
    }
}
