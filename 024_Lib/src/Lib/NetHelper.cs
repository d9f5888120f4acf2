/*
 * Calls a server-side method as a JSON-RPC 2.0 POST and returns its result. The string overload
 * builds and sends the request and turns 401 and 403 replies into dedicated exceptions. The
 * JsonObject overload serializes the parameters, calls the string overload, parses the whole reply
 * and converts an error member into an exception. Transliteration produces one header's form of
 * the method name, while the exact name travels Base64-encoded in another header.
 */
using System;
using System.IO;
using System.Net;
using Json;
using System.Text;

namespace Lib
{
    public class NetHelper
    {
        /// <summary>
        /// The caller owns the returned response and must dispose it. Params are inserted verbatim,
        /// so method_params must already be JSON text; e.g. "{}" with method M gives
        /// {"jsonrpc":"2.0","protocol":3,"method":"M","params":{},"id":1}.
        /// </summary>
        public static WebResponse CallBLObject(string url, string sid, string method_name, string method_params, TimeSpan? maxWaitTimeSpan = null) 
        {
            var httpRequest = Net.TorvoviaHttpRequest.Create(url);
            httpRequest.Method = "POST";
            httpRequest.Accept = "application/json, text/javascript, */*; q=0.01";
            httpRequest.ContentType = "application/json; charset=UTF-8";
            httpRequest.Headers.Add("X-CalledMethod", Transliteration(method_name));
            httpRequest.Headers.Add("X-OriginalMethodName", Convert.ToBase64String(Encoding.UTF8.GetBytes(method_name)));
            httpRequest.Headers.Add("Accept-Language", ";q=0.8,en-US;q=0.5,en;q=0.3");
            httpRequest.Headers.Add("X-Requested-With", "XMLHttpRequest");
            httpRequest.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            if (!String.IsNullOrEmpty(sid))
            {
                // The session id is sent as a cookie only when one is given; otherwise the request
                // goes out without it.
                httpRequest.Headers.Add("Cookie", "sid=" + sid);
            }
            httpRequest.KeepAlive = true;

            var sb = new StringBuilder("{\"jsonrpc\":\"2.0\",\"protocol\":3,\"method\":\"");
            sb.Append(method_name).Append("\",\"params\":");
            sb.Append(method_params);
            sb.Append(",\"id\":1}");

            var data = Encoding.UTF8.GetBytes(sb.ToString());
            // ContentLength is the byte count of the UTF-8 body, not its character count, and is
            // set before the request stream is opened.
            httpRequest.ContentLength = data.Length;
            using (var stream = httpRequest.GetRequestStream())
            {
                stream.Write(data, 0, data.Length);
            }

            try
            {
                return httpRequest.GetResponse(maxWaitTimeSpan);
            }
            catch (WebException ex)
            {
                // Only a failure that carries a response has a status code; failures without one,
                // such as a refused connection, are rethrown unchanged.
                if (ex.Response != null)
                {
                    if (((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.Unauthorized)
                    {
                        string wLog = string.Format("Ошибка авторизации (401) при вызове метода бизнес логики: {0}.", method_name);
                        Log.WriteDebug(wLog);
                        throw new AccountUnauthorized401Exception(wLog, ex);
                    }
                    else if ((((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.Forbidden))
                    {
                        string wLog = string.Format("Данный запрос не доступен пользователю из-за нехватки прав (403): {0}.", method_name);
                        Log.WriteDebug(wLog);
                        throw new AccountForbidden403Exception(wLog, ex);
                    }
                    else
                    {
                        // Other statuses are rethrown with a bare throw, so the original
                        // WebException and its stack trace reach the caller.
                        throw;
                    }
                }
                else
                {
                    throw;
                }
            }
        }

        public static IJsonType CallBLObject(string url, string sid, string method_name, JsonObject method_params = null)
        {
            // With no parameters an empty object is still sent, so the params slot of the envelope
            // is never left blank.
            var method_params_str = "{}";
            if (method_params != null)
            {
                using (var jsonWriter = new JsonWriter())
                {
                    method_params.Write(jsonWriter);
                    method_params_str = jsonWriter.ToString();
                }
            }

            using (WebResponse response = CallBLObject(url, sid, method_name, method_params_str))
            {
                JsonObject jsonResponse = null;
                // The body is read in full into a string before parsing; the outer using disposes
                // the response once the result is taken.
                using (var sr = new StreamReader(response.GetResponseStream()))
                {
                    using (var sw = new StringReader(sr.ReadToEnd()))
                    {
                        using (var parser = new JsonParser(sw, true))
                        {
                            jsonResponse = parser.ParseObject();
                        }
                    }
                }

                // An error member takes priority over result; its serialized JSON text is carried
                // by BLObjectException.
                if (jsonResponse.ContainsKey("error"))
                {
                    var error = (JsonObject)jsonResponse["error"];
                    string errorString = JsonConvert.Serialize(error, true);
                    throw new BLObjectException(method_name, errorString);
                }
                else if (!jsonResponse.ContainsKey("result"))
                {
                    throw new Exception(string.Format("Ответ от метода бизнес логики \"{0}\" не содержит поле result", method_name));
                }

                // Only the result member's value is returned; the rest of the envelope, including
                // id, is discarded.
                return jsonResponse["result"];
            }
        }

        //Единое место, где транслитерируется имя метода.
        public static string Transliteration(string text)
        {
            var result = new StringBuilder();
            string[] ch = {
                            "A", "B", "V", "G", "D", "E", "J", "Z", "I", "Y", "K", "L", "M", "N", "O", "P", "R", "S", "T", "U", "F", "H",
                            "CZ", "CH", "SH", "SH", "", "I", "", "E", "YU", "YA",
                            "a", "b", "v", "g", "d", "e", "j", "z", "i", "y", "k", "l", "m", "n", "o", "p", "r", "s", "t", "u", "f", "h",
                            "cz", "ch", "sh", "sh", "", "i", "", "e", "yu", "ya"
                            };
            // Encoding to code page 1251 yields one byte per character, which the loop maps back
            // to text.
            var buf = System.Text.Encoding.GetEncoding(1251).GetBytes(text);

            foreach (var c in buf)
            {
                if (c >= 192 && c <= 255)
                {
                    // Bytes 192–255 index the 64-entry table from its start, e.g. byte 200 gives
                    // ch[8] = "I"; empty entries drop that character.
                    result.Append(ch[c - 192]); //русский алфавит кириллицы(дополнительный)
                }
                else if (c == 39 || c == 34) //< подстановка похожего мнемаборнического символа
                {
                    // Both quote characters become underscores, so the header value carries no
                    // quotes.
                    result.Append('_');
                }
                else result.Append((char)c);
            }

            return result.ToString();
        }
    }
}
