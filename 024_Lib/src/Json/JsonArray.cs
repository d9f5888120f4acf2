/*
 * Mutable list of JSON values that rejects null entries and serializes itself as a JSON array.
 * Every insertion path of Collection, including Add, Insert and indexer assignment, passes through
 * the sealed InsertItem or SetItem overrides and so through ValidateItem, which subclasses may
 * extend. The typed Add overloads wrap primitives in JSON string, boolean or number values before
 * adding them. Write walks the items in order between the begin and end array tokens, and each
 * item writes itself.
 */
using System;
using System.Collections.ObjectModel;

namespace Json
{
    [Serializable()]
    public class JsonArray : Collection<IJsonType>, IJsonArray
    {

        protected sealed override void InsertItem(int index, IJsonType item)
        {
            ValidateItem(item);
            base.InsertItem(index, item);
        }

        protected sealed override void SetItem(int index, IJsonType item)
        {
            ValidateItem(item);
            base.SetItem(index, item);
        }

        /// <summary>
        /// Overrides that skip this base call lose the null rejection.
        /// </summary>
        protected virtual void ValidateItem(IJsonType item)
        {
            if (item == null)
                throw new ArgumentNullException("item");
        }

        public JsonArray()
            : base()
        {
        }

        public void Write(IJsonWriter writer)
        {
            if (writer == null)
                throw new ArgumentNullException("writer");

            writer.WriteBeginArray();
            foreach (var val in this)
                val.Write(writer);
            writer.WriteEndArray();
        }

        public void Add(string item)
        {
            // Null and empty strings both become JsonString.Empty instead of a new JsonString.
            if (String.IsNullOrEmpty(item))
                base.Add(JsonString.Empty);
            else
                base.Add(new JsonString(item));
        }

        public void Add(bool item)
        {
            base.Add(JsonBoolean.Get(item));
        }

        public void Add(byte item)
        {
            base.Add(new JsonNumber(item));
        }

        public void Add(sbyte item)
        {
            base.Add(new JsonNumber(item));
        }

        public void Add(short item)
        {
            base.Add(new JsonNumber(item));
        }

        public void Add(ushort item)
        {
            base.Add(new JsonNumber(item));
        }

        public void Add(int item)
        {
            base.Add(new JsonNumber(item));
        }

        public void Add(uint item)
        {
            base.Add(new JsonNumber(item));
        }

        public void Add(long item)
        {
            base.Add(new JsonNumber(item));
        }

        public void Add(ulong item)
        {
            base.Add(new JsonNumber(item));
        }

        public void Add(double item)
        {
            base.Add(new JsonNumber(item));
        }

        public JsonTypeCode JsonTypeCode { get { return JsonTypeCode.Array; } }

        /// <summary>
        /// A JsonNull converts to a null JsonArray reference, so assigning one yields no array at
        /// all.
        /// </summary>
        public static implicit operator JsonArray(JsonNull value)
        {
            return null;
        }
    }
}
