/*
 * Internal contract that declares a single string-producing ToString member.
 */
namespace Json
{
    internal interface ISerialization
    {
        string ToString();
    }
}
