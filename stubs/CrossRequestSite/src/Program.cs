// Stand-in for a site on the whitelist of CrossRequest (012), written for this project: HTTPS
// (TcpListener + SslStream with out/stubs/server.pfx) on the address that stubs/certs/hosts.txt
// gives test-oper-app4, port 443. Every request is answered 200 with the request itself (request
// line, headers, empty line, body) as the body, and its method and body length in the headers
// X-Echo-Method and X-Echo-Length.
// Usage: mono out/CrossRequestSite.exe
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace CrossRequestSite
{
    internal static class Program
    {
        /// <summary>test-oper-app4 in stubs/certs/hosts.txt.</summary>
        private static readonly IPAddress Address = IPAddress.Parse("127.0.0.8");
        private const int Port = 443;

        private static X509Certificate2 _Certificate;

        private static void Main()
        {
            _Certificate = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stubs", "server.pfx"), "stubs");
            var listener = new TcpListener(Address, Port);
            listener.Start();
            Console.WriteLine("CrossRequestSite listening on https://{0}:{1}/", Address, Port);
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
                    while (_Echo(ssl))
                    {
                    }
                }
                catch (IOException)
                {
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("CrossRequestSite: " + e);
                }
            }
        }

        /// <summary>Reads one request and echoes it; false when the connection is to be closed.</summary>
        private static bool _Echo(Stream stream)
        {
            string head = _ReadHead(stream);
            if (head == null)
                return false;
            string method = head.Substring(0, head.IndexOf(' '));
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

            var echo = new MemoryStream();
            _Write(echo, Encoding.UTF8.GetBytes(head + "\r\n\r\n"));
            _Write(echo, body);
            _Write(stream, Encoding.ASCII.GetBytes(string.Format(
                "HTTP/1.1 200 OK\r\nContent-Type: text/plain; charset=utf-8\r\nX-Echo-Method: {0}\r\nX-Echo-Length: {1}\r\nContent-Length: {2}\r\n\r\n",
                method, length, echo.Length)));
            _Write(stream, echo.ToArray());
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
