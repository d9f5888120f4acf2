using Json;
using System;
using Lib.Records;


namespace Lib.Download
{
    /// <summary>
    /// Класс предназначен для скачавания файла, который создает БЛ сервер.
    /// </summary>
    public class FileDownloader
    {
        /// <summary>
        /// Cкачавает файл, который создает БЛ сервер.
        /// </summary>
        /// <param name="url">Url БЛ сервера.</param>
        /// <param name="sid">SID соединения с БД на сервере.</param>
        /// <param name="method_name">Имя метода, который создает файл.</param>
        /// <param name="method_params">Параметры метода, который создает файл это джейсон json_string.</param>
        /// <param name="local_file_name">Имя файла на локальной машине, в который скачается файл.</param>
        public static void Download(string url, string sid, string method_name, string method_params, string local_file_name)
        {
            // The old file is deleted before the call, so a failed call does not leave stale
            // content under the same name.
            Helpers.DeleteFile(local_file_name);
            JsonObject method_ret =
                (JsonObject)NetHelper.CallBLObject(
                            url,
                            sid,
                            method_name,
                            JsonConvert.Deserialize<JsonObject>(method_params)
                            );
            // The server returns the file under the key "Данные" as Base64 text. A missing key or
            // a non-string value throws here.
            JsonString data = (JsonString)method_ret["Данные"];
            // Base64 packs 3 bytes into 4 characters, so "QUJD" decodes to 3 bytes. Invalid Base64
            // throws FormatException, and no file is written.
            byte[] file_content = Convert.FromBase64String(data.ToString());
            System.IO.File.WriteAllBytes(local_file_name, file_content);
        }
    }
}
