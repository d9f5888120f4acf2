using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using System.Globalization;
using Lib;

namespace Json {
   /// <summary>
   /// Builds CLR objects from parsed JSON by reflection, matching public fields and properties by
   /// exact name.
   /// </summary>
   internal class Deserializer {
      public Deserializer () {}

      /// <summary>
      /// Десериализовать объект из строки
      /// </summary>
      /// <param name="type">Тип объекта</param>
      /// <param name="json">Строка с json</param>
      /// <returns>Десериализованный объект</returns>
      public object Deserialize (Type type, string json) {
         // Only a top-level JSON object is accepted, since ParseObject is used.
         JsonParser parser = new JsonParser (new StringReader (json), true);
         IJsonType source = parser.ParseObject ();
         return Deserialize (type, source);
      }

      /// <summary>
      /// Десериализовать объект
      /// </summary>
      /// <param name="type">Тип объекта</param>
      /// <param name="source">Json объект, который надо десериализовать</param>
      /// <returns>Десериализованный объект</returns>
      public object Deserialize (Type type, IJsonType source) {
         // A JSON node already of the requested type (for example JsonObject) is returned as is,
         // without conversion.
         if (type.IsAssignableFrom (source.GetType ())) {
            return source;
         }
         else if (source is JsonObject) {
            return Deserialize (type, (JsonObject) source);
         }
         else if (source is JsonArray) {
            return Deserialize (type, (JsonArray) source);
         }
         else if (source is JsonString) {
            return Deserialize (type, (JsonString) source);
         }
         else if (source is JsonBoolean) {
            return Deserialize (type, (JsonBoolean) source);
         }
         else if (source is JsonNumber) {
            return Deserialize (type, (JsonNumber) source);
         }
         else if (source is JsonNull) {
            return Deserialize (type, (JsonNull) source);
         }
         else throw new TorvoviaException ("Неизвестный тип при десериализации", "DESERIALIZE_ERROR");
      }

      /// <summary>
      /// Десериализовать объект, если семейство source JsonObject
      /// </summary>
      /// <param name="type">Тип объекта</param>
      /// <param name="source">Json объект, который надо десериализовать</param>
      /// <returns>Десериализованный объект</returns>
      private object Deserialize (Type type, JsonObject source) {
         // The target type needs a public parameterless constructor, because Make uses Activator.
         object obj = Make (type);
         DeserializeFields (obj, type, source);
         // Fields are filled before properties, so a property and a field with the same name leave
         // the property's value.
         DeserializeProperties (obj, type, source);
         return obj;
      }

      /// <summary>
      /// Десериализация полей объекта
      /// </summary>
      /// <param name="obj">Объект, который надо заполнить значениями</param>
      /// <param name="type">Тип объекта</param>
      /// <param name="source">Json объект, который надо десериализовать</param>
      private void DeserializeFields (object obj, Type type, JsonObject source) {
         // Only public instance fields are considered; JSON keys with no matching member are
         // ignored.
         foreach ( FieldInfo info in type.GetFields () ) {
            if ( source.ContainsKey ( info.Name ) ) {
               object value = this.Deserialize (info.FieldType, source [info.Name]);
               info.SetValue (obj, value);
            }
         }
      }

      /// <summary>
      /// Десериализация свойств объекта
      /// </summary>
      /// <param name="obj">Объект, который надо заполнить значениями</param>
      /// <param name="type">Тип объекта</param>
      /// <param name="source">Json объект, который надо десериализовать</param>
      private void DeserializeProperties (object obj, Type type, JsonObject source) {
         foreach ( PropertyInfo info in type.GetProperties () ) {
            // Read-only properties are skipped silently.
            if ( info.CanWrite && source.ContainsKey ( info.Name ) ) {
               object value = this.Deserialize (info.PropertyType, source [info.Name]);
               info.SetValue (obj, value, null);
            }
         }
      }

