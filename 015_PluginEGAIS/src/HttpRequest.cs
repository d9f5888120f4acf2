/*
 * Sends HTTP requests through the library request type and returns the response body as text.
 * UploadFile posts a string as a one-part multipart/form-data body, while Get and Delete send
 * plain requests. When a WebException carries a server response, its body is returned as if the
 * call had succeeded. Null is returned when no body can be read. Each wait for the request stream
 * or the response uses the one-minute default unless a timeout is passed.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;

namespace Plugin.EGAIS {
    internal class HttpRequest {
        /// <summary>
        /// Загружает файл на сервер
        /// </summary>
        /// <param name="url">Адрес сервера</param>
        /// <param name="file">Содержимое файла</param>
        /// <param name="paramName">Имя поля формы</param>
        /// <param name="contentType">Тип содержимого</param>
        /// <param name="timeout">Тайм аут на операции</param>
        /// <returns>Ответ сервера</returns>
        public static string UploadFile(string url, string file, string paramName, string contentType,
            TimeSpan? timeout = null) {
            Lib.Log.WriteDebug("Start POST request to " + url);
            // The tick count of the current time, written in hex after 27 dashes, makes the
            // boundary differ per call. The body text must not contain this boundary line.
            string boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");
            // The opening delimiter is CRLF, "--", the boundary and CRLF. The leading CRLF is an
            // empty preamble that multipart allows before the first delimiter.
            byte[] boundarybytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");

            Lib.Net.TorvoviaHttpRequest wr = Lib.Net.TorvoviaHttpRequest.Create(url);
            wr.Method = "POST";
            wr.KeepAlive = true;
            wr.Accept = "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";
            NameValueCollection nv = new NameValueCollection();
            nv.Add("Accepts-Language", "en-us,en;q=0.5");
            wr.Headers.Add(nv);
            // The boundary declared here must match the delimiter bytes written into the body, or
            // the server cannot split the parts.
            wr.ContentType = "multipart/form-data; boundary=" + boundary;

            string formdataTemplate = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Type: {2}\r\n\r\n";
            // The form field name comes from paramName, and the file name is always "xml_file".
            string header = string.Format(formdataTemplate, paramName, "xml_file", contentType);
            byte[] headerbytes = System.Text.Encoding.UTF8.GetBytes(header);

            // The length is counted in encoded bytes, not characters: each Cyrillic letter in the
            // XML takes two UTF-8 bytes.
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(file);
            // The closing delimiter adds a trailing "--" after the boundary to mark the end of the
            // multipart body.
            byte[] trailer = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");
            // The declared length must equal the total of the four writes below, in that order. A
            // mismatch leaves the request body cut short or overrun.
            wr.ContentLength = boundarybytes.Length + headerbytes.Length +
                               bytes.Length + trailer.Length;
            try {
                // The same timeout is applied separately here and when waiting for the response,
                // so one upload can take up to twice that time.
                using (Stream rs = wr.GetRequestStream(timeout ?? defaultTimeout)) {
                    rs.Write(boundarybytes, 0, boundarybytes.Length);
                    rs.Write(headerbytes, 0, headerbytes.Length);
                    rs.Write(bytes, 0, bytes.Length);
                    rs.Write(trailer, 0, trailer.Length);
                    rs.Close();
                }
            } catch (Exception ex) {
                // If sending fails, the response is never requested and null is returned.
                Log.toLog("HttpRequest.UploadFile WebResponse IS NULL" + ex.ToString());
                return null;
            }
            try {
                using (WebResponse wresp = wr.GetResponse(timeout ?? defaultTimeout)) {
                    using (Stream stream2 = wresp.GetResponseStream())
                    using (StreamReader reader2 = new StreamReader(stream2)) {
                        return reader2.ReadToEnd();
                    }
                }
            } catch (WebException ex) {
                // An HTTP error status arrives as a WebException whose response body is returned
                // here like a normal answer. If the exception has no response, reading it throws,
                // the error is logged, and the method falls through to return null.
                try {
                    using (Stream stream2 = ex.Response.GetResponseStream())
                    using (StreamReader reader2 = new StreamReader(stream2)) {
                        return reader2.ReadToEnd();
                    }
                } catch (Exception exSB) {
                    Log.toLog("HttpRequest.UploadFile WebException IS NULL" + exSB.ToString());
                }
            } catch (Exception ex) {
                Log.toLog("HttpRequest.UploadFile WebResponse IS NULL" + ex.ToString());
            }
            return null;
        }
        /// <summary>
        /// Загружает XML строку на сервер
        /// </summary>
        /// <param name="url">Адрес сервера</param>
        /// <param name="file">XML строка</param>
        /// <param name="timeout">Тайм аут на операции</param>
        /// <returns>Ответ сервера</returns>
        public static string UploadFile(string url, string file, TimeSpan? timeout = null) {
            // The file name in the part header is always "xml_file", whatever name is passed in.
            return UploadFile(url, file, "xml_file", "multipart/form-data", timeout);
        }
        /// <summary>
        /// Отправляет GET запрос на сервер
        /// </summary>
        /// <param name="url">Адрес сервера</param>
        /// <returns>Ответ сервера</returns>
        public static string Get(string url, TimeSpan? timeout = null) {
            Lib.Log.WriteDebug("Start GET request to " + url);
            Lib.Net.TorvoviaHttpRequest request = Lib.Net.TorvoviaHttpRequest.Create(url);
            try {
                // Get sets no method or headers of its own and keeps whatever Create provides.
                // Failures are not logged, only turned into null.
                using (WebResponse response = request.GetResponse(timeout ?? defaultTimeout)) {
                    using (Stream stream = response.GetResponseStream()) {
                        return new StreamReader(stream).ReadToEnd();
                    }
                }
            } catch (WebException ex) {
                try {
                    // As in UploadFile, the body of an HTTP error reply is returned. When there is
                    // no response to read, null is returned.
                    using (Stream stream = ex.Response.GetResponseStream()) {
                        return new StreamReader(stream).ReadToEnd();
                    }
                } catch {
                    return null;
                }
            } catch (Exception) {
                return null;
            }
        }
        /// <summary>
        /// Получение данных по указанному ресурсу (метод DELETE)
        /// </summary>
        /// <param name="url">
        /// Адрес запрашиваемого ресурса.
        /// </param>
        /// <returns>
        /// Содержимое ресурса.
        /// </returns>
        public static string Delete(string url, TimeSpan? timeout = null) {
            Lib.Log.WriteDebug("Start DELETE request to " + url);
            Lib.Net.TorvoviaHttpRequest request = Lib.Net.TorvoviaHttpRequest.Create(url);
            // Headers are emptied before the method is set, so the DELETE request goes out with
            // none of the headers Create may have added.
            request.Headers.Clear();
            request.Method = "DELETE";
            try {
                using (WebResponse response = request.GetResponse(timeout ?? defaultTimeout)) {
                    using (Stream stream = response.GetResponseStream()) {
                        return new StreamReader(stream).ReadToEnd();
                    }
                }
            } catch (WebException ex) {
                try {
                    using (Stream stream = ex.Response.GetResponseStream()) {
                        return new StreamReader(stream).ReadToEnd();
                    }
                } catch {
                    return null;
                }
            } catch (Exception) {
                return null;
            }
        }
        /// <summary>
        /// Тайм аут на операции
        /// </summary>
        private static TimeSpan defaultTimeout = new TimeSpan(0, 1, 0);
    }
}
