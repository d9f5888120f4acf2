/*
 * Represents the JSON null value as one shared instance. The private constructor leaves Null as
 * the only object, and deserialization resolves back to it through GetRealObject. Equality treats
 * every non-null JsonNull or IJsonNull as equal. Map folds a missing value and a JSON null into
 * default(T), so callers test a single case.
 */
using System;
using System.Diagnostics;
using System.Runtime.Serialization;

namespace Json
{
    /// <summary>
    /// Object Null
    /// </summary>
    /// <remarks>
    /// Singleton
    /// </remarks>
    [Serializable]
    [DebuggerDisplay("JsonNull")]
    public sealed class JsonNull : JsonTypeSkeleton, IJsonNull, IEquatable<IJsonNull>, IObjectReference
    {
        #region Public Properties

        /// <summary>
        /// <see cref="Json.JsonNull.Null"/> как строковое представление
        /// </summary>
        public const string NullString = "null";

        #endregion Public Properties

        #region Private Constructors

        private JsonNull()
            : base(JsonTypeCode.Null)
        {
        }

        #endregion Private Constructors

        #region Public Methods and Operators

        /// <summary>
        /// Emits the literal null token through the writer; a null writer is rejected before
        /// anything is written.
        /// </summary>
        public override void Write(IJsonWriter writer)
        {
            if (writer == null) throw new ArgumentNullException("writer");
            writer.WriteValue(NullString);
        }

        public override string ToString()
        {
            return NullString;
        }

        public override bool Equals(object obj)
        {
            // If parameter is null return false.
            if (obj == null)
            {
                return false;
            }

            // If parameter cannot be cast to JsonNull return false.
            if (obj.GetType() != GetType())
            {
                return false;
            }

            // Return true if the fields match:
            return Equals((JsonNull)obj);
        }

        /// <summary>
        /// Every instance is the singleton, so any non-null argument counts as equal.
        /// </summary>
        public bool Equals(JsonNull other)
        {
            return !ReferenceEquals(null, other);
        }

        /// <summary>
        /// Any IJsonNull implementation compares equal, not only this class.
        /// </summary>
        public bool Equals(IJsonNull other)
        {
            return !ReferenceEquals(null, other);
        }

        /// <summary>
        /// A constant hash keeps equal values hashing alike, since all instances are equal.
        /// </summary>
        public override int GetHashCode()
        {
            return 910256463;
        }

        public static readonly JsonNull Null = new JsonNull();

        /// <summary>
        /// Example: Map&lt;JsonObject&gt;(null) and Map&lt;JsonObject&gt;(JsonNull.Null) both give
        /// null; any other value is cast to T and throws InvalidCastException if it is not a T.
        /// </summary>
        public static T Map<T>(IJsonType value) where T : IJsonType
        {
            if (value == null || value.JsonTypeCode == JsonTypeCode.Null)
                return default(T);
            else
                return (T)value;
        }

    #endregion Public Methods and Operators

        /// <summary>
        /// Deserialization swaps the freshly built object for Null, so the singleton stays the only
        /// instance.
        /// </summary>
        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.LinkDemand, Flags = System.Security.Permissions.SecurityPermissionFlag.SerializationFormatter)]
        object IObjectReference.GetRealObject(StreamingContext context)
        {
            return Null;
        }
    }
}
