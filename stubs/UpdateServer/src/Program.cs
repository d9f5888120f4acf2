// Stand-in for the launcher's update server (UPDATE_URL update.example/versions/3.0/online/),
// written for this project: plain HTTP on port 80 of the address that stubs/certs/hosts.txt gives
// update.example, answering from one folder whatever path the request names:
//   TorvoviaPlugin_version.txt  the FileVersion of TorvoviaPluginUpdate.exe in the folder (0.0.0.0 without one);
//   PluginsAll_version.json     the list of the folder's "<Name>-a.b.c.d.zip" files (name, type, mtime,
//                               size) with the Mode, ThreadingMode and MandatoryType of each zip's info.json;
//   any other name              that file of the folder, or 404.
// Every request line is printed on stdout.
// Usage: mono out/UpdateServer.exe FOLDER
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using HttpStandIn;
using Json;

namespace UpdateServer
{
    internal static class Program
    {
        /// <summary>update.example in stubs/certs/hosts.txt.</summary>
        private static readonly IPAddress Address = IPAddress.Parse("127.0.0.24");
        private const int Port = 80;
        private const string VersionName = "TorvoviaPlugin_version.txt";
        private const string ProgramName = "TorvoviaPluginUpdate.exe";
        private const string PluginsListName = "PluginsAll_version.json";

        private static string _Folder;

        private static int Main(string[] args)
        {
            if (args.Length != 1 || !Directory.Exists(args[0]))
            {
                Console.Error.WriteLine("Usage: UpdateServer.exe FOLDER");
                return 2;
            }
            _Folder = Path.GetFullPath(args[0]);
            Server.Serve("UpdateServer", Address, Port, false, false, string.Format("UpdateServer listening on http://{0}:{1}/ over {2}", Address, Port, _Folder), _Serve);
            return 0;
        }

        /// <summary>One request per connection.</summary>
        private static void _Serve(Request request)
        {
            Console.WriteLine(request.RequestLine);
            string path = Uri.UnescapeDataString(request.Path);
            byte[] data = request.Method == "GET" ? _Answer(path.Substring(path.LastIndexOf('/') + 1)) : null;
            request.Respond(data == null ? 404 : 200, data == null ? null : "application/octet-stream", data ?? new byte[0]);
        }

        /// <summary>The content for the file name the request ends with; null when there is none.</summary>
        private static byte[] _Answer(string name)
        {
            string file = Path.Combine(_Folder, name);
            if (name == VersionName)
            {
                string program = Path.Combine(_Folder, ProgramName);
                return Encoding.ASCII.GetBytes(File.Exists(program) ? FileVersionInfo.GetVersionInfo(program).FileVersion : "0.0.0.0");
            }
            if (name == PluginsListName)
            {
                return Encoding.UTF8.GetBytes(JsonConvert.Serialize(_PluginsList(), false));
            }
            if (name.Length == 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || !File.Exists(file))
            {
                return null;
            }
            return File.ReadAllBytes(file);
        }

        private static JsonArray _PluginsList()
        {
            var list = new JsonArray();
            foreach (string zip in Directory.GetFiles(_Folder, "*.zip"))
            {
                var item = new JsonObject();
                using (ZipArchive archive = ZipFile.OpenRead(zip))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        if (entry.FullName.Replace('\\', '/').EndsWith("/info.json", StringComparison.OrdinalIgnoreCase))
                        {
                            using (var reader = new StreamReader(entry.Open(), Encoding.UTF8))
                                item = JsonConvert.Deserialize<JsonObject>(reader.ReadToEnd());
                        }
                    }
                }
                var info = new FileInfo(zip);
                item["name"] = new JsonString(info.Name);
                item["type"] = new JsonString("file");
                item["mtime"] = new JsonString(info.LastWriteTimeUtc.ToString("R"));
                item["size"] = new JsonNumber(info.Length);
                list.Add(item);
            }
            return list;
        }
    }
}
