/*
 * Builds a JSON array that pairs file extensions with base64 PNG icons, and downloads a file
 * delivered as base64 inside a JSON response. GetIconList writes the JSON text itself and lets
 * IconReader.GetIcon append each icon's data straight into the same builder. Download first
 * removes any existing local file, then calls the remote method through NetHelper.CallBLObject.
 * WriteFile then reads the whole response, takes the "Данные" string from the "result" object,
 * decodes it and writes the bytes to disk.
 */
using System;
using System.Net;
using System.IO;
using System.Text;
using Json;
using Lib;

namespace Plugin.FileEditor.Support
{
  class FileDownloader
  {
    public static string GetIconList(string extensions)
    {
      StringBuilder result = new StringBuilder("[");
      // Splitting an empty string gives one empty item, so the output then holds a single object
      // with an empty "ext".
      string[] extension_array = extensions.Split(new char[] { ',' });
      bool is_first_item = true;
      foreach (string extension in extension_array)
      {
        // A separator goes before every item except the first, so "png,txt" becomes [{...},
        // {...}].
        if (is_first_item)
          is_first_item = false;
        else
          result.Append(", ");  // Разделитель
  
        result.Append("{\"ext\":\"").Append(extension.Trim()).Append("\", \"icon-png-base64\":\"");
        // The extension is lowercased only for the icon lookup, while "ext" keeps its original
        // case. When GetIcon returns false it appends nothing, so the value stays an empty string.
        IconReader.GetIcon(extension.Trim().ToLower(), result);
        result.Append("\"");
        result.Append("}");
      }

      result.Append("]");

      string response = result.ToString();
      Log.WriteDebug("Иконки для расширений " + extensions + ": " + response);
      return response;
    }

    /// <summary>
    /// Загружает файл по url. Пишет в local_file_name
    /// </summary>
    /// <param name="url">Юрл для запроса</param>
    /// <param name="sid">Сессия</param>
    /// <param name="method_name">Имя метода БЛ</param>
    /// <param name="method_params">Параметры метода БЛ</param>
    /// <param name="local_file_name">Имя локального файла, в который будет записан результат</param>
    public static void Download(string url, string sid, string method_name, string method_params, string local_file_name)
    {
      StringBuilder debug_info = new StringBuilder();
      debug_info.Append("Загрузка файла: url = ").Append(url).
                 Append(", метод = ").Append(method_name).
                 Append(", параметры метода = ").Append(method_params).
                 Append(", имя файла = ").Append(local_file_name);

      Log.WriteDebug(debug_info.ToString());

      WebResponse response = null;

      // Удаляем файл, если есть.
      Helpers.DeleteFile(local_file_name);

      // The local file is deleted before this call, so if the call or the parsing throws, no
      // earlier copy of the file is left behind.
      response = NetHelper.CallBLObject(url, sid, method_name, method_params, null);

      WriteFile(response, local_file_name);
    }

    /// <summary>
    /// Reads the whole body as UTF-8 before parsing. If "result" is not an object or the "Данные"
    /// value is not a string, the casts below throw.
    /// </summary>
    private static void WriteFile(WebResponse response, string local_file_name)
    {
      Log.WriteDebug("Записываем полученный файл в файл: " + local_file_name);

      // Читаем ответ
      StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8);

      StringReader sr = new StringReader(reader.ReadToEnd());
      // ParseObject is called only once, so only the first root object of the response is read.
      JsonParser parser = new JsonParser(sr, allow_multiple_root: true);

      JsonObject json_response = parser.ParseObject();
      
      // Здесь - ответ в результате
      JsonObject result = (JsonObject)json_response["result"];

      // Файл, закодированный в base64
      JsonString encoded_file = (JsonString)result["Данные"];

      // Декодируем файл
      byte[] data = Convert.FromBase64String(encoded_file.ToString());

      // WriteAllBytes creates the file or overwrites it.
      System.IO.File.WriteAllBytes(local_file_name, data);
    }

  }
}
