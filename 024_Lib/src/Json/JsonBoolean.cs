/*
 * Represents a JSON boolean as an immutable object whose private constructor limits creation to
 * the two shared instances True and False, so Get and the implicit conversion from bool hand out
 * one of them. Equality compares the wrapped Value rather than references. The == and != operators
 * route through the static Equals, which checks for null before reading any member. Write emits
 * the literal text produced by ToString.
 */
using System;
using System.Diagnostics;

namespace Json
{
    [Serializable]
    [DebuggerDisplay("{_value}")]
    public sealed class JsonBoolean : JsonTypeSkeleton, IJsonBoolean
    {
        public const string TrueString = "true";
        public const string FalseString = "false";

        /// <summary>
        /// These two are the only instances made here; with the constructor private, anything
        /// obtained through Get or the bool conversion is one of them.
        /// </summary>
        public static readonly JsonBoolean True = new JsonBoolean(true);
        public static readonly JsonBoolean False = new JsonBoolean(false);

        private readonly bool _value;

        public override void Write(IJsonWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }

            writer.WriteValue(ToString());
        }

        public override string ToString()
        {
            return Value ? TrueString : FalseString;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            // An exact type match is required, so another IJsonBoolean implementation is rejected
            // here even though Equals(IJsonBoolean) would accept it.
            if (obj.GetType() != GetType())
            {
                return false;
            }

            return Equals((JsonBoolean)obj);
        }

        public bool Equals(JsonBoolean other)
        {
            // other != null goes through the overloaded operator, whose static Equals handles null
            // with reference checks.
            return other != null && Value == other.Value;
        }

        public bool Equals(IJsonBoolean other)
        {
            return other != null && Value == other.Value;
        }

        public bool Equals(bool other)
        {
            return Value == other;
        }

        public override int GetHashCode()
        {
            return Value.GetHashCode();
        }

        public bool Value
        {
            get { return _value; }
        }

        public static JsonBoolean Get(bool value)
        {
            return value ? True : False;
        }

        public static bool Equals(JsonBoolean a, JsonBoolean b)
        {
            if (ReferenceEquals(a, b))
            {
                return true;
            }

            if ((object)a == null || (object)b == null)
            {
                return false;
            }

            return a.Value == b.Value;
        }

        public static bool operator ==(JsonBoolean a, JsonBoolean b)
        {
            return Equals(a, b);
        }

        public static bool operator !=(JsonBoolean a, JsonBoolean b)
        {
            return !Equals(a, b);
        }

        public static implicit operator JsonBoolean(bool value)
        {
            return Get(value);
        }

        /// <summary>
        /// Maps a JsonNull to a null reference, so a JSON null can be assigned where a JsonBoolean
        /// is expected.
        /// </summary>
        public static implicit operator JsonBoolean(JsonNull value)
        {
            return null;
        }

        /// <summary>
        /// Explicit because a null reference has no bool value; null throws ArgumentNullException
        /// rather than yielding false.
        /// </summary>
        public static explicit operator bool(JsonBoolean value)
        {
            if (value == null)
            {
                throw new ArgumentNullException();
            }

            return value.Value;
        }

        private JsonBoolean(bool value)
            : base(JsonTypeCode.Boolean)
        {
            _value = value;
        }
    }
}
