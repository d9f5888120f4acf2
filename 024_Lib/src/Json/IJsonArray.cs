/*
 * Combines the JSON value contract with an ordered, indexable list of JSON values.
 */
using System.Collections.Generic;

namespace Json
{
    public interface IJsonArray : IJsonType, IList<IJsonType>
    {
    }
}
