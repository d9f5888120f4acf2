/*
 * Contract for a JSON boolean that exposes its bool and can be compared for equality with bools.
 */
using System;

namespace Json
{
    public interface IJsonBoolean : IJsonType, IEquatable<IJsonBoolean>, IEquatable<bool>
    {
        bool Value { get; }
    }
}
