/*
 * Builds a JSON-like text description of an object graph in the constructor, and ToString returns
 * it. Serialize picks a writer from the category name that JsonConvert.ConvertType gives for the
 * runtime type, and recurses through array items, property values and field values. Arrays and
 * plain objects are wrapped in objects with a "type" key. Plain objects list readable properties,
 * then public fields, then public methods. propMethods holds the accessors of the object being
 * written so that they are left out of its method list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace Json
{
  internal sealed class ExSerialization : ISerialization
  {
    /// <summary>
    /// Accessor methods of the object currently being written. SerializeObject swaps in a fresh
    /// list for each nested object and restores the outer one afterwards.
    /// </summary>
    private List<MethodInfo> propMethods;
    private StringBuilder str;

    public ExSerialization(object obj)
    {
      str = new StringBuilder();
      Serialize(obj);
    }

    public override string ToString()
    {
      return str.ToString();
    }

    private void Serialize(object obj)
    {
      // Null and JsonNull become the quoted string "null", not a bare null literal.
      if (obj == null || obj is JsonNull)
      {
        str.Append("\"null\"");
        return;
      }

      Type type = obj.GetType();

      // Any ISerialization, including another ExSerialization, is inserted as its own ToString
      // text without further processing.
      if (typeof(ISerialization).IsAssignableFrom(type))
      {
        str.Append(((ISerialization)obj).ToString());
        return;
      }

      switch (JsonConvert.ConvertType(type))
      {

        case "array":
          SerializeArray(obj);
          break;

        case "boolean":
          SerializeBool(obj);
          break;

        case "number":
          SerializeNumber(obj);
          break;

        case "string":
          SerializeString(obj);
          break;

        case "object":
          SerializeObject(type, obj);
          break;

        default:
          throw new Lib.TorvoviaException("Необработанный тип " + type.FullName, "SERIALIZE_ERROR");
      }
    }

    private void SerializeArray(object obj)
    {
      str.Append("{\"type\":\"array\",\"array\":[");

      IEnumerable array = (IEnumerable)obj;

      foreach (object item in array)
      {
        Serialize(item);
        str.Append(',');
      }

      // This drops the trailing comma left by the loop. For an empty array the last character is
      // '[', so nothing is removed.
      if (str[str.Length - 1] == ',')
        str.Remove(str.Length - 1, 1);

      str.Append("]}");
    }

    private void SerializeNumber(object obj)
    {
      // The invariant culture keeps the decimal separator as a dot whatever the thread culture is.
      str.Append(Convert.ToString(obj, CultureInfo.InvariantCulture));
    }

    private void SerializeBool(object obj)
    {
      bool val;

      Type type = obj.GetType();

      // Only bool and JsonBoolean are accepted. Any other type that ConvertType calls "boolean"
      // throws here.
      if (typeof(bool).IsAssignableFrom(type))
      {
        val = (bool)obj;
      }
      else if (typeof(JsonBoolean).IsAssignableFrom(type))
      {
        JsonBoolean boolean = (JsonBoolean)obj;
        val = boolean.Value;
      }
      else
      {
        throw new Exception("Не удалось сконвертировать тип " + type.ToString() + " в bool или JsonBoolean");
      }

      if (val == false)
      {
        str.Append("false");
      }
      else
      {
        str.Append("true");
      }
    }
    private void SerializeString(object obj)
    {
      str.Append('"');

      // The text is escaped in chunks of 32765 characters. For example, 70000 characters give
      // count 2: two full chunks, then the last 4470 characters. When the length is an exact
      // multiple, the final chunk is empty.
      var INDENT_STRING = 32765;
      string encodeThis = obj.ToString();
      var count = encodeThis.Length / INDENT_STRING;
      var sb = new StringBuilder();
      for (int i = 0; i <= count; ++i)
      {
        if (i < count)
          sb.Append(Uri.EscapeDataString(encodeThis.Substring(INDENT_STRING * i, INDENT_STRING)));
        else
          sb.Append(Uri.EscapeDataString(encodeThis.Substring(INDENT_STRING * i)));
      }
      // EscapeDataString percent-encodes quotes and spaces, so the value cannot break out of its
      // quotes.
      str.Append(sb.ToString());
      str.Append('"');
    }

    private void SerializeObject(Type type, object obj)
    {
      if (typeof(JsonObject).IsAssignableFrom(type))
      {
        // The pairs are copied so that adding "type" and "name" leaves the caller's object
        // unchanged. Keys that already exist are kept.
        JsonObject jsonObj = new JsonObject();
        foreach (KeyValuePair<string, IJsonType> item in (JsonObject)obj)
          jsonObj.Add(item.Key, item.Value);

        if (!jsonObj.ContainsKey("type")) jsonObj.Add("type", "object");
        if (!jsonObj.ContainsKey("name")) jsonObj.Add("name", type.Name);

        StringBuilder sb = this.str;

        // The writer appends straight into the shared builder through a StringWriter.
        JsonWriter jsonWriter = new JsonWriter(new StringWriter(sb), true);
        jsonObj.Write(jsonWriter);

        return;
      }

      List<MethodInfo> outerPropMethods = propMethods;
      propMethods = new List<MethodInfo>();

      str.Append("{\"type\":\"object\",\"name\":\"");
      str.Append(type.Name);
      str.Append("\",");

      // Methods must come last because SerializeMethods filters against the accessors that
      // SerializeProperties records.
      SerializeProperties(type, obj);
      SerializeFields(type, obj);
      SerializeMethods(type);
      propMethods = outerPropMethods;

      // With no members, this trims the comma after the name, giving {"type":"object","name":"X"}.
      if (str[str.Length - 1] == ',')
        str.Remove(str.Length - 1, 1);

      str.Append('}');
    }

    private void SerializeFields(Type type, object obj)
    {
      // This includes public static fields, whose GetValue ignores obj.
      FieldInfo[] fields = type.GetFields();

      foreach (FieldInfo field in fields)
      {
        str.Append('"');
        str.Append(field.Name);
        str.Append("\":");

        Serialize(field.GetValue(obj));
        str.Append(',');
      }
    }

    private void SerializeProperties(Type type, object obj)
    {
      PropertyInfo[] props = type.GetProperties();

      foreach (PropertyInfo prop in props)
      {
        // An indexer has no value of its own to write.
        if (prop.CanRead && prop.GetIndexParameters().Length == 0)
        {
          str.Append('"');
          str.Append(prop.Name);
          str.Append("\":");

          Serialize(prop.GetValue(obj, null));
          str.Append(',');

          // Indexer getters are never recorded, so they still show up among the methods.
          propMethods.Add(prop.GetGetMethod());
        }

        if (prop.CanWrite)
        {
          propMethods.Add(prop.GetSetMethod());
        }
      }
    }

    private string generateMethodName(MethodInfo method)
    {
      StringBuilder sb = new StringBuilder();
      // The format is Name@count$Type|Type. Add(int, string) gives "Add@2$Int32|String". With no
      // parameters, the Remove below strips the "$" instead, giving "Foo@0".
      sb.Append(method.Name).Append("@")
        .Append(method.GetParameters().Length.ToString()).Append("$");

      foreach (ParameterInfo param in method.GetParameters())
      {
        sb.Append(param.ParameterType.Name).Append("|");
      }

      sb.Remove(sb.Length - 1, 1); //Delete last "|"

      return sb.ToString();
    }

    private string generateParamType(ParameterInfo param)
    {
      StringBuilder sb = new StringBuilder();
      sb.Append("{");
      sb.Append("\"jsName\":\"").Append(JsonConvert.ConvertType(param.ParameterType)).Append("\",");
      sb.Append("\"csName\":\"").Append(param.ParameterType.AssemblyQualifiedName).Append("\",");
      // ParameterInfo.DefaultValue is DBNull.Value when the parameter has no default.
      sb.Append("\"hasDefaultValue\":").Append((!DBNull.Value.Equals(param.DefaultValue)) ? "true" : "false");
      sb.Append('}');
      return sb.ToString();
    }

    private void SerializeMethods(Type type)
    {
      MethodInfo[] methods = type.GetMethods();

      foreach (MethodInfo method in methods)
      {
        // Inherited or overridden members of object or MarshalByRefObject, such as ToString, are
        // skipped along with property accessors.
        if (!propMethods.Contains(method) &&
           !(method.GetBaseDefinition().DeclaringType == typeof(object)) &&
           !(method.GetBaseDefinition().DeclaringType == typeof(MarshalByRefObject)))
        {
          str.Append('"');
          str.Append(generateMethodName(method));
          str.Append("\":{\"type\":\"method\",\"returnType\":\"");
          str.Append(JsonConvert.ConvertType(method.ReturnType));
          str.Append("\",\"parametersType\":[");
          foreach (ParameterInfo param in method.GetParameters())
          {
              str.Append(generateParamType(param)).Append(",");
          }
          // With no parameters the last character is '[', so nothing is trimmed. The comma after
          // each method entry is removed later by SerializeObject.
          if (str[str.Length - 1] == ',')
            str.Remove(str.Length - 1, 1);
          str.Append("]},");
        }
      }
    }
  }
}
