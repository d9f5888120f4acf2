// Stand-in for the sites' file services that FileLoader (022) talks to, written for this project.
// Everything it receives is kept in memory and served back:
// - the sites' JSON-RPC at /service/torvovia-rpc-service300.dll: a multipart POST (FileUpload's
//   "query" and "file1") stores the file as a new object and answers {"ИдО", "Имя", "Размер"};
//   <object>.ReadFileInfo {"ИдО"} answers the record {s, d} with Имя and Размер; the GET
//   ?method=<object>.ReadFile&params=<base64 of {"ИдО"}> gives the bytes;
// - the chunk storage under /cstorage/: a PUT stores a chunk and answers X-Storage-Id (its URL)
//   and ETag (MD5, hex); a PUT with ?manifest=put joins the chunks it lists into one file, whose
//   URL is its X-Storage-Id; /cstorage/v1/docs/ takes a file by POST, or by GET .../upload, PUTs of
//   parts and a closing POST;
// - the disk API under /disk/api/v1/: POST to a folder's URL makes a folder (X-OBJECT-FOLDER) or a
//   file in it, PUT to a file's URL replaces it; POST /disk/api/v1/upload opens an upload that
//   takes parts (PUT &part=new), tells its range (GET: 308, X-Object-Meta-Range), and ends with
//   POST (a new file in the folder it names) or PUT (the file it names replaced).
// Stored files are served back by GET of their URL. A request without a session (the "sid" cookie
// or X-TORVOVIASessionID) is answered 401.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using HttpStandIn;
using Json;

namespace FileServer
{
    internal class Files
    {
        private const string Rpc = "/service/torvovia-rpc-service300.dll";
        private const string Segments = "/cstorage/v1/AUTH_files/segments/";
        private const string Storage = "/cstorage/v1/AUTH_files/files/";
        private const string Docs = "/cstorage/v1/docs/";
        private const string DiskUpload = "/disk/api/v1/upload";

        private class Upload
        {
            public string Target;
            public string Name;
            public MemoryStream Data = new MemoryStream();
        }

        private readonly object _Lock = new object();
        /// <summary>JSON-RPC objects by ИдО: name and bytes.</summary>
        private readonly Dictionary<string, KeyValuePair<string, byte[]>> _Objects = new Dictionary<string, KeyValuePair<string, byte[]>>();
        /// <summary>Stored files and chunks by their URL's path.</summary>
        private readonly Dictionary<string, byte[]> _Blobs = new Dictionary<string, byte[]>();
        /// <summary>Open uploads (cstorage v1 and disk) by their URL's path and query.</summary>
        private readonly Dictionary<string, Upload> _Uploads = new Dictionary<string, Upload>();

        public Response Answer(Request request)
        {
            if (string.IsNullOrEmpty(request.Sid ?? request.Header("X-TORVOVIASessionID")))
                return Error(401, "Нет сессии");
            string url = "https://" + request.Header("Host");
            lock (_Lock)
            {
                if (request.Path == Rpc)
                    return _Rpc(request);
                if (request.Path.StartsWith(Docs))
                    return _Docs(request, url);
                if (request.Path.StartsWith("/cstorage/") && request.Method == "PUT")
                    return _Chunk(request, url);
                if (request.Path.StartsWith(DiskUpload))
                    return _DiskUpload(request, url);
                if (request.Path.StartsWith("/disk/api/v1/") && request.Method != "GET")
                    return _Disk(request, url);
                byte[] data;
                if (request.Method == "GET" && _Blobs.TryGetValue(request.Path, out data))
                    return new Response(200) { Body = data, ContentType = "application/octet-stream" };
            }
            return Error(404, "Нет такого ресурса: " + request.Path);
        }

        /// <summary>The JSON error body that FileLoader reads (error, message, details).</summary>
        public static Response Error(int status, string message)
        {
            return new Response(status, JsonConvert.Serialize(new JsonObject { { "error", status.ToString() }, { "message", message }, { "details", "" } }));
        }

