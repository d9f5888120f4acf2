using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Json;
using Lib.Net;

namespace Lib.Upload
{
    /// <summary>
    /// Sends a file to a site's business-logic method (multipart POST: the JSON-RPC query as the
    /// "query" field, the file as "file1", which the query's {"href": "file1"} names) or PUTs it to
    /// a storage URL, through FormUpload. The session goes as the "sid" cookie, as NetHelper sends
    /// it, and for the storage as the X-TORVOVIASessionID header.
    /// </summary>
    public static class FileUpload
    {
        /// <summary>A JSON-RPC 2.0 call of the method with these parameters.</summary>
        public class Query
        {
            private readonly string _Method;
            private readonly JsonObject _Params;

            public Query(string method, JsonObject methodParams)
            {
                _Method = method;
                _Params = methodParams;
            }

            public override string ToString()
            {
                var sb = new StringBuilder("{\"jsonrpc\":\"2.0\",\"protocol\":3,\"method\":");
                sb.Append(JsonConvert.Serialize(new JsonString(_Method))).Append(",\"params\":");
                sb.Append(JsonConvert.Serialize(_Params));
                sb.Append(",\"id\":1}");
                return sb.ToString();
            }
        }

        /// <summary>Uploads the file under newFileName (its own name when empty); the server's answer as text.</summary>
        public static string upload(string url, Query query, string fileName, string newFileName, string sid)
        {
            using (FileStream stream = File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                return upload(new Uri(url), query.ToString(), stream, Path.GetFileName(fileName), newFileName, sid);
        }

        public static string upload(Uri url, string query, Stream data, string name, string newFileName, string sid)
        {
            string fileName = string.IsNullOrEmpty(newFileName) ? name : newFileName;
            var postParameters = new Dictionary<string, object>
            {
                { "query", query },
                { "file1", new FormUpload.FileParameter(data, fileName, Helpers.GetMimeType(fileName)) }
            };
            using (HttpWebResponse response = FormUpload.MultipartFormDataPost(url, request => _AddSid(request, sid), postParameters))
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return reader.ReadToEnd();
        }

        /// <summary>PUTs the file to the URL; the HTTP status code of the answer.</summary>
        public static int uploadPUT(string url, string file, string sid)
        {
            using (FileStream stream = File.Open(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                try
                {
                    using (HttpWebResponse response = FormUpload.Put(new Uri(url), request => request.Headers.Add("X-TORVOVIASessionID", sid), new FormUpload.FileParameter(stream, Path.GetFileName(file))))
                        return (int)response.StatusCode;
                }
                catch (WebException e)
                {
                    if (e.Response == null)
                        throw;
                    using (var response = (HttpWebResponse)e.Response)
                        return (int)response.StatusCode;
                }
            }
        }

        private static void _AddSid(TorvoviaHttpRequest request, string sid)
        {
            if (!string.IsNullOrEmpty(sid))
                request.Headers.Add("Cookie", "sid=" + sid);
        }
    }
}
