using System;
using Json;

namespace Lib.Records
{
    /// <summary>
    /// Двоичное поле записи; в JSON это строка base64.
    /// </summary>
    public class FieldBinary : Field
    {
        /// <summary>
        /// Значение поля
        /// </summary>
        public byte[] Value { get; set; }

        /// <summary>
        /// Takes the data as base64 text; null gives a null value.
        /// </summary>
        public FieldBinary(string base64)
            : this(base64 == null ? null : Convert.FromBase64String(base64))
        {
        }

        public FieldBinary(byte[] val)
            : base("Двоичное")
        {
            Value = val;
        }

        public static FieldBinary FromJson(IJsonType json)
        {
            return new FieldBinary(json is JsonString ? ((JsonString)json).Value : null);
        }

        public override IJsonType ToJson()
        {
            lock (Sync)
            {
                return Value == null ? JsonNull.Null : new JsonString(Convert.ToBase64String(Value));
            }
        }
    }
}