        private Response _Rpc(Request request)
        {
            if (request.Method == "GET")
            {
                var call = JsonConvert.Deserialize<JsonObject>(Encoding.UTF8.GetString(Convert.FromBase64String(request.Query["params"])));
                KeyValuePair<string, byte[]> file;
                if (!request.Query["method"].EndsWith(".ReadFile") || !_Objects.TryGetValue(call["ИдО"].ToString(), out file))
                    return Error(404, "Файл не найден");
                var response = new Response(200) { Body = file.Value, ContentType = "application/octet-stream" };
                response.Headers["Content-Disposition"] = "attachment; filename*=UTF-8''" + Uri.EscapeDataString(file.Key);
                return response;
            }

            string contentType = request.Header("Content-Type") ?? "";
            if (contentType.StartsWith("multipart/form-data"))
            {
                Dictionary<string, KeyValuePair<string, byte[]>> parts = _Multipart(request.Body, contentType.Substring(contentType.IndexOf("boundary=") + 9));
                var query = JsonConvert.Deserialize<JsonObject>(Encoding.UTF8.GetString(parts["query"].Value));
                KeyValuePair<string, byte[]> file = parts["file1"];
                string id = (_Objects.Count + 1).ToString();
                _Objects[id] = file;
                return _RpcResult(query, new JsonObject { { "ИдО", id }, { "Имя", file.Key }, { "Размер", file.Value.Length } });
            }

            var rpc = JsonConvert.Deserialize<JsonObject>(Encoding.UTF8.GetString(request.Body));
            string method = rpc["method"].ToString();
            if (method.EndsWith(".ReadFileInfo"))
            {
                string id = ((JsonObject)rpc["params"])["ИдО"].ToString();
                KeyValuePair<string, byte[]> file;
                if (!_Objects.TryGetValue(id, out file))
                    return _RpcError(rpc, "Файл " + id + " не найден");
                var record = new JsonObject
                {
                    { "s", new JsonArray { new JsonObject { { "n", "Имя" }, { "t", "Строка" } }, new JsonObject { { "n", "Размер" }, { "t", "Число целое" } } } },
                    { "d", new JsonArray { file.Key, file.Value.Length } }
                };
                return _RpcResult(rpc, record);
            }
            return _RpcError(rpc, "Метод " + method + " не найден");
        }

        private static Response _RpcResult(JsonObject rpc, IJsonType result)
        {
            return new Response(200, JsonConvert.Serialize(new JsonObject { { "jsonrpc", "2.0" }, { "result", (JsonObject)result }, { "id", rpc["id"].ToString() } }));
        }

        private static Response _RpcError(JsonObject rpc, string message)
        {
            var error = new JsonObject { { "code", -32000 }, { "message", message }, { "details", message } };
            return new Response(200, JsonConvert.Serialize(new JsonObject { { "jsonrpc", "2.0" }, { "error", error }, { "id", rpc["id"].ToString() } }));
        }

        /// <summary>The parts of a multipart/form-data body by name: file name (or empty) and bytes.</summary>
        private static Dictionary<string, KeyValuePair<string, byte[]>> _Multipart(byte[] body, string boundary)
        {
            var parts = new Dictionary<string, KeyValuePair<string, byte[]>>();
            Encoding latin1 = Encoding.GetEncoding(28591);
            string text = latin1.GetString(body);
            string delimiter = "--" + boundary.Trim('"');
            int start = text.IndexOf(delimiter);
            while (start >= 0)
            {
                start += delimiter.Length;
                if (text.Substring(start, 2) == "--")
                    break;
                int next = text.IndexOf("\r\n" + delimiter, start);
                int headEnd = text.IndexOf("\r\n\r\n", start);
                string head = Encoding.UTF8.GetString(latin1.GetBytes(text.Substring(start, headEnd - start)));
                byte[] data = latin1.GetBytes(text.Substring(headEnd + 4, next - headEnd - 4));
                parts[_Field(head, "name")] = new KeyValuePair<string, byte[]>(_Field(head, "filename") ?? "", data);
                start = next + 2;
            }
            return parts;
        }

        private static string _Field(string head, string name)
        {
            int at = head.IndexOf("; " + name + "=\"");
            if (at < 0)
                return null;
            at += name.Length + 4;
            return head.Substring(at, head.IndexOf('"', at) - at);
        }

        /// <summary>The file name of "Content-Disposition: attachment;filename*=UTF-8''<escaped>".</summary>
        private static string _FileName(Request request)
        {
            string disposition = request.Header("Content-Disposition") ?? "";
            int at = disposition.IndexOf("''");
            return at < 0 ? Guid.NewGuid().ToString("N") : Uri.UnescapeDataString(disposition.Substring(at + 2));
        }

