// Stand-in for the sites' file services that FileLoader (022) talks to, written for this project:
// HTTPS (TcpListener + SslStream with out/stubs/server.pfx) on the address that stubs/certs/hosts.txt
// gives files.example, port 443; the requests go to Files (Files.cs), which keeps what it receives
// in memory. Bodies may come with Content-Length or chunked, and gzip-encoded.
// Usage: mono out/FileServer.exe
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace FileServer
{
    /// <summary>One request as Files sees it: the path without the query, the query's fields, the headers and the decoded body.</summary>
    internal class Request
    {
        public string Method;
        public string Path;
        public Dictionary<string, string> Query = new Dictionary<string, string>();
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public byte[] Body;

        public string Header(string name)
        {
            string value;
            return Headers.TryGetValue(name, out value) ? value : null;
        }
    }

    /// <summary>An answer: status, extra headers and body.</summary>
    internal class Response
    {
        public int Status = 200;
        public Dictionary<string, string> Headers = new Dictionary<string, string>();
        public string ContentType = "application/json; charset=utf-8";
        public byte[] Body = new byte[0];

        public Response(int status, string json = null)
        {
            Status = status;
            if (json != null)
                Body = Encoding.UTF8.GetBytes(json);
        }
    }

    internal static class Program
    {
        /// <summary>files.example in stubs/certs/hosts.txt.</summary>
        private static readonly IPAddress Address = IPAddress.Parse("127.0.0.11");
        private const int Port = 443;

        private static X509Certificate2 _Certificate;
        private static readonly Files _Files = new Files();

        private static void Main()
        {
            _Certificate = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stubs", "server.pfx"), "stubs");
            var listener = new TcpListener(Address, Port);
            listener.Start();
            Console.WriteLine("FileServer listening on https://{0}:{1}/", Address, Port);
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
                    while (_ServeRequest(ssl))
                    {
                    }
                }
                catch (IOException)
                {
                }
                catch (AggregateException e) when (e.InnerException is IOException)
                {
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("FileServer: " + e);
                }
            }
        }

        /// <summary>Reads one request and answers it; false when the connection is to be closed.</summary>
        private static bool _ServeRequest(Stream stream)
        {
            string head = _ReadLine(stream, true);
            if (head == null)
                return false;
            string[] lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None);
            string[] requestLine = lines[0].Split(' ');
            var request = new Request { Method = requestLine[0] };
            string target = requestLine[1];
            int q = target.IndexOf('?');
            request.Path = q < 0 ? target : target.Substring(0, q);
            if (q >= 0)
            {
                foreach (string pair in target.Substring(q + 1).Split('&'))
                {
                    int eq = pair.IndexOf('=');
                    request.Query[Uri.UnescapeDataString(eq < 0 ? pair : pair.Substring(0, eq))] = eq < 0 ? "" : Uri.UnescapeDataString(pair.Substring(eq + 1));
                }
            }
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                if (colon > 0)
                    request.Headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
            }

            if ("100-continue".Equals(request.Header("Expect"), StringComparison.OrdinalIgnoreCase))
                _Write(stream, Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"));
            var body = new MemoryStream();
            if ("chunked".Equals(request.Header("Transfer-Encoding"), StringComparison.OrdinalIgnoreCase))
            {
                int size;
                while ((size = Convert.ToInt32(_ReadLine(stream, false).Split(';')[0].Trim(), 16)) > 0)
                {
                    if (!_Copy(stream, body, size))
                        return false;
                    _ReadLine(stream, false);
                }
                while (_ReadLine(stream, false).Length > 0)
                {
                }
            }
            else if (request.Header("Content-Length") != null && !_Copy(stream, body, int.Parse(request.Header("Content-Length"))))
                return false;
            request.Body = body.ToArray();
            if ("gzip".Equals(request.Header("Content-Encoding"), StringComparison.OrdinalIgnoreCase))
            {
                var plain = new MemoryStream();
                using (var gzip = new GZipStream(new MemoryStream(request.Body), CompressionMode.Decompress))
                    gzip.CopyTo(plain);
                request.Body = plain.ToArray();
            }

            Response response;
            try
            {
                response = _Files.Answer(request);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("FileServer: " + e);
                response = Files.Error(500, e.Message);
            }
            Console.WriteLine("{0} {1} -> {2}", request.Method, target, response.Status);

            var answer = new StringBuilder();
            answer.AppendFormat("HTTP/1.1 {0} {1}\r\nContent-Type: {2}\r\nContent-Length: {3}\r\n", response.Status, _Reason(response.Status), response.ContentType, response.Body.Length);
            foreach (var header in response.Headers)
                answer.AppendFormat("{0}: {1}\r\n", header.Key, header.Value);
            answer.Append("\r\n");
            _Write(stream, Encoding.UTF8.GetBytes(answer.ToString()));
            _Write(stream, response.Body);
            stream.Flush();
            return !"close".Equals(request.Header("Connection"), StringComparison.OrdinalIgnoreCase);
        }

        private static string _Reason(int status)
        {
            switch (status)
            {
                case 200: return "OK";
                case 201: return "Created";
                case 308: return "Resume Incomplete";
                case 400: return "Bad Request";
                case 401: return "Unauthorized";
                case 404: return "Not Found";
                default: return "Error";
            }
        }

        /// <summary>A line up to CRLF, or (head) the request line and headers up to the empty line; null if the client closed first.</summary>
        private static string _ReadLine(Stream stream, bool head)
        {
            var line = new MemoryStream();
            int b;
            while ((b = stream.ReadByte()) >= 0)
            {
                line.WriteByte((byte)b);
                long n = line.Length;
                byte[] buffer = line.GetBuffer();
                if (head && n >= 4 && buffer[n - 4] == '\r' && buffer[n - 3] == '\n' && buffer[n - 2] == '\r' && b == '\n')
                    return Encoding.UTF8.GetString(buffer, 0, (int)n - 4);
                if (!head && n >= 2 && buffer[n - 2] == '\r' && b == '\n')
                    return Encoding.ASCII.GetString(buffer, 0, (int)n - 2);
                if (head && n > 65536)
                    break;
            }
            return null;
        }

        private static bool _Copy(Stream from, Stream to, int count)
        {
            var buffer = new byte[65536];
            for (int n; count > 0; count -= n)
            {
                if ((n = from.Read(buffer, 0, Math.Min(count, buffer.Length))) == 0)
                    return false;
                to.Write(buffer, 0, n);
            }
            return true;
        }

        private static void _Write(Stream stream, byte[] data)
        {
            stream.Write(data, 0, data.Length);
        }
    }
}
