// Stand-in for a 1C:Enterprise 8.3 web server publishing an infobase to its web client, written for
// this project: plain HTTP on port 80 of the address that stubs/certs/hosts.txt gives web1c.test.
// Any path is an infobase: <base>/ is the start page (lang "ru", sysver 8.3.6.2100),
// <base>/scripts/*.js the client scripts with the basic type ids, <base>/ru/e1cib/<command> the
// commands (Infobase.cs). Errors are non-200 answers {"exception":{"descr","inner":{"descr"}}}.
// Every request line is printed on stdout.
// Usage: mono out/Web1CServer.exe LOGIN:PASSWORD ...
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Web1CServer
{
    internal static class Program
    {
        /// <summary>web1c.test in stubs/certs/hosts.txt.</summary>
        private static readonly IPAddress Address = IPAddress.Parse("127.0.0.19");
        private const int Port = 80;
        private const int MaxHeadBytes = 65536;

        private static Infobase _Infobase;

        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Usage: Web1CServer.exe LOGIN:PASSWORD ...");
                return 2;
            }
            _Infobase = new Infobase(args);
            var listener = new TcpListener(Address, Port);
            listener.Start();
            Console.WriteLine("Web1CServer listening on http://{0}:{1}/", Address, Port);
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
                    var request = _Read(stream);
                    if (request == null)
                    {
                        return;
                    }
                    Console.WriteLine("{0} {1}", request.Method, request.Target);
                    Answer answer;
                    try
                    {
                        answer = _Infobase.Handle(request);
                    }
                    catch (Exception e)
                    {
                        answer = Answer.Error(500, e.Message, e.InnerException == null ? null : e.InnerException.Message);
                    }
                    byte[] body = Encoding.UTF8.GetBytes(answer.Body);
                    var head = new StringBuilder();
                    head.AppendFormat("HTTP/1.1 {0} {1}\r\n", answer.Status, answer.Status == 200 ? "OK" : "Error");
                    head.AppendFormat("Content-Type: {0}; charset=utf-8\r\n", answer.ContentType);
                    if (answer.Cookie != null)
                    {
                        head.AppendFormat("Set-Cookie: {0}; Path=/\r\n", answer.Cookie);
                    }
                    head.AppendFormat("Content-Length: {0}\r\nConnection: close\r\n\r\n", body.Length);
                    byte[] headBytes = Encoding.ASCII.GetBytes(head.ToString());
                    stream.Write(headBytes, 0, headBytes.Length);
                    stream.Write(body, 0, body.Length);
                    stream.Flush();
                }
                catch (IOException)
                {
                }
            }
        }

        private static Request _Read(NetworkStream stream)
        {
            var head = new MemoryStream();
            int b;
            while (!_EndsWithBlankLine(head) && head.Length < MaxHeadBytes && (b = stream.ReadByte()) >= 0)
            {
                head.WriteByte((byte)b);
            }
            if (!_EndsWithBlankLine(head))
            {
                return null;
            }
            string[] lines = Encoding.UTF8.GetString(head.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            string[] requestLine = lines[0].Split(' ');
            var request = new Request { Method = requestLine[0], Target = requestLine[1] };
            int length = 0;
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                if (colon < 0)
                {
                    continue;
                }
                string name = lines[i].Substring(0, colon).Trim().ToLowerInvariant();
                string value = lines[i].Substring(colon + 1).Trim();
                if (name == "content-length")
                {
                    length = int.Parse(value);
                }
                else if (name == "cookie")
                {
                    foreach (string pair in value.Split(';'))
                    {
                        int eq = pair.IndexOf('=');
                        if (eq > 0)
                        {
                            request.Cookies[pair.Substring(0, eq).Trim()] = pair.Substring(eq + 1).Trim();
                        }
                    }
                }
            }
            var body = new byte[length];
            for (int read = 0, n; read < length && (n = stream.Read(body, read, length - read)) > 0; read += n)
            {
            }
            request.Body = Encoding.UTF8.GetString(body);
            int question = request.Target.IndexOf('?');
            request.Path = Uri.UnescapeDataString(question < 0 ? request.Target : request.Target.Substring(0, question));
            if (question >= 0)
            {
                // The client puts the values in unencoded (base64 credentials keep their '+').
                foreach (string pair in request.Target.Substring(question + 1).Split('&'))
                {
                    int eq = pair.IndexOf('=');
                    if (eq > 0)
                    {
                        request.Query[pair.Substring(0, eq)] = Uri.UnescapeDataString(pair.Substring(eq + 1));
                    }
                }
            }
            return request;
        }

        private static bool _EndsWithBlankLine(MemoryStream head)
        {
            byte[] buffer = head.GetBuffer();
            long n = head.Length;
            return n >= 4 && buffer[n - 4] == '\r' && buffer[n - 3] == '\n' && buffer[n - 2] == '\r' && buffer[n - 1] == '\n';
        }
    }

    internal class Request
    {
        public string Method;
        public string Target;
        public string Path;
        public string Body;
        public readonly Dictionary<string, string> Query = new Dictionary<string, string>();
        public readonly Dictionary<string, string> Cookies = new Dictionary<string, string>();
    }

    internal class Answer
    {
        public int Status = 200;
        public string ContentType = "application/json";
        public string Body = "";
        public string Cookie;

        public static Answer Error(int status, string descr, string inner)
        {
            var exception = new Json.JsonObject { { "descr", descr } };
            if (inner != null)
            {
                exception.Add("inner", new Json.JsonObject { { "descr", inner } });
            }
            return new Answer { Status = status, Body = Json.JsonConvert.Serialize(new Json.JsonObject { { "exception", exception } }, false) };
        }
    }
}
