using System;
using System.Collections;
using System.IO;
using System.Reflection;

namespace Json
{
    /// <summary>
    /// Converts between CLR objects and JSON. Reading goes through the Deserializer; writing with
    /// meta information (types, names, methods) goes through ExSerialization.
    /// </summary>
    public static class JsonConvert
    {
        public static T Deserialize<T>(string json)
        {
            return (T)new Deserializer().Deserialize(typeof(T), json);
        }

        public static T Deserialize<T>(IJsonType json)
        {
            return (T)Deserialize(typeof(T), json);
        }

        public static object Deserialize(Type type, IJsonType json)
        {
            return new Deserializer().Deserialize(type, json);
        }

        public static string Serialize(object obj)
        {
            return Serialize(obj, false);
        }

        /// <summary>
        /// Writes the object as plain JSON, with line breaks and tabs when indented.
        /// </summary>
        public static string Serialize(object obj, bool indented)
        {
            using (var writer = indented ? new IndentedJsonWriter() : new JsonWriter())
            {
                ConvertToJsonType(obj).Write(writer);
                return writer.ToString();
            }
        }

        public static string SerializeWithMetaInf(object obj, bool indented)
        {
            string text = new ExSerialization(obj).ToString();
            return indented ? JsonHelper.FormatJson(text) : text;
        }

        /// <summary>
        /// The JavaScript type name of a CLR type: string, number, boolean, array or object.
        /// </summary>
        public static string ConvertType(Type type)
        {
            if (type == typeof(string) || type == typeof(char) || type.IsEnum || type == typeof(Guid)
                || type == typeof(DateTime) || typeof(IJsonString).IsAssignableFrom(type))
                return "string";
            if (type == typeof(bool) || typeof(IJsonBoolean).IsAssignableFrom(type))
                return "boolean";
            if ((type.IsPrimitive && type != typeof(IntPtr) && type != typeof(UIntPtr)) || type == typeof(decimal)
                || typeof(IJsonNumber).IsAssignableFrom(type))
                return "number";
            if (typeof(IJsonObject).IsAssignableFrom(type))
                return "object";
            if (typeof(IEnumerable).IsAssignableFrom(type))
                return "array";
            return "object";
        }

        /// <summary>
        /// Public fields and readable properties of the object as a JsonObject.
        /// </summary>
        public static JsonObject ConvertToJsonObject(object obj)
        {
            var json = obj as JsonObject;
            if (json != null)
                return json;
            json = new JsonObject();
            Type type = obj.GetType();
            foreach (FieldInfo field in type.GetFields())
                json[field.Name] = ConvertToJsonType(field.GetValue(obj));
            foreach (PropertyInfo prop in type.GetProperties())
                if (prop.CanRead && prop.GetIndexParameters().Length == 0)
                    json[prop.Name] = ConvertToJsonType(prop.GetValue(obj, null));
            return json;
        }

        private static IJsonType ConvertToJsonType(object obj)
        {
            if (obj == null)
                return JsonNull.Null;
            if (obj is IJsonType)
                return (IJsonType)obj;
            switch (ConvertType(obj.GetType()))
            {
                case "string":
                    return new JsonString(obj.ToString());
                case "boolean":
                    return JsonBoolean.Get((bool)obj);
                case "number":
                    return new JsonNumber(Convert.ToDouble(obj));
                case "array":
                    var array = new JsonArray();
                    foreach (object item in (IEnumerable)obj)
                        array.Add(ConvertToJsonType(item));
                    return array;
                default:
                    return ConvertToJsonObject(obj);
            }
        }
    }
}
