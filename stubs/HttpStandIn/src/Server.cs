// A stand-in helper written for this project: the plumbing that the server stand-ins in stubs/
// share. A TcpListener accepts connections, each on a thread of its own; HTTP stand-ins get TLS
// (SslStream with out/stubs/server.pfx, password "stubs") or plain HTTP, then one request after
// another while the connection is kept alive, each read up to its body and passed to the
// stand-in's handler, which answers on the request's stream.
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace HttpStandIn
{
    /// <summary>The accept loop and the HTTP connection loop of the stand-ins.</summary>
    public static class Server
    {
        private const int IdleTimeoutMs = 60000;
        private const int MaxHeadBytes = 65536;

        /// <summary>
        /// Listens on the address and port, writes the line <paramref name="listening"/> on the console,
        /// then serves each connection on a thread of its own; never returns.
        /// </summary>
        public static void Listen(IPAddress address, int port, string listening, Action<TcpClient> serve)
        {
            var listener = new TcpListener(address, port);
            listener.Start();
            Console.WriteLine(listening);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => serve(client)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Serves HTTP (HTTPS when <paramref name="tls"/>) on the address and port: the handler answers each
        /// request. With <paramref name="keepAlive"/> a connection carries requests until the client asks to
        /// close it or the handler clears <see cref="Request.KeepAlive"/>; without, one request, answered with
        /// "Connection: close". Errors other than the connection's end are written as "name: error".
        /// </summary>
        public static void Serve(string name, IPAddress address, int port, bool tls, bool keepAlive, string listening, Action<Request> handler,
            SslProtocols protocols = SslProtocols.Tls12)
        {
            X509Certificate2 certificate = tls ? new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stubs", "server.pfx"), "stubs") : null;
            Listen(address, port, listening, client =>
            {
                using (client)
                using (Stream stream = tls ? new SslStream(client.GetStream()) : (Stream)client.GetStream())
                {
                    try
                    {
                        client.ReceiveTimeout = IdleTimeoutMs;
                        if (tls)
                        {
                            ((SslStream)stream).AuthenticateAsServer(certificate, false, protocols, false);
                        }
                        Request request;
                        while ((request = _Read(client, stream, keepAlive)) != null)
                        {
                            handler(request);
                            if (!request.KeepAlive || request.Close)
                            {
                                break;
                            }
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
                        Console.Error.WriteLine(name + ": " + e);
                    }
                }
            });
        }

        /// <summary>
        /// One request: the head up to the empty line, "100 Continue" when it is expected, then the body
        /// (Content-Length, or chunked), unzipped when it came gzip-encoded; null if the client closed first.
        /// </summary>
        private static Request _Read(TcpClient client, Stream stream, bool keepAlive)
        {
            string head = _ReadLine(stream, true);
            if (head == null)
            {
                return null;
            }
            string[] lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None);
            string[] requestLine = lines[0].Split(' ');
            var request = new Request
            {
                Head = head,
                RequestLine = lines[0],
                Method = requestLine[0],
                Target = requestLine.Length > 1 ? requestLine[1] : "",
                Stream = stream,
                Client = client,
                KeepAlive = keepAlive
            };
            request.Path = request.Target.Split('?')[0];
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                if (colon > 0)
                {
                    request.Headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
                }
            }

            if ("100-continue".Equals(request.Header("Expect"), StringComparison.OrdinalIgnoreCase))
            {
                Write(stream, "HTTP/1.1 100 Continue\r\n\r\n");
            }
            var body = new MemoryStream();
            if ("chunked".Equals(request.Header("Transfer-Encoding"), StringComparison.OrdinalIgnoreCase))
            {
                int size;
                while ((size = Convert.ToInt32(_ReadLine(stream, false).Split(';')[0].Trim(), 16)) > 0)
                {
                    if (!_Copy(stream, body, size))
                    {
                        return null;
                    }
                    _ReadLine(stream, false);
                }
                while (_ReadLine(stream, false).Length > 0)
                {
                }
            }
            else if (request.Header("Content-Length") != null && !_Copy(stream, body, int.Parse(request.Header("Content-Length"))))
            {
                return null;
            }
            if ("gzip".Equals(request.Header("Content-Encoding"), StringComparison.OrdinalIgnoreCase))
            {
                var plain = new MemoryStream();
                body.Position = 0;
                using (var gzip = new GZipStream(body, CompressionMode.Decompress))
                    gzip.CopyTo(plain);
                body = plain;
            }
            request.Body = body.ToArray();
            return request;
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
                {
                    return Encoding.UTF8.GetString(buffer, 0, (int)n - 4);
                }
                if (!head && n >= 2 && buffer[n - 2] == '\r' && b == '\n')
                {
                    return Encoding.ASCII.GetString(buffer, 0, (int)n - 2);
                }
                if (head && n > MaxHeadBytes)
                {
                    break;
                }
            }
            return null;
        }

        private static bool _Copy(Stream from, Stream to, int count)
        {
            var buffer = new byte[65536];
            for (int n; count > 0; count -= n)
            {
                if ((n = from.Read(buffer, 0, Math.Min(count, buffer.Length))) == 0)
                {
                    return false;
                }
                to.Write(buffer, 0, n);
            }
            return true;
        }

        /// <summary>The reason phrase that the stand-ins give with a status.</summary>
        public static string Reason(int status)
        {
            switch (status)
            {
                case 200: return "OK";
                case 201: return "Created";
                case 204: return "No Content";
                case 308: return "Resume Incomplete";
                case 400: return "Bad Request";
                case 401: return "Unauthorized";
                case 404: return "Not Found";
                default: return "Error";
            }
        }

        /// <summary>Writes the text (a status line and headers) in ASCII.</summary>
        public static void Write(Stream stream, string text)
        {
            byte[] data = Encoding.ASCII.GetBytes(text);
            stream.Write(data, 0, data.Length);
        }
    }
}
