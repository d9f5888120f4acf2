/*
 * Holds a 64-bit integer field and converts it to and from JSON. A JsonNumber is read as a long,
 * while any other value, including null, becomes 0. ToJson reads the value under the base class's
 * Sync lock.
 */
using Json;

namespace Lib.Records
{
    public class FieldInteger : Field
    {
        public long Value { get; set; }

        public FieldInteger(long val)
            : base("Число целое")
        {
            Value = val;
        }


        public static FieldInteger FromJson(IJsonType json)
        {
            long value = json is JsonNumber number ? (long)number.Value : 0;
            FieldInteger field = new FieldInteger(value);
            return field;
        }


        public override IJsonType ToJson()
        {
            lock (Sync)
            {
                return new JsonNumber(Value);
            }
        }
    }
}
