/*
 * Packs a file name and its contents into a JSON object, with the bytes written as Base64.
 */
using Json;
using System;

namespace Lib
{
    /// <summary>
    /// Класс реализует работу с файловыми параметрами запросов.
    /// </summary>
    public class RpcFile
    {
        public static JsonObject GetJsonObject(string file_name, byte[] file_content)
        {
            // For example, the bytes 1, 2, 3 are stored as "AQID" under "Данные". A null byte
            // array makes Convert.ToBase64String throw.
            JsonObject jsonObject = new JsonObject()
                  {
                      { "ИмяФайла", file_name },
                      { "Данные", Convert.ToBase64String(file_content) }
                  };

            return jsonObject;
        }
    }
}
