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
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Json;

namespace UpdateServer
{
    internal static class Program
    {
        /// <summary>update.example in stubs/certs/hosts.txt.</summary>
        private static readonly IPAddress Address = IPAddress.Parse("127.0.0.24");
        private const int Port = 80;
        private const int MaxHeadBytes = 65536;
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
            var listener = new TcpListener(Address, Port);
            listener.Start();
            Console.WriteLine("UpdateServer listening on http://{0}:{1}/ over {2}", Address, Port, _Folder);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => _Serve(client)) { IsBackground = true }.Start();
            }
        }

        /// <summary>One request per connection.</summary>
        private static void _Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    string head = _ReadHead(stream);
                    if (head == null)
                    {
                        return;
                    }
                    string[] requestLine = head.Split(new[] { "\r\n" }, StringSplitOptions.None)[0].Split(' ');
                    Console.WriteLine(string.Join(" ", requestLine));
                    string path = requestLine.Length > 1 ? Uri.UnescapeDataString(requestLine[1].Split('?')[0]) : "";
                    byte[] data = requestLine[0] == "GET" ? _Answer(path.Substring(path.LastIndexOf('/') + 1)) : null;
                    _Write(stream, data == null
                        ? "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"
                        : string.Format("HTTP/1.1 200 OK\r\nContent-Type: application/octet-stream\r\nContent-Length: {0}\r\nConnection: close\r\n\r\n", data.Length));
                    if (data != null)
                    {
                        stream.Write(data, 0, data.Length);
                    }
                    stream.Flush();
                }
                catch (IOException)
                {
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("UpdateServer: " + e);
                }
            }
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

        /// <summary>The request line and headers up to the empty line; null if the client closed first.</summary>
        private static string _ReadHead(Stream stream)
        {
            var head = new MemoryStream();
            int b;
            while ((b = stream.ReadByte()) >= 0)
            {
                head.WriteByte((byte)b);
                long n = head.Length;
                if (n >= 4 && head.GetBuffer()[n - 4] == '\r' && head.GetBuffer()[n - 3] == '\n' && head.GetBuffer()[n - 2] == '\r' && b == '\n')
                {
                    return Encoding.ASCII.GetString(head.GetBuffer(), 0, (int)n - 4);
                }
                if (n > MaxHeadBytes)
                {
                    break;
                }
            }
            return null;
        }

        private static void _Write(Stream stream, string text)
        {
            byte[] data = Encoding.ASCII.GetBytes(text);
            stream.Write(data, 0, data.Length);
        }
    }
}
