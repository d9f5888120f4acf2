using System;
using System.Diagnostics;
using System.Text;

namespace Json
{
   /// <summary>
   /// A JSON string. ToString gives the raw value; Write quotes and escapes it.
   /// </summary>
   [DebuggerDisplay ("{_value}")]
   [Serializable]
   public sealed class JsonString :
      JsonTypeSkeleton,
      IJsonString
   {
      private readonly string _value;

      public static readonly JsonString Empty = new JsonString (string.Empty);

      public JsonString (string value)
         : base (JsonTypeCode.String)
      {
         _value = value ?? string.Empty;
      }

      public string Value
      {
         get { return _value; }
      }

      public override void Write (IJsonWriter writer)
      {
         if (writer == null)
         {
            throw new ArgumentNullException ("writer");
         }
         writer.WriteValue (Enquote (_value));
      }

      /// <summary>
      /// Quotes the text and escapes what JSON requires; other characters stay as they are.
      /// </summary>
      public static string Enquote (string s)
      {
         var sb = new StringBuilder (s.Length + 2);
         sb.Append ('"');
         foreach (char c in s)
         {
            switch (c)
            {
               case '"': sb.Append ("\\\""); break;
               case '\\': sb.Append ("\\\\"); break;
               case '\b': sb.Append ("\\b"); break;
               case '\f': sb.Append ("\\f"); break;
               case '\n': sb.Append ("\\n"); break;
               case '\r': sb.Append ("\\r"); break;
               case '\t': sb.Append ("\\t"); break;
               default:
                  if (c < ' ')
                     sb.Append ("\\u").Append (((int) c).ToString ("x4"));
                  else
                     sb.Append (c);
                  break;
            }
         }
         sb.Append ('"');
         return sb.ToString ();
      }

      public override string ToString ()
      {
         return _value;
      }

      public override bool Equals (object obj)
      {
         var other = obj as JsonString;
         return other != null && Equals (other.Value);
      }

      public bool Equals (IJsonString other)
      {
         return other != null && Equals (other.Value);
      }

      public bool Equals (string other)
      {
         return string.Equals (_value, other, StringComparison.Ordinal);
      }

      public int CompareTo (IJsonString other)
      {
         return other == null ? 1 : CompareTo (other.Value);
      }

      public int CompareTo (string other)
      {
         return string.CompareOrdinal (_value, other);
      }

      public override int GetHashCode ()
      {
         return _value.GetHashCode ();
      }

      public static explicit operator string (JsonString value)
      {
         return value == null ? null : value.Value;
      }

      /// <summary>
      /// A JSON null value converts to a null reference of this type.
      /// </summary>
      public static implicit operator JsonString (JsonNull value)
      {
         return null;
      }

      /// <summary>
      /// A string converts to a JSON string holding it (null to an empty one).
      /// </summary>
      public static implicit operator JsonString (string value)
      {
         return new JsonString (value);
      }
   }
}
