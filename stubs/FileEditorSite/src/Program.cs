// Stand-in for a site whose files FileEditor (021) downloads, written for this project: HTTPS
// (TcpListener + SslStream with out/stubs/server.pfx) on the address that stubs/certs/hosts.txt
// gives fileeditor-site.test, port 443. Every POST is a JSON-RPC call, answered whatever its
// method from the folder given on the command line: params {"Имя": "<file name>"} gives
// {"result": {"Данные": "<the file's bytes in base64>"}}, the form FileDownloader reads; a name
// that is no file of the folder gives a JSON-RPC error.
// Usage: mono out/FileEditorSite.exe <folder>
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Json;

namespace FileEditorSite
{
    internal static class Program
    {
        /// <summary>fileeditor-site.test in stubs/certs/hosts.txt.</summary>
        private static readonly IPAddress Address = IPAddress.Parse("127.0.0.20");
        private const int Port = 443;

        private static X509Certificate2 _Certificate;
        private static string _Folder;

        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("Usage: FileEditorSite.exe <folder>");
                return 2;
            }
            _Folder = Path.GetFullPath(args[0]);
            _Certificate = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stubs", "server.pfx"), "stubs");
            var listener = new TcpListener(Address, Port);
            listener.Start();
            Console.WriteLine("FileEditorSite listening on https://{0}:{1}/ with the files of {2}", Address, Port, _Folder);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => _Serve(client)) { IsBackground = true }.Start();
            }
        }

        /// <summary>One connection: TLS, then requests one after another while the client keeps it alive.</summary>
        private static void _Serve(TcpClient client)
        {
            using (client)
            using (var ssl = new SslStream(client.GetStream()))
            {
                try
                {
                    client.ReceiveTimeout = 60000;
                    ssl.AuthenticateAsServer(_Certificate, false, SslProtocols.Tls12, false);
                    while (_Answer(ssl))
                    {
                    }
                }
                catch (IOException)
                {
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("FileEditorSite: " + e);
                }
            }
        }

        /// <summary>Reads one request and answers it; false when the connection is to be closed.</summary>
        private static bool _Answer(Stream stream)
        {
            string head = _ReadHead(stream);
            if (head == null)
                return false;
            int length = 0;
            bool close = false;
            foreach (string line in head.Split(new[] { "\r\n" }, StringSplitOptions.None))
            {
                int colon = line.IndexOf(':');
                if (colon <= 0)
                    continue;
                string name = line.Substring(0, colon).Trim(), value = line.Substring(colon + 1).Trim();
                if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                    length = int.Parse(value);
                else if (name.Equals("Connection", StringComparison.OrdinalIgnoreCase))
                    close = value.Equals("close", StringComparison.OrdinalIgnoreCase);
                else if (name.Equals("Expect", StringComparison.OrdinalIgnoreCase) && value.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
                    _Write(stream, Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"));
            }
            var body = new byte[length];
            for (int read = 0, n; read < length; read += n)
            {
                if ((n = stream.Read(body, read, length - read)) == 0)
                    return false;
            }

            var response = new JsonObject();
            response.Add("jsonrpc", "2.0");
            string file = null;
            try
            {
                var call = new JsonParser(new StringReader(Encoding.UTF8.GetString(body)), true).ParseObject();
                file = ((JsonObject)call["params"])["Имя"].ToString();
                string path = Path.GetFullPath(Path.Combine(_Folder, file));
                if (Path.GetDirectoryName(path) != _Folder || !File.Exists(path))
                    throw new FileNotFoundException("Нет файла " + file);
                var result = new JsonObject();
                result.Add("Данные", Convert.ToBase64String(File.ReadAllBytes(path)));
                response.Add("result", result);
            }
            catch (Exception e)
            {
                var error = new JsonObject();
                error.Add("code", -32000);
                error.Add("message", e.Message);
                response.Add("error", error);
            }
            response.Add("id", 1);
            Console.WriteLine("{0} -> {1}", file, response.ContainsKey("error") ? "error" : "ok");

            byte[] data = Encoding.UTF8.GetBytes(JsonConvert.Serialize(response));
            _Write(stream, Encoding.ASCII.GetBytes(string.Format(
                "HTTP/1.1 200 OK\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: {0}\r\n\r\n", data.Length)));
            _Write(stream, data);
            stream.Flush();
            return !close;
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
                    return Encoding.UTF8.GetString(head.GetBuffer(), 0, (int)n - 4);
                if (n > 65536)
                    break;
            }
            return null;
        }

        private static void _Write(Stream stream, byte[] data)
        {
            stream.Write(data, 0, data.Length);
        }
    }
}