      /// <summary>
      /// Десериализовать объект, если семейство source JsonArray
      /// </summary>
      /// <param name="type">Тип объекта</param>
      /// <param name="source">Json объект, который надо десериализовать</param>
      /// <returns>Десериализованный объект</returns>
      private object Deserialize (Type type, JsonArray source) {
         // Looked up by full name, so a type that implements IEnumerable<T> for several T gets one
         // of them, not necessarily the one expected.
         Type interfaceType = type.GetInterface (typeof (System.Collections.Generic.IEnumerable<>).FullName);
         if (interfaceType != null) {
            // массив или коллекция?
            Type elemType = interfaceType.GetGenericArguments () [0];
            if (type.IsArray) {
               // The array length equals the JSON array length; an empty JSON array gives a
               // zero-length array.
               Array arr = Array.CreateInstance (elemType, source.Count);
               for ( int i = 0; i < source.Count; i++ ) {
                  arr.SetValue (Deserialize (elemType, source [i]), i);
               }
               return arr;
            }
            else {
               Type interfaceCollection = type.GetInterface (typeof (System.Collections.Generic.ICollection<>).FullName);
               if (interfaceCollection != null) {
                  // Types that are enumerable but not ICollection<T> fall through to the exception
                  // below.
                  return this.DeserializeCollection (type, elemType, source);
               }
            }
         }
         else {
            // Non-generic collections such as ArrayList are rejected explicitly.
            interfaceType = type.GetInterface (typeof (System.Collections.IEnumerable).FullName);
            if (interfaceType != null) {
               throw new TorvoviaException ("Не удаётся преобразовать " + type.FullName
                  + " в " + typeof (System.Collections.IEnumerable).FullName, "DESERIALIZE_ERROR");
            }
         }

         throw new TorvoviaException ("Не удаётся преобразовать " + type.FullName
            + " в " + typeof (System.Collections.Generic.IEnumerable<>).FullName, "DESERIALIZE_ERROR");
      }

      /// <summary>
      /// Десериализовать коллецию
      /// </summary>
      /// <param name="type">Тип коллекции</param>
      /// <param name="elemType">Тип элемента коллекции</param>
      /// <param name="source">Json объект, который надо десериализовать</param>
      /// <returns>Десериализованный объект</returns>
      private object DeserializeCollection (Type type, Type elemType, JsonArray source) {
         // Dictionaries arrive as JSON arrays of entries, not as JSON objects.
         Type dictType = type.GetInterface (typeof (System.Collections.Generic.IDictionary<,>).FullName);
         if ( dictType != null ) {
            return this.DeserializeDictionary (type, elemType, source);
         }
         else {
            object collection = Make (type);
            // Resolved by name only; a type with several Add overloads makes GetMethod throw
            // AmbiguousMatchException.
            MethodInfo mi = type.GetMethod ("Add");
            foreach ( IJsonType element in source ) {
               object elem = this.Deserialize (elemType, element);
               mi.Invoke (collection, new object [] { elem });
            }
            return collection;
         }
      }

      /// <summary>
      /// Десериализовать словарь
      /// </summary>
      /// <param name="type">Тип словаря</param>
      /// <param name="elemType">Тип элемента словаря</param>
      /// <param name="source">Json объект, который надо десериализовать</param>
      /// <returns>Десериализованный объект</returns>
      private object DeserializeDictionary (Type type, Type elemType, JsonArray source) {
         object dict = Make (type);
         MethodInfo mi = type.GetMethod ("Add");
         ParameterInfo [] p = mi.GetParameters ();
         // If Add does not take two parameters, the dictionary is returned empty.
         if ( p.Length == 2 ) {
            foreach ( IJsonType element in source ) {
               // если это JsonObject {"id":"value"} , то Key - id, Value = value
               if ( ((JsonObject) element).Count == 1 ) {
                  object key = null;
                  object value = null;
                  foreach ( KeyValuePair<string, IJsonType> kvp in (JsonObject) element ) {
                     // The key comes from the JSON property name converted to the Add key type, so
                     // only types Convert supports can be keys.
                     key = Convert.ChangeType (kvp.Key, p [0].ParameterType);
                     value = this.Deserialize (elemType.GetGenericArguments () [1], kvp.Value);
                  }
                  mi.Invoke (dict, new object [] { key, value });
               }
               // иначе {"Key":key, "Value":value}
               else {
                  // Entries with more than one key must contain both "Key" and "Value".
                  object key = this.Deserialize (elemType.GetGenericArguments () [0], ((JsonObject) element) ["Key"]);
                  object value = this.Deserialize (elemType.GetGenericArguments () [1], ((JsonObject) element) ["Value"]);
                  mi.Invoke (dict, new object [] { key, value });
               }
            }
         }
         return dict;
      }

