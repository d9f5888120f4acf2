/*
 * Contract for a JSON string wrapping a string, equatable and ordered against strings and peers.
 */
using System;

namespace Json
{
    public interface IJsonString : IJsonType, IEquatable<IJsonString>, IEquatable<string>, IComparable<IJsonString>,IComparable<string>
    {
        string Value {get;}
    }
}
