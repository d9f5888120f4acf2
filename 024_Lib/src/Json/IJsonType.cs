/*
 * Base JSON value contract: each value reports its kind and writes itself to a writer.
 */
namespace Json
{
    public interface IJsonType
    {
        void Write(IJsonWriter writer);
        JsonTypeCode JsonTypeCode { get; }
    }
}
