/*
 * Sends file and form data to an HTTP server, either as a multipart/form-data POST or as a raw PUT
 * of one stream. Both public methods create the request, let an optional callback adjust it, set
 * the method and content headers, write the body and return the response. The multipart body is
 * built in two passes over the same parameters: the first sums the exact UTF-8 byte count into
 * ContentLength, and the second writes the identical bytes. Any change to the text of one pass
 * must be mirrored in the other. File streams are copied in 32 KB chunks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Lib;
using Lib.IPC;
using Lib.Net;
using Lib.Upload;

namespace Lib.Upload
{
    public static class FormUpload
    {

        private static readonly System.Text.Encoding encoding = System.Text.Encoding.UTF8;

        public static HttpWebResponse MultipartFormDataPost(Uri postUrl, PrepareRequest prepareHeaderParameters, Dictionary<string, Object> postParameters)
        {
            // Guid format N gives 32 hex digits without hyphens, so the boundary is ten dashes
            // plus 32 characters, 42 in all, which is unlikely to occur inside part data.
            string boundary = String.Format("----------{0:N}", Guid.NewGuid());
            
            TorvoviaHttpRequest request = TorvoviaHttpRequest.Create(postUrl);
            if (request == null)
            {
                throw new NullReferenceException("Can't create http request for url " + postUrl);
            }

            // The callback runs before Method, ContentType and KeepAlive are set below, so any
            // values it assigns to those are overwritten.
            if (prepareHeaderParameters != null)
            {
                prepareHeaderParameters(request);
            }

            request.Method = "POST";
            request.ContentType = "multipart/form-data; boundary=" + boundary;
            request.KeepAlive = true;


            FillMultipartFormData(request, postParameters, boundary);

            return request.GetResponse() as HttpWebResponse;
        }

        private static void FillMultipartFormData(TorvoviaHttpRequest request, Dictionary<string, object> postParameters, string boundary)
        {
            // The closing delimiter also supplies the CRLF that ends the last part's data. With a
            // 42-character boundary it is 2+2+42+2+2 = 50 bytes.
            string footer = "\r\n--" + "" + boundary + "--\r\n";

            // The first pass only measures. Counting bytes rather than characters keeps non-ASCII
            // names or values correct under UTF-8.
            long contentLength = 0;

            // Becomes true after the first part, so the CRLF separator
            // goes between parts, never before the first one.
            bool needsSeparator = false;
            foreach (KeyValuePair<string, object> param in postParameters)
            {
                if (needsSeparator)
                {
                    contentLength += encoding.GetByteCount("\r\n");
                }
                needsSeparator = true;

                if (param.Value is FileParameter)
                {
                    FileParameter file = (FileParameter)param.Value;
                    string headerTemplate =
                        string.Format(
                            "--{0}\r\nContent-Disposition: form-data; name=\"{1}\"; filename=\"{2}\";\r\nContent-Type: {3}\r\n\r\n",
                            boundary, param.Key, file.FileName ?? param.Key,
                            file.ContentType ?? "application/octet-stream");

                    contentLength += encoding.GetByteCount(headerTemplate);
                    // Assumes a seekable stream whose Length equals the bytes still to be read. A
                    // stream that is not at position zero makes the declared length and the
                    // written body disagree, and a non-seekable stream's Length throws.
                    contentLength += file.Data.Length;
                }
                else
                {
                    // Worked example: key a with value 1 gives a 2+42+2 byte boundary line, 40
                    // bytes of Content-Disposition, a 4-byte blank line and 1 data byte, 91 bytes
                    // in all. Alone with the footer, ContentLength is 141. Null values format as
                    // empty text.
                    string formitem = string.Format("--{0}\r\nContent-Disposition: form-data; name=\"{1}\"\r\n\r\n{2}", boundary, param.Key, param.Value);
                    contentLength += encoding.GetByteCount(formitem);
                }
            }

            contentLength += encoding.GetByteCount(footer);
            request.ContentLength = contentLength;

            using (Stream rs = request.GetRequestStream())
            {
                // Reset so the write pass emits separators exactly where the counting pass counted
                // them. Both passes enumerate the same unmodified dictionary in the same order.
                needsSeparator = false;
                foreach (KeyValuePair<string, object> param in postParameters)
                {
                    if (needsSeparator)
                    {
                        rs.Write(encoding.GetBytes("\r\n"), 0, encoding.GetByteCount("\r\n"));
                    }

                    needsSeparator = true;

                    if (param.Value is FileParameter)
                    {
                        FileParameter file = (FileParameter)param.Value;

                        // Add just the first part of this param, since we will write the file data directly to the Stream

                        string header = string.Format("--{0}\r\nContent-Disposition: form-data; name=\"{1}\"; filename=\"{2}\";\r\nContent-Type: {3}\r\n\r\n",
                            boundary,
                            param.Key,
                            file.FileName ?? param.Key,
                            file.ContentType ?? "application/octet-stream");

                        rs.Write(encoding.GetBytes(header.ToString()), 0, encoding.GetByteCount(header));

                        // Write the file data directly to the Stream, rather than serializing it to a string.  This
                        // is to prevent problems with Binary files.
                        byte[] buffer = new byte[1024 * 32];
                        int bytesRead = 0;
                        while ((bytesRead = file.Data.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            rs.Write(buffer, 0, bytesRead);
                        }
                    }
                    else
                    {
                        string formitem = string.Format("--{0}\r\nContent-Disposition: form-data; name=\"{1}\"\r\n\r\n{2}", boundary, param.Key, param.Value);

                        rs.Write(encoding.GetBytes(formitem), 0, encoding.GetByteCount(formitem));
                    }
                }

                rs.Write(encoding.GetBytes(footer), 0, encoding.GetByteCount(footer));
            }
        }

        /// <summary>
        /// Определяет параметры и Put-ает файл на сервер.
        /// </summary>
        /// <param name="putUrl">URL для PUT запроса.</param>
        /// <param name="prepareHeaderParameters">Метод добавляет расширительные заголовки.</param>
        /// <param name="fileParameter">Заполненный файл для отправки.</param>
        /// <returns>Полученный ответ HttpWebResponse.</returns>
        /// <exception cref="NullReferenceException">Если не была создана TorvoviaHttpRequest по putUrl.</exception>
        public static HttpWebResponse Put(Uri putUrl, PrepareRequest prepareHeaderParameters, FileParameter fileParameter)
        {
            TorvoviaHttpRequest request = TorvoviaHttpRequest.Create(putUrl);
            if (request == null)
            {
                throw new NullReferenceException("Can't create http request for url " + putUrl);
            }

            if (prepareHeaderParameters != null)
            {
                prepareHeaderParameters(request);
            }

            WebHeaderCollection headers = new WebHeaderCollection();

            // MIME choice: a non-empty ContentType wins. Otherwise the method uses whatever
            // Helpers.GetMimeType returns for the file name, and falls back to
            // application/octet-stream when that is null or empty.
            string mimeType = "application/octet-stream";
            if (fileParameter.ContentType != null && !fileParameter.ContentType.Equals(""))
            {
                mimeType = fileParameter.ContentType;
            }
            else
            {
                string mt = Helpers.GetMimeType(fileParameter.FileName ?? string.Empty);
                if (!string.IsNullOrEmpty(mt))
                {
                    mimeType = mt;
                }
            }

            request.Method = "PUT";
            request.ContentType = mimeType;
            // Same length precondition as the multipart path: the stream must be seekable and
            // positioned at its start.
            request.ContentLength = fileParameter.Data.Length;
            headers.Add(string.Format("Content-Disposition: inline; filename=\"" + Uri.EscapeDataString(fileParameter.FileName ?? string.Empty) + "\"\r\n"));

            using (Stream rs = request.GetRequestStream())
            {
                // Write the file data directly to the Stream, rather than serializing it to a string.  This
                // is to prevent problems with Binary files.
                byte[] buffer = new byte[1024 * 32];
                int bytesRead = 0;
                // Reads from the stream's current position until Read returns zero. The stream is
                // not closed here, so that stays with the caller.
                while ((bytesRead = fileParameter.Data.Read(buffer, 0, buffer.Length)) > 0)
                {
                    rs.Write(buffer, 0, bytesRead);
                }
            }

            return request.GetResponse() as HttpWebResponse;
        }

        /// <summary>
        /// Describes one file part. FileName and ContentType may stay null, in which case the
        /// multipart header uses the parameter key and application/octet-stream.
        /// </summary>
        public class FileParameter
        {
            public Stream Data { get; set; }

            public string FileName { get; set; }

            public string ContentType { get; set; }

            /// <summary>
            /// Both shorter constructors chain to the three-argument one, passing null for the
            /// missing name and type.
            /// </summary>
            public FileParameter(Stream data) : this(data, null)
            {
            }

            public FileParameter(Stream data, string filename) : this(data, filename, null)
            {
            }

            public FileParameter(Stream data, string filename, string contenttype)
            {
                Data = data;
                FileName = filename;
                ContentType = contenttype;
            }
        }

        /// <summary>
        /// Hook for adding extra headers or settings to the request before the method sets its own.
        /// </summary>
        public delegate void PrepareRequest(TorvoviaHttpRequest request);
    }
}
