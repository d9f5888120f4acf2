/*
 * Enumerations for JSON handling: the value kinds returned by JsonTypeCode properties, token kinds
 * from None through Name and Value, and the kind of enclosing structure (none, array or object).
 */
namespace Json
{
    [System.Serializable()]
    public enum JsonTypeCode
    {
        String=0,
        Number=1,
        Boolean=2,
        Null = 3,
        Object = 4,
        Array = 5
    }

    [System.Serializable()]
    public enum JsonTokenType
    {
        None = 0,
        BeginArray = 1,
        EndArray = 2,
        BeginObject = 3,
        EndObject = 4,
        Name = 5,
        Value = 6
    }

    [System.Serializable()]
    public enum JsonStructType
    {
        None = 0,
        Array = 1,
        Object=2
    }

}
