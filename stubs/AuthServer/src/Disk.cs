// Stand-in for the sites' disk storage service, written for this project: the FileSD.* and
// TORVOVIABuffer.* JSON-RPC methods and the REST API at /disk/api/v1/ that 031's
// TorvoviaDiskApiRemote calls, over one file tree per user (contents in a folder, see --disk).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using HttpStandIn;
using Json;
using Lib.Records;

namespace AuthServer
{
    /// <summary>
    /// Each user's tree has the root "mydocs"; files and folders get GUIDs as IDs (the client takes
    /// a parent ID from the last 36 characters of a folder's URL). Answers are computed from the
    /// tree: ListFiles/Read/ReadFiles as records, uploads and updates answer {relativePath, href},
    /// downloads honour If-Match (412 when the file changed) and Range. HeadRevision answers null,
    /// so the client lists the whole tree instead of asking for deltas.
    /// A change made by "another client" (PUT /!disk/path with the sid cookie: the request body
    /// becomes the file) is announced as sbisdisk.file-event on the user's STOMP channel.
    /// </summary>
    internal class Disk
    {
        private class Node
        {
            public string Id;
            public string Object;
            public string Parent;
            public string Name;
            public bool IsFolder;
            public bool Shared;
            public DateTime Created;
            public DateTime Modified;
            public string Md5 = "";
            public long Size;
        }

        public const string Root = "mydocs";
        private const string Host = "torvovia.test";
        private readonly string _Folder;
        private readonly Dictionary<string, Dictionary<string, Node>> _Trees = new Dictionary<string, Dictionary<string, Node>>();
        /// <summary>Chunked uploads in progress: session → target URL and the parts so far.</summary>
        private readonly Dictionary<string, KeyValuePair<string, MemoryStream>> _Uploads = new Dictionary<string, KeyValuePair<string, MemoryStream>>();

