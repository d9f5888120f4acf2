using System;
using System.IO;
using Json;
using Xunit;

namespace Tests
{
    public class JsonTests
    {
        [Fact]
        public void WriterAndParserRoundTripNestedValues()
        {
            var inner = new JsonArray { 1, 2.5, -3e-7, true, "ё\"\\\n" };
            inner.Add(JsonNull.Null);
            inner.Add(new JsonArray());
            var obj = new JsonObject { { "имя", "Привет, мир" }, { "list", inner }, { "empty", new JsonObject() }, { "flag", false } };
            obj.Add("none", JsonNull.Null);

            var writer = new JsonWriter();
            obj.Write(writer);
            string text = writer.ToString();

            JsonObject back = new JsonParser(new StringReader(text), false).ParseObject();
            var again = new JsonWriter();
            back.Write(again);
            Assert.Equal(text, again.ToString());
            Assert.Equal("Привет, мир", back["имя"].ToString());
            Assert.Equal(-3e-7, ((JsonNumber)((JsonArray)back["list"])[2]).Value);
            Assert.Equal("ё\"\\\n", ((JsonArray)back["list"])[4].ToString());
            Assert.Equal(JsonTypeCode.Null, back["none"].JsonTypeCode);
        }

        [Fact]
        public void IndentedWriterOutputParsesToTheSameObject()
        {
            var obj = new JsonObject { { "a", new JsonArray { 1, "x" } }, { "b", new JsonObject { { "c", true } } } };
            var writer = new IndentedJsonWriter();
            obj.Write(writer);
            var back = new JsonParser(new StringReader(writer.ToString()), false).ParseObject();
            Assert.Contains("\n", writer.ToString());
            Assert.Equal(JsonConvert.Serialize(obj), JsonConvert.Serialize(back));
        }

        public class Schema
        {
            public string objectID;
            public string method;
            public int count;
            public bool flag;
            public string[] names;
            public object[] types;
        }

        [Fact]
        public void ConvertRoundTripsPublicFields()
        {
            var schema = new Schema { objectID = "42", method = "Вызов", count = 7, flag = true, names = new[] { "a", "b" } };
            var back = JsonConvert.Deserialize<Schema>(JsonConvert.Serialize(schema));
            Assert.Equal("42", back.objectID);
            Assert.Equal("Вызов", back.method);
            Assert.Equal(7, back.count);
            Assert.True(back.flag);
            Assert.Equal(new[] { "a", "b" }, back.names);
            // A null travels as JSON null and comes back as null, not as the text "null".
            Assert.Null(JsonConvert.Deserialize<Schema>(JsonConvert.Serialize(new Schema())).method);
            Assert.Null(back.types);
        }

        [Fact]
        public void MetaSerializationLeavesAJsonObjectAsItIsAndListsEachObjectsOwnMethods()
        {
            var inOut = new JsonObject { { "name", "Bread" } };
            string text = JsonConvert.SerializeWithMetaInf(new { type = "answer", answer = new { inner = 1, inOut } }, false);
            Assert.Single(inOut);
            Assert.Contains("\"name\":\"Bread\"", text);
            Assert.DoesNotContain("get_type@0", text);
            // A property with an index, such as StringBuilder's Chars, is left out of the values.
            Assert.Contains("\"Length\":2", JsonConvert.SerializeWithMetaInf(new { text = new System.Text.StringBuilder("ab") }, false));
            // A number keeps its decimal point whatever the culture of the thread.
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("ru-RU");
            try { text = JsonConvert.SerializeWithMetaInf(new { price = 2.5, sum = 10.25m }, false); }
            finally { System.Threading.Thread.CurrentThread.CurrentCulture = culture; }
            JsonObject back = new JsonParser(new StringReader(text), false).ParseObject();
            Assert.Equal(2.5, ((JsonNumber)back["price"]).Value);
            Assert.Equal(10.25, ((JsonNumber)back["sum"]).Value);
        }

        [Theory]
        [InlineData("{\"a\":}")]
        [InlineData("{\"a\":1")]
        [InlineData("{\"a\" 1}")]
        [InlineData("{\"a\":\"x}")]
        [InlineData("{\"a\":1} tail")]
        [InlineData("[1,2]")]
        public void MalformedTextIsRejected(string text)
        {
            Assert.ThrowsAny<FormatException>(() => new JsonParser(new StringReader(text), false).ParseObject());
        }

        [Fact]
        public void MultipleRootReadsTheFirstValueOnly()
        {
            var parser = new JsonParser(new StringReader("{\"a\":1}{\"b\":2}"), true);
            Assert.True(parser.ParseObject().ContainsKey("a"));
        }
    }
}