      /// <summary>
      /// Десериализовать объект, если семейство source JsonString
      /// </summary>
      /// <param name="type">Тип объекта</param>
      /// <param name="source">Json объект, который надо десериализовать</param>
      /// <returns>Десериализованный объект</returns>
      private object Deserialize (Type type, JsonString source) {
         if ( type.IsEnum ) {
            Enum.Parse ( type, source.ToString () );
            // Parsing is case-sensitive and throws on an unknown name.
            return Enum.Parse ( type, source.ToString () );
         }
         // Convert.ChangeType uses the current culture, so a date or a decimal string can parse
         // differently depending on the machine.
         return Convert.ChangeType (source.ToString (), type);
      }

      /// <summary>
      /// Десериализовать объект, если семейство source JsonNumber
      /// </summary>
      /// <param name="type">Тип объекта</param>
      /// <param name="source">Json объект, который надо десериализовать</param>
      /// <returns>Десериализованный объект</returns>
      private object Deserialize (Type type, JsonNumber source) {
         // The number is rendered invariantly and then parsed with the invariant culture.
         return Convert.ChangeType (source.ToString (), type, CultureInfo.InvariantCulture);
      }

      /// <summary>
      /// Десериализовать объект, если семейство source JsonBoolean
      /// </summary>
      /// <param name="type">Тип объекта</param>
      /// <param name="source">Json объект, который надо десериализовать</param>
      /// <returns>Десериализованный объект</returns>
      private object Deserialize (Type type, JsonBoolean source) {
         return Convert.ChangeType (source.ToString (), type);
      }

      /// <summary>
      /// Десериализовать объект, если семейство source JsonNull
      /// </summary>
      /// <param name="type">Тип объекта</param>
      /// <param name="source">Json объект, который надо десериализовать</param>
      /// <returns>Десериализованный объект</returns>
      private object Deserialize (Type type, JsonNull source) {
         // A JSON null gives a CLR null for a reference type; a value type still goes through
         // JsonNull.ToString and what the type accepts.
         if (!type.IsValueType) {
            return null;
         }
         return Convert.ChangeType (source.ToString (), type);
      }

      /// <summary>
      /// Создать объект заданного типа
      /// </summary>
      /// <param name="type">Тип</param>
      /// <returns>Созданный объект</returns>
      private object Make (Type type) {
         if ( type == typeof (System.String) ) {
            return String.Empty;
         }
         // Value types and classes with a public parameterless constructor only; other types throw
         // MissingMethodException.
         return Activator.CreateInstance (type);
      }

      /// <summary>
      /// Создать объект заданного типа
      /// </summary>
      /// <param name="type">Тип</param>
      /// <param name="paratemers">Параметры конструктора</param>
      /// <returns>Созданный объект</returns>
      private object Make (Type type, object [] paratemers) {
         // Each public constructor is tried in turn and the first that accepts the arguments wins;
         // null if none does.
         foreach ( ConstructorInfo ci in type.GetConstructors () ) {
            try {
               return ci.Invoke (paratemers);
            }
            catch ( Exception ) { continue; }
         }
         return null;
      }
   }
}
