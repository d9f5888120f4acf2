using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Json
{
    /// <summary>
    /// Reads JSON text into JsonObject, JsonArray, JsonString, JsonNumber, JsonBoolean and JsonNull.
    /// Without allow_multiple_root only whitespace may follow the root value.
    /// </summary>
    public class JsonParser : IDisposable
    {
        private readonly TextReader _reader;
        private readonly bool _allowMultipleRoot;

        public JsonParser(TextReader reader, bool allow_multiple_root)
        {
            if (reader == null) throw new ArgumentNullException("reader");
            _reader = reader;
            _allowMultipleRoot = allow_multiple_root;
        }

        public JsonObject ParseObject()
        {
            return (JsonObject)ParseRoot(JsonTypeCode.Object);
        }

        public JsonArray ParseArray()
        {
            return (JsonArray)ParseRoot(JsonTypeCode.Array);
        }

        public JsonString ParseString()
        {
            return (JsonString)ParseRoot(JsonTypeCode.String);
        }

        private IJsonType ParseRoot(JsonTypeCode expected)
        {
            var value = ParseValue();
            if (value.JsonTypeCode != expected)
                throw Error("Expected " + expected + ", found " + value.JsonTypeCode);
            if (!_allowMultipleRoot && SkipWhitespace() != -1)
                throw Error("Unexpected text after the root value");
            return value;
        }

        private FormatException Error(string message)
        {
            return new FormatException("JSON: " + message);
        }

        private int SkipWhitespace()
        {
            while (_reader.Peek() != -1 && char.IsWhiteSpace((char)_reader.Peek()))
                _reader.Read();
            return _reader.Peek();
        }

        private void Expect(char c)
        {
            if (SkipWhitespace() != c)
                throw Error("Expected '" + c + "'");
            _reader.Read();
        }

        private IJsonType ParseValue()
        {
            int c = SkipWhitespace();
            switch (c)
            {
                case -1: throw Error("Unexpected end of text");
                case '{': return ParseObjectBody();
                case '[': return ParseArrayBody();
                case '"': return new JsonString(ReadString());
                case 't': ReadLiteral("true"); return JsonBoolean.True;
                case 'f': ReadLiteral("false"); return JsonBoolean.False;
                case 'n': ReadLiteral("null"); return JsonNull.Null;
            }
            if (c == '-' || (c >= '0' && c <= '9'))
                return ReadNumber();
            throw Error("Unexpected character '" + (char)c + "'");
        }

        private JsonObject ParseObjectBody()
        {
            _reader.Read();
            var obj = new JsonObject();
            if (SkipWhitespace() == '}') { _reader.Read(); return obj; }
            while (true)
            {
                if (SkipWhitespace() != '"') throw Error("Expected a name");
                string name = ReadString();
                Expect(':');
                obj[name] = ParseValue();
                int c = SkipWhitespace();
                _reader.Read();
                if (c == '}') return obj;
                if (c != ',') throw Error("Expected ',' or '}'");
            }
        }

        private JsonArray ParseArrayBody()
        {
            _reader.Read();
            var arr = new JsonArray();
            if (SkipWhitespace() == ']') { _reader.Read(); return arr; }
            while (true)
            {
                arr.Add(ParseValue());
                int c = SkipWhitespace();
                _reader.Read();
                if (c == ']') return arr;
                if (c != ',') throw Error("Expected ',' or ']'");
            }
        }

        private void ReadLiteral(string literal)
        {
            foreach (char ch in literal)
                if (_reader.Read() != ch) throw Error("Expected " + literal);
        }

        private string ReadString()
        {
            _reader.Read();
            var sb = new StringBuilder();
            while (true)
            {
                int c = _reader.Read();
                if (c == -1) throw Error("Unterminated string");
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append((char)c); continue; }
                c = _reader.Read();
                switch (c)
                {
                    case '"': case '\\': case '/': sb.Append((char)c); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'u':
                        var hex = new char[4];
                        if (_reader.ReadBlock(hex, 0, 4) != 4) throw Error("Bad \\u escape");
                        int code;
                        if (!int.TryParse(new string(hex), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code))
                            throw Error("Bad \\u escape");
                        sb.Append((char)code);
                        break;
                    default: throw Error("Bad escape");
                }
            }
        }

        private JsonNumber ReadNumber()
        {
            var sb = new StringBuilder();
            while (_reader.Peek() != -1 && "+-0123456789.eE".IndexOf((char)_reader.Peek()) >= 0)
                sb.Append((char)_reader.Read());
            double value;
            if (!double.TryParse(sb.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                throw Error("Bad number " + sb);
            return new JsonNumber(value);
        }

        public void Dispose()
        {
            _reader.Dispose();
        }
    }
}
