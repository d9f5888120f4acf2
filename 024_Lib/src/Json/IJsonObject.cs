using System.Collections.Generic;

namespace Json
{
    /// <summary>
    /// A JSON object: named JSON values that can itself be written as JSON.
    /// </summary>
    public interface IJsonObject : IJsonType, IDictionary<string, IJsonType>
    {
    }
}
