using System;
using Json;

namespace Lib.Records {
   /// <summary>
   /// Тип поля: Дата и время
   /// </summary>
   internal class FieldDateTime : Field {
      /// <summary>
      /// Null means the field is empty; ToJson writes JsonNull in that case.
      /// </summary>
      public Nullable<DateTime> Value { get; set; }  //настоящее значение поля
      public FieldDateTime (Nullable<DateTime> val) //конструктор
         : base ("Дата и время") {
         Value = val;
      }

      /// <summary>
      /// A non-string node gives an empty field. A string is parsed with the current culture, so
      /// the same text can fail or read differently on another locale.
      /// </summary>
      public static FieldDateTime FromJson (IJsonType json) {
         try {
            // читаем значение из json
            string str_value = json is JsonString ? ((JsonString) json).Value : null;
            return str_value != null ? new FieldDateTime (DateTime.Parse (str_value)) : new FieldDateTime (null);
         }
         catch ( Exception ex ) {
            throw new Exception ("Не удалось привести Json к FieldDateTime", ex);
         }
      }

      public override IJsonType ToJson () {
         // Reading under Sync keeps the value from being replaced halfway through writing it.
         lock (Sync) {
            try {
               	// Value.Value throws when empty, and the catch below turns that into JsonNull.
               	return new JsonString (DateTimeToString(Value.Value));
            }
            catch {
               return JsonNull.Null;
            }
         }
      }
      /// <summary>
      /// Has no offset and no fraction of a second, e.g. 2020-01-02 03:04:05.678 UTC becomes
      /// "2020-01-02 03:04:05", so time zone and milliseconds are lost.
      /// </summary>
      public static string DateTimeToString(DateTime dateTime) {
      	// форматируем дату ТАК, а не как сказал бы ToString("s")
      	// чтобы она понималась разными дешериалайзерами (Jayrock при другом формате не понимала)
      	string result = dateTime.ToString("yyyy-MM-dd HH:mm:ss");
      	return result;
      }
   }
}
