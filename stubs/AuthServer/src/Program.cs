// Stand-in for the sites' sign-in service, written for this project: HTTPS (TcpListener + SslStream
// with out/stubs/server.pfx) on the address that stubs/certs/hosts.txt gives torvovia.test, port 443.
// Usage: mono out/AuthServer.exe login:password [login:password ...] [cert:path=login ...] [--disk folder]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace AuthServer
{
    internal static class Program
    {
        /// <summary>torvovia.test in stubs/certs/hosts.txt.</summary>
        private static readonly IPAddress Address = IPAddress.Parse("127.0.0.2");
        private const int Port = 443;
        private const int IdleTimeoutMs = 60000;
        private const int MaxHeadBytes = 65536;

        private static X509Certificate2 _Certificate;
        private static AuthService _Service;
        internal static Disk Disk;

        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Usage: AuthServer.exe login:password [login:password ...] [cert:path=login ...] [--disk folder]");
                return 2;
            }
            int disk = Array.IndexOf(args, "--disk");
            Disk = new Disk(disk >= 0 ? args[disk + 1] : null);
            _Service = new AuthService(Array.FindAll(args, a => disk < 0 || (a != "--disk" && a != args[disk + 1])));
            _Certificate = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stubs", "server.pfx"), "stubs");
            var listener = new TcpListener(Address, Port);
            listener.Start();
            Console.WriteLine("AuthServer listening on https://{0}:{1}/ with {2} user(s)", Address, Port, Array.FindAll(args, a => !a.StartsWith("cert:")).Length);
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
                    client.ReceiveTimeout = IdleTimeoutMs;
                    ssl.AuthenticateAsServer(_Certificate, false, SslProtocols.Tls12, false);
                    while (_ServeRequest(ssl))
                    {
                    }
                }
                catch (IOException)
                {
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("AuthServer: " + e);
                }
            }
        }

        /// <summary>Reads one request and answers it; false when the connection is to be closed.</summary>
        private static bool _ServeRequest(Stream stream)
        {
            string head = _ReadHead(stream);
            if (head == null)
            {
                return false;
            }
            string[] lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None);
            string[] requestLine = lines[0].Split(' ');
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                if (colon > 0)
                {
                    headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
                }
            }

            string value;
            if (headers.TryGetValue("Expect", out value) && value.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
            {
                _Write(stream, "HTTP/1.1 100 Continue\r\n\r\n");
            }
            var body = new byte[headers.TryGetValue("Content-Length", out value) ? int.Parse(value) : 0];
            for (int read = 0, n; read < body.Length; read += n)
            {
                if ((n = stream.Read(body, read, body.Length - read)) == 0)
                {
                    return false;
                }
            }

            string path = requestLine.Length > 1 ? requestLine[1].Split('?')[0] : "";
            int status = 404;
            string answer = "{}";
            if (requestLine[0] == "POST" && (path == "/auth/service/torvovia-rpc-service300.dll" || path == "/service/torvovia-rpc-service300.dll"
                || path == "/disk/api/v1/service/" || path == "/sbisbuffer/service/torvovia-rpc-service300.dll"))
            {
                status = _Service.Call(Encoding.UTF8.GetString(body), _GetSid(headers), out answer);
            }
            else if (path.StartsWith("/disk/api/v1/") || path.StartsWith("/!disk/"))
            {
                Disk.Serve(stream, requestLine[0], requestLine[1], headers, body, _Service.UserHash(headers.TryGetValue("X-TORVOVIASessionID", out value) ? value : _GetSid(headers)));
                return !(headers.TryGetValue("Connection", out value) && value.Equals("close", StringComparison.OrdinalIgnoreCase));
            }
            else if (requestLine[0] == "GET" && path == "/!hash/")
            {
                string hash = _Service.UserHash(_GetSid(headers));
                status = hash == null ? 401 : 200;
                answer = hash == null ? "{}" : "{\"result\":{\"user\":\"" + hash + "\"}}";
            }
            else if (path == "/webrtc/message" || path == "/webrtc/report")
            {
                status = WebRtc.Serve(requestLine[0], path, body, out answer);
            }

            byte[] data = Encoding.UTF8.GetBytes(answer);
            _Write(stream, string.Format("HTTP/1.1 {0} {1}\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: {2}\r\n\r\n",
                status, status == 200 ? "OK" : status == 401 ? "Unauthorized" : "Not Found", data.Length));
            stream.Write(data, 0, data.Length);
            stream.Flush();
            return !(headers.TryGetValue("Connection", out value) && value.Equals("close", StringComparison.OrdinalIgnoreCase));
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

        /// <summary>The "sid" cookie, as NetHelper.CallBLObject sends it.</summary>
        private static string _GetSid(Dictionary<string, string> headers)
        {
            string cookies;
            if (headers.TryGetValue("Cookie", out cookies))
            {
                foreach (string cookie in cookies.Split(';'))
                {
                    string c = cookie.Trim();
                    if (c.StartsWith("sid="))
                    {
                        return c.Substring(4);
                    }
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