        public Disk(string folder)
        {
            _Folder = folder ?? Path.Combine(Path.GetTempPath(), "AuthServer-disk-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_Folder);
            Console.WriteLine("Disk tree in " + _Folder);
        }

        public static bool IsDiskMethod(string method)
        {
            return method.StartsWith("FileSD.") || method.StartsWith("TORVOVIABuffer.");
        }

        private Dictionary<string, Node> _Tree(string user)
        {
            Dictionary<string, Node> tree;
            if (!_Trees.TryGetValue(user, out tree))
            {
                tree = new Dictionary<string, Node>();
                tree[Root] = new Node { Id = Root, Object = Guid.NewGuid().ToString(), Name = "", IsFolder = true, Created = DateTime.Now, Modified = DateTime.Now };
                _Trees[user] = tree;
                Directory.CreateDirectory(Path.Combine(_Folder, user));
            }
            return tree;
        }

        private string _Content(string user, Node node)
        {
            return Path.Combine(_Folder, user, node.Id);
        }

        private static Record _Record(Node node)
        {
            var record = new Record();
            record.Add("Id", node.Id);
            record.Add("Object", node.Object);
            record.Add("Parent", node.Parent ?? "");
            record.Add("Name", node.Name);
            record.Add("Type", node.IsFolder ? 0 : 1);
            record.Add("Shared", node.Shared);
            record.Add("CreationDate", new JsonString(node.Created.ToString("yyyy-MM-dd HH:mm:ss")), "Дата и время");
            record.Add("ModifyDate", new JsonString(node.Modified.ToString("yyyy-MM-dd HH:mm:ss")), "Дата и время");
            record.Add("Size", new FieldInteger(node.Size));
            record.Add("ErrorMsg", "");
            var versions = new RecordSet();
            if (!node.IsFolder)
            {
                var version = new Record();
                version.Add("MD5", node.Md5);
                version.Add("Link", "https://" + Host + "/disk/api/v1/" + node.Id);
                version.Add("Size", new FieldInteger(node.Size));
                versions.AddRecord(version);
            }
            record.Add("Version", versions);
            return record;
        }

        private static string _String(JsonObject args, string name)
        {
            return args != null && args.ContainsKey(name) && args[name] is JsonString ? ((JsonString)args[name]).Value : null;
        }

        private static IEnumerable<string> _Strings(JsonObject args, string name)
        {
            return ((JsonArray)args[name]).Select(id => ((JsonString)id).Value);
        }

        private static Record _NoErrors()
        {
            var record = new Record();
            record.Add("КолСОшибками", 0);
            return record;
        }

        /// <summary>The JSON-RPC methods of the disk (/disk/api/v1/service/, /sbisbuffer/service/…).</summary>
        public IJsonType Answer(string method, JsonObject args, string user)
        {
            lock (_Trees)
            {
                Dictionary<string, Node> tree = _Tree(user);
                Node node;
                switch (method)
                {
                    case "FileSD.ListFiles":
                        var children = new RecordSet();
                        foreach (Node child in tree.Values.Where(n => n.Parent == _String(args, "Id")))
                        {
                            children.AddRecord(_Record(child));
                        }
                        return children.ToJson();

                    case "FileSD.Read":
                    case "FileSD.ObjectOfFile":
                        return _Record(tree[_String(args, "Id")]).ToJson();

                    case "FileSD.ReadFiles":
                        var files = new RecordSet();
                        foreach (string id in _Strings(args, "Ids"))
                        {
                            if (tree.TryGetValue(id, out node))
                            {
                                files.AddRecord(_Record(node));
                            }
                        }
                        return files.ToJson();

                    case "FileSD.GetQuota":
                        var quota = new Record();
                        quota.Add("Used", new FieldInteger(tree.Values.Sum(n => n.Size)));
                        quota.Add("Total", new FieldInteger(10L * 1024 * 1024 * 1024));
                        return quota.ToJson();

                    case "FileSD.AccessRightData":
                        var rights = new RecordSet();
                        foreach (string id in _Strings(args, "FileIds"))
                        {
                            var right = new Record();
                            right.Add("FileId", id);
                            right.Add("attachId", id);
                            right.Add("Rights", 3);
                            right.Add("canEdit", true);
                            rights.AddRecord(right);
                        }
                        return rights.ToJson();

                    case "FileSD.HeadRevision":
                        return JsonNull.Null;

                    case "FileSD.DeleteExt":
                        foreach (string id in _Strings(args, "Ids"))
                        {
                            _Delete(tree, id);
                        }
                        return _NoErrors().ToJson();

                    case "FileSD.MoveExt":
                        foreach (string id in _Strings(args, "Ids"))
                        {
                            tree[id].Parent = _String(args, "Parent");
                            tree[id].Modified = DateTime.Now;
                        }
                        return _NoErrors().ToJson();

                    case "FileSD.Update":
                        Record update = Record.FromJson(args["FileSD"]);
                        node = tree[update.GetString("Id")];
                        node.Name = update.GetString("Name");
                        node.Modified = DateTime.Now;
                        return _Record(node).ToJson();

                    case "FileSD.Copy":
                        var copied = new RecordSet();
                        foreach (string id in _Strings(args, "Id"))
                        {
                            var result = new Record();
                            result.Add("Success", true);
                            result.Add("Id", _Copy(user, tree, tree[id], _String(args, "ParentId")).Id);
                            copied.AddRecord(result);
                        }
                        var copy = new Record();
                        copy.Add("Result", copied);
                        return copy.ToJson();

                    case "FileSD.ResetPublicAccessRight":
                        node = tree[_String(args, "FileId")];
                        node.Shared = ((JsonNumber)args["Rights"]).Value != 0;
                        var link = new Record();
                        link.Add("Link", "https://" + Host + "/shared/disk/" + node.Object);
                        return link.ToJson();

                    case "FileSD.NotifyRecentFileById":
                        var recent = new Record();
                        recent.Add("Id", _String(args, "Id"));
                        return recent.ToJson();

                    case "TORVOVIABuffer.AddObjects":
                        return JsonBoolean.True;
                }
            }
            throw new InvalidOperationException("Метод диска не найден: " + method);
        }

        private void _Delete(Dictionary<string, Node> tree, string id)
        {
            foreach (Node child in tree.Values.Where(n => n.Parent == id).ToList())
            {
                _Delete(tree, child.Id);
            }
            tree.Remove(id);
        }

        private Node _Copy(string user, Dictionary<string, Node> tree, Node source, string parent)
        {
            var copy = new Node
            {
                Id = Guid.NewGuid().ToString(), Object = Guid.NewGuid().ToString(), Parent = parent, Name = source.Name, IsFolder = source.IsFolder,
                Created = DateTime.Now, Modified = DateTime.Now, Md5 = source.Md5, Size = source.Size
            };
            tree[copy.Id] = copy;
            if (source.IsFolder)
            {
                foreach (Node child in tree.Values.Where(n => n.Parent == source.Id).ToList())
                {
                    _Copy(user, tree, child, copy.Id);
                }
            }
            else
            {
                File.Copy(_Content(user, source), _Content(user, copy));
            }
            return copy;
        }

        /// <summary>The file or folder named so in the folder, made if missing; the contents, if given, replace the file's.</summary>
        private Node _Put(string user, Dictionary<string, Node> tree, string parent, string name, bool isFolder, byte[] content)
        {
            Node node = tree.Values.FirstOrDefault(n => n.Parent == parent && n.Name == name);
            if (node == null)
            {
                node = new Node { Id = Guid.NewGuid().ToString(), Object = Guid.NewGuid().ToString(), Parent = parent, Name = name, IsFolder = isFolder, Created = DateTime.Now };
                tree[node.Id] = node;
            }
            node.Modified = DateTime.Now;
            if (!isFolder)
            {
                _Write(user, node, content ?? new byte[0]);
            }
            return node;
        }

        private void _Write(string user, Node node, byte[] content)
        {
            File.WriteAllBytes(_Content(user, node), content);
            node.Size = content.Length;
            node.Md5 = BitConverter.ToString(MD5.Create().ComputeHash(content)).Replace("-", "").ToLowerInvariant();
            node.Modified = DateTime.Now;
        }

        /// <summary>MD5 with the byte range, as the client sends it in If-Match.</summary>
        private static string _RangeMd5(Node node)
        {
            return string.Format("0-{0}_{1}", Math.Max(node.Size - 1, 0), node.Md5);
        }

        private static string _Located(Node node)
        {
            return "{\"relativePath\":\"/disk/api/v1/" + node.Id + "\",\"href\":\"https://" + Host + "/disk/api/v1/" + node.Id + "\"}";
        }

        /// <summary>The file name of Content-Disposition: attachment; filename*=UTF-8''…</summary>
        private static string _FileName(Dictionary<string, string> headers)
        {
            string disposition;
            headers.TryGetValue("Content-Disposition", out disposition);
            return Uri.UnescapeDataString(disposition.Substring(disposition.IndexOf("''") + 2));
        }

        /// <summary>A REST request under /disk/api/v1/ (user: by X-TORVOVIASessionID), or a change by another client under /!disk/ (user: by the sid cookie).</summary>
        public void Serve(Request request, string user)
        {
            string verb = request.Method;
            Dictionary<string, string> headers = request.Headers;
            byte[] body = request.Body;
            int status = 200;
            string answer = "{}";
            var extra = new Dictionary<string, string>();
            byte[] data = null;
            string value;
            string path = request.Path;
            if (user == null)
            {
                status = 401;
            }
            else
            {
                lock (_Trees)
                {
                    Dictionary<string, Node> tree = _Tree(user);
                    string id = path.StartsWith("/disk/api/v1/") ? path.Substring("/disk/api/v1/".Length).TrimEnd('/') : null;
                    Node node;
                    if (path.StartsWith("/!disk/"))
                    {
                        string parent = Root;
                        string[] names = path.Substring("/!disk/".Length).Split('/').Select(Uri.UnescapeDataString).ToArray();
                        for (int i = 0; i < names.Length - 1; i++)
                        {
                            parent = _Put(user, tree, parent, names[i], true, null).Id;
                        }
                        bool added = !tree.Values.Any(n => n.Parent == parent && n.Name == names[names.Length - 1]);
                        node = _Put(user, tree, parent, names[names.Length - 1], false, body);
                        _Publish(user, node, added ? 0 : 2);
                        answer = _Located(node);
                    }
                    else if (id == "upload" && verb == "POST")
                    {
                        string session = Guid.NewGuid().ToString("N");
                        _Uploads[session] = new KeyValuePair<string, MemoryStream>(((JsonString)JsonConvert.Deserialize<JsonObject>(Encoding.UTF8.GetString(body))["href"]).Value, new MemoryStream());
                        answer = "{\"href\":\"https://" + Host + "/disk/api/v1/upload/" + session + "?name=" + Uri.EscapeDataString(_FileName(headers)) + "\"}";
                    }
                    else if (id != null && id.StartsWith("upload/"))
                    {
                        KeyValuePair<string, MemoryStream> upload = _Uploads[id.Substring("upload/".Length)];
                        if (verb == "PUT")
                        {
                            upload.Value.Write(body, 0, body.Length);
                        }
                        else if (verb == "POST")
                        {
                            _Uploads.Remove(id.Substring("upload/".Length));
                            string to = upload.Key.Split('?')[0].TrimEnd('/');
                            to = to.Substring(to.LastIndexOf('/') + 1);
                            string name = request.Query["name"];
                            if (tree.TryGetValue(to, out node) && !node.IsFolder)
                            {
                                _Write(user, node, upload.Value.ToArray());
                            }
                            else
                            {
                                node = _Put(user, tree, to, name, false, upload.Value.ToArray());
                            }
                            answer = _Located(node);
                        }
                        else
                        {
                            extra["Range"] = "0-" + upload.Value.Length;
                        }
                    }
                    else if (id != null && tree.TryGetValue(id, out node))
                    {
                        bool matches = !headers.TryGetValue("If-Match", out value) || value == _RangeMd5(node);
                        if (verb == "POST" && node.IsFolder)
                        {
                            bool isFolder = headers.TryGetValue("X-OBJECT-FOLDER", out value) && value.Equals("true", StringComparison.OrdinalIgnoreCase);
                            answer = _Located(_Put(user, tree, node.Id, _FileName(headers), isFolder, isFolder ? null : body));
                        }
                        else if (!matches)
                        {
                            status = 412;
                        }
                        else if (verb == "PUT" && !node.IsFolder)
                        {
                            _Write(user, node, body);
                            answer = _Located(node);
                        }
                        else if (verb == "GET" && !node.IsFolder)
                        {
                            data = File.ReadAllBytes(_Content(user, node));
                            extra["X-OBJECT-FILENAME"] = node.Name;
                            if (headers.TryGetValue("Range", out value))
                            {
                                string[] range = value.Substring(value.IndexOf('=') + 1).Split('-');
                                long from = long.Parse(range[0]);
                                long to = range[1] == "" ? data.Length - 1 : Math.Min(long.Parse(range[1]), data.Length - 1);
                                extra["Content-Range"] = string.Format("bytes {0}-{1}/{2}", from, to, data.Length);
                                data = data.Skip((int)from).Take((int)(to - from + 1)).ToArray();
                                status = 206;
                            }
                        }
                        else
                        {
                            status = 400;
                        }
                    }
                    else
                    {
                        status = 404;
                    }
                }
            }
            Console.WriteLine("{0} {1} -> {2}", verb, request.Target, status);

            request.Respond(status + (status < 300 ? " OK" : " Error"),
                extra.ContainsKey("X-OBJECT-FILENAME") ? "application/octet-stream" : "application/json; charset=utf-8", data ?? Encoding.UTF8.GetBytes(answer),
                extra.Select(h => h.Key + ": " + (h.Key == "X-OBJECT-FILENAME" ? Uri.EscapeDataString(h.Value) : h.Value)).ToArray());
        }

        /// <summary>sbisdisk.file-event on the user's channel (POST /publish of the STOMP stand-in), as TORVOVIADiskMonitor reads it.</summary>
        private static void _Publish(string user, Node node, int eventType)
        {
            var message = new JsonObject
            {
                { "EventType", eventType.ToString() }, { "FileType", node.IsFolder ? "0" : "1" }, { "ParentId", node.Parent }, { "FileId", node.Id },
                { "FileName", node.Name }, { "MD5", node.Md5 }, { "CreationDate", node.Created.ToString("yyyy-MM-dd HH:mm:ss") },
                { "ModifyDate", node.Modified.ToString("yyyy-MM-dd HH:mm:ss") }, { "RootId", Root }
            };
            try
            {
                using (var client = new WebClient())
                {
                    Console.WriteLine("sbisdisk.file-event -> " + client.UploadString("https://stomp-" + Host + "/publish?channel=" + user + "&event-type=sbisdisk.file-event", JsonConvert.Serialize(message)));
                }
            }
            catch (WebException e)
            {
                Console.Error.WriteLine("AuthServer: publish failed: " + e.Message);
            }
        }
    }
}
