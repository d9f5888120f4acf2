/*
 * Contract for a JSON number holding a double, comparable, equatable and formattable against
 * doubles.
 */
using System;

namespace Json
{

    public interface IJsonNumber : IJsonType, IComparable<IJsonNumber>, IEquatable<IJsonNumber>, IComparable<double>, IEquatable<double>, IFormattable
    {
        double Value { get; }
    }
}
