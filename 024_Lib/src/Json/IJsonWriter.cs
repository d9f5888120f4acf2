/*
 * Token sink that JSON values drive: it emits array and object brackets, member names and values
 * in string form.
 */
namespace Json
{
    public interface IJsonWriter
    {
        void WriteBeginArray();
        void WriteEndArray();
        void WriteBeginObject();
        void WriteEndObject();
        void WriteName(string value);
        void WriteValue(string value);
    }
}
