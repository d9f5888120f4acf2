namespace Json
{
    /// <summary>
    /// The JSON null value.
    /// </summary>
    public interface IJsonNull : IJsonType
    {
    }
}