        private Response _Chunk(Request request, string url)
        {
            string path;
            if (request.Query.ContainsKey("manifest"))
            {
                var whole = new MemoryStream();
                foreach (JsonObject chunk in new JsonParser(new StringReader(Encoding.UTF8.GetString(request.Body)), false).ParseArray())
                {
                    byte[] data;
                    if (!_Blobs.TryGetValue("/cstorage/v1/AUTH_files" + chunk["path"], out data) || _Md5(data) != chunk["etag"].ToString()
                        || data.Length.ToString() != chunk["size_bytes"].ToString())
                        return Error(400, "Часть " + chunk["path"] + " не найдена или не совпадает");
                    whole.Write(data, 0, data.Length);
                }
                path = Storage + Guid.NewGuid().ToString("N");
                _Blobs[path] = whole.ToArray();
            }
            else
            {
                path = Segments + Guid.NewGuid().ToString("N");
                _Blobs[path] = request.Body;
            }
            var response = new Response(201);
            response.Headers["X-Storage-Id"] = url + path;
            response.Headers["ETag"] = _Md5(_Blobs[path]);
            return response;
        }

        private static string _Md5(byte[] data)
        {
            return BitConverter.ToString(MD5.Create().ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        private Response _Docs(Request request, string url)
        {
            string key = request.Path;
            if (request.Method == "GET" && request.Path == Docs + "upload")
            {
                string upload = Docs + "upload/" + Guid.NewGuid().ToString("N");
                _Uploads[upload] = new Upload { Name = _FileName(request) };
                return new Response(200, JsonConvert.Serialize(new JsonObject { { "href", url + upload } }));
            }
            if (_Uploads.ContainsKey(key) && request.Method == "PUT")
            {
                _Uploads[key].Data.Write(request.Body, 0, request.Body.Length);
                return new Response(200);
            }
            byte[] data;
            if (_Uploads.ContainsKey(key) && request.Method == "POST")
            {
                data = _Uploads[key].Data.ToArray();
                _Uploads.Remove(key);
            }
            else if (request.Method == "POST" && request.Path == Docs)
                data = request.Body;
            else if (request.Method == "GET" && _Blobs.TryGetValue(request.Path, out data))
                return new Response(200) { Body = data, ContentType = "application/octet-stream" };
            else
                return Error(404, "Нет такого ресурса: " + request.Path);
            string path = Docs + Guid.NewGuid().ToString("N");
            _Blobs[path] = data;
            return new Response(request.Path == Docs ? 201 : 200, JsonConvert.Serialize(new JsonObject { { "href", url + path }, { "public_href", url + path } }));
        }

        private Response _DiskUpload(Request request, string url)
        {
            if (request.Method == "POST" && !request.Query.ContainsKey("upload_id"))
            {
                string id = Guid.NewGuid().ToString("N");
                string target = JsonConvert.Deserialize<JsonObject>(Encoding.UTF8.GetString(request.Body))["href"].ToString();
                _Uploads[DiskUpload + "?upload_id=" + id] = new Upload { Target = new Uri(target).AbsolutePath, Name = _FileName(request) };
                return new Response(200, JsonConvert.Serialize(new JsonObject { { "href", url + DiskUpload + "?upload_id=" + id } }));
            }
            Upload upload;
            if (!request.Query.ContainsKey("upload_id") || !_Uploads.TryGetValue(DiskUpload + "?upload_id=" + request.Query["upload_id"], out upload))
                return Error(404, "Нет такой загрузки");
            if (request.Method == "PUT" && request.Query.ContainsKey("part"))
            {
                upload.Data.Write(request.Body, 0, request.Body.Length);
                return new Response(200);
            }
            if (request.Method == "GET")
            {
                var response = new Response(308);
                response.Headers["X-Object-Meta-Range"] = upload.Data.Length == 0 ? "*" : "0-" + (upload.Data.Length - 1);
                return response;
            }
            string path = request.Method == "POST" ? upload.Target.TrimEnd('/') + "/" + Uri.EscapeDataString(upload.Name) : upload.Target;
            _Blobs[path] = upload.Data.ToArray();
            _Uploads.Remove(DiskUpload + "?upload_id=" + request.Query["upload_id"]);
            return new Response(200, JsonConvert.Serialize(new JsonObject { { "href", url + path } }));
        }

        private Response _Disk(Request request, string url)
        {
            if (request.Method == "PUT")
            {
                _Blobs[request.Path] = request.Body;
                return new Response(200, JsonConvert.Serialize(new JsonObject { { "href", url + request.Path } }));
            }
            string path = request.Path.TrimEnd('/') + "/" + Uri.EscapeDataString(_FileName(request));
            if (!"true".Equals(request.Header("X-OBJECT-FOLDER")))
                _Blobs[path] = request.Body;
            return new Response(201, JsonConvert.Serialize(new JsonObject { { "href", url + path } }));
        }
    }
}
