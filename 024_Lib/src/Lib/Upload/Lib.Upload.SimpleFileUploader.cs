using Lib;
using System.IO;
using Json;

namespace Lib.Upload {
   /// <summary>
   /// Загрузчик файлов по-умолчанию
   /// </summary>
   public class SimpleFileUploader {

      /// <summary>
      /// Загрузка файла на сервер
      /// </summary>
      /// <param name="url">URL к серверу</param>
      /// <param name="sid">SID пользователя, используемый для обращения к серверу</param>
      /// <param name="file_name">Имя файла</param>
      /// <param name="path">Путь к файлу</param>
      /// <param name="method">Метод, который нужно вызвать</param>
      /// <param name="additional_method_params">Дополнительные параметры метода в виде строки с Json объектом</param>
      public static void Upload (string url, string sid, string file_name, string path, string method, string additional_method_params) {
         // additional_method_params must be a JSON object; an array or other value fails in
         // ParseObject.
         using (StringReader reader = new StringReader (additional_method_params)) {
            using (JsonParser parser = new JsonParser (reader, true)) {
               JsonObject obj = parser.ParseObject ();
               // The whole file is read into memory. A "Файл" key already present in the
               // parameters makes Add fail.
               obj.Add ("Файл", RpcFile.GetJsonObject (file_name, File.ReadAllBytes (path)));
               NetHelper.CallBLObject (url, sid, method, obj);

            }
         }
      }

   }
}
