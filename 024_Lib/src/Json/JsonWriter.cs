using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Json
{
    /// <summary>
    /// Writes JSON tokens as compact text. Derived writers add layout in PreWrite.
    /// </summary>
    public class JsonWriter : IJsonWriter, IDisposable
    {
        private readonly TextWriter _writer;
        private readonly bool _ownsWriter;
        /// <summary>
        /// Open structures, innermost on top, each with whether it already holds an item.
        /// </summary>
        private readonly Stack<KeyValuePair<JsonStructType, bool>> _structs = new Stack<KeyValuePair<JsonStructType, bool>>();
        private bool _afterName;

        public JsonWriter()
            : this(new StringWriter(CultureInfo.InvariantCulture), true)
        {
        }

        public JsonWriter(TextWriter writer, bool ownsWriter)
        {
            if (writer == null) throw new ArgumentNullException("writer");
            _writer = writer;
            _ownsWriter = ownsWriter;
        }

        protected TextWriter Writer
        {
            get { return _writer; }
        }

        /// <summary>
        /// The structure that the next token goes into.
        /// </summary>
        protected JsonStructType CurrentStruct
        {
            get { return _structs.Count == 0 ? JsonStructType.None : _structs.Peek().Key; }
        }

        /// <summary>
        /// Writes the separator that the token needs; the structure itself changes after it.
        /// </summary>
        protected virtual void PreWrite(JsonTokenType token)
        {
            if (token == JsonTokenType.EndArray || token == JsonTokenType.EndObject)
            {
                var expected = token == JsonTokenType.EndArray ? JsonStructType.Array : JsonStructType.Object;
                if (CurrentStruct != expected || _afterName)
                    throw new InvalidOperationException("Unbalanced " + token);
                return;
            }
            if (_afterName)
            {
                _afterName = false;
                return;
            }
            if (CurrentStruct == JsonStructType.Object && token != JsonTokenType.Name)
                throw new InvalidOperationException("A value in an object needs a name");
            if (_structs.Count > 0)
            {
                var top = _structs.Pop();
                if (top.Value)
                    _writer.Write(',');
                _structs.Push(new KeyValuePair<JsonStructType, bool>(top.Key, true));
            }
        }

        public void WriteBeginArray()
        {
            PreWrite(JsonTokenType.BeginArray);
            _writer.Write('[');
            _structs.Push(new KeyValuePair<JsonStructType, bool>(JsonStructType.Array, false));
        }

        public void WriteEndArray()
        {
            PreWrite(JsonTokenType.EndArray);
            _structs.Pop();
            _writer.Write(']');
        }

        public void WriteBeginObject()
        {
            PreWrite(JsonTokenType.BeginObject);
            _writer.Write('{');
            _structs.Push(new KeyValuePair<JsonStructType, bool>(JsonStructType.Object, false));
        }

        public void WriteEndObject()
        {
            PreWrite(JsonTokenType.EndObject);
            _structs.Pop();
            _writer.Write('}');
        }

        public void WriteName(string value)
        {
            PreWrite(JsonTokenType.Name);
            _writer.Write(JsonString.Enquote(value));
            _writer.Write(':');
            _afterName = true;
        }

        /// <summary>
        /// Writes a value already in its JSON form (a quoted string, a number, a literal).
        /// </summary>
        public void WriteValue(string value)
        {
            PreWrite(JsonTokenType.Value);
            _writer.Write(value);
        }

        public override string ToString()
        {
            return _writer.ToString();
        }

        public void Dispose()
        {
            if (_ownsWriter)
                _writer.Dispose();
        }
    }
}
