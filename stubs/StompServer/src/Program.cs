// Stand-in for the sites' STOMP endpoint over SockJS, written for this project: HTTPS and WSS
// (TcpListener + SslStream with out/stubs/server.pfx) on the address that stubs/certs/hosts.txt gives
// stomp-torvovia.test, port 443.
// Usage: mono out/StompServer.exe [--no-websocket] [--refuse SID ...]
//   --no-websocket  /stomp/info answers "websocket":false, so the client takes xhr_streaming
//   --refuse SID    requests with this sid (cookie, or the "sid" header of the WebSocket) get 401
// A run pushes a message with POST /publish?channel=<user hash or destination>&event-type=<type>,
// the message being the request body; the answer {"delivered":n} counts the subscriptions that got it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace StompServer
{
    internal static class Program
    {
        /// <summary>stomp-torvovia.test in stubs/certs/hosts.txt.</summary>
        private static readonly IPAddress Address = IPAddress.Parse("127.0.0.3");
        private const int Port = 443;
        private const int IdleTimeoutMs = 60000;
        /// <summary>SockJS sends a heartbeat frame after this long without another frame.</summary>
        private const int HeartbeatMs = 25000;
        /// <summary>
        /// The heartbeat of the WebSocket transport. Mono 6.8's SslStream runs one of BeginRead and
        /// BeginWrite at a time, so what WebSocket4Net sends outside its receive callback (StompClient's
        /// SUBSCRIBE) waits for the next frame from the server: a frame every second keeps that short.
        /// </summary>
        private const int WebSocketHeartbeatMs = 1000;

        private static X509Certificate2 _Certificate;
        private static bool _WebSocket = true;
        private static readonly HashSet<string> _Refused = new HashSet<string>();

        private static int Main(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--no-websocket")
                {
                    _WebSocket = false;
                }
                else if (args[i] == "--refuse" && i + 1 < args.Length)
                {
                    _Refused.Add(args[++i]);
                }
                else
                {
                    Console.Error.WriteLine("Usage: StompServer.exe [--no-websocket] [--refuse SID ...]");
                    return 2;
                }
            }
            _Certificate = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stubs", "server.pfx"), "stubs");
            var listener = new TcpListener(Address, Port);
            listener.Start();
            Console.WriteLine("StompServer listening on https://{0}:{1}/", Address, Port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => _Serve(client)) { IsBackground = true }.Start();
            }
        }

        /// <summary>One connection: TLS, then requests one after another until one takes the connection over.</summary>
        private static void _Serve(TcpClient client)
        {
            using (client)
            using (var ssl = new SslStream(client.GetStream()))
            {
                try
                {
                    client.ReceiveTimeout = IdleTimeoutMs;
                    // WebSocket4Net 0.15.1 offers TLS 1.0 only (SockJSSocket leaves its security options as they are).
                    ssl.AuthenticateAsServer(_Certificate, false, SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12, false);
                    while (_ServeRequest(client, ssl))
                    {
                    }
                }
                catch (IOException)
                {
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("StompServer: " + e);
                }
            }
        }

        /// <summary>Reads one request and answers it; false when the connection is to be closed.</summary>
        private static bool _ServeRequest(TcpClient client, Stream stream)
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

            string target = requestLine.Length > 1 ? requestLine[1] : "";
            string path = target.Split('?')[0];
            Dictionary<string, string> query = _Query(target);
            string[] parts = path.Trim('/').Split('/');
            string sid = _GetSid(headers);
            bool refused = sid != null && _Refused.Contains(sid);

            if (path == "/stomp/info")
            {
                return refused ? _Answer(stream, 401, "")
                    : _Answer(stream, 200, "{\"websocket\":" + (_WebSocket ? "true" : "false") + ",\"cookie_needed\":false,\"origins\":[\"*:*\"],\"entropy\":" + new Random().Next() + "}");
            }
            if (path == "/publish" && requestLine[0] == "POST" && query.ContainsKey("channel") && query.ContainsKey("event-type"))
            {
                int delivered = Session.Publish(query["channel"], query["event-type"], Encoding.UTF8.GetString(body));
                return _Answer(stream, 200, "{\"delivered\":" + delivered + "}");
            }
            // /stomp/<server>/<session>/<transport>
            if (parts.Length != 4 || parts[0] != "stomp")
            {
                return _Answer(stream, 404, "");
            }
            if (refused)
            {
                return _Answer(stream, 401, "");
            }
            switch (parts[3])
            {
                case "websocket":
                    if (!_WebSocket || !headers.ContainsKey("Sec-WebSocket-Key"))
                    {
                        return _Answer(stream, 404, "");
                    }
                    client.ReceiveTimeout = 0;
                    _WebSocketSession(stream, headers["Sec-WebSocket-Key"], parts[2]);
                    return false;
                case "xhr_streaming":
                    _Write(stream, "HTTP/1.1 200 OK\r\nContent-Type: application/javascript; charset=UTF-8\r\nTransfer-Encoding: chunked\r\n\r\n");
                    Session streaming = Session.Open(parts[2]);
                    try
                    {
                        while (true)
                        {
                            byte[] chunk = Encoding.UTF8.GetBytes(streaming.Take(HeartbeatMs) + "\n");
                            _Write(stream, chunk.Length.ToString("x") + "\r\n");
                            stream.Write(chunk, 0, chunk.Length);
                            _Write(stream, "\r\n");
                            stream.Flush();
                        }
                    }
                    finally
                    {
                        streaming.Close();
                    }
                case "xhr":
                    return _Answer(stream, 200, Session.Open(parts[2]).Take(HeartbeatMs) + "\n");
                case "xhr_send":
                    Session session = Session.Find(parts[2]);
                    if (session == null)
                    {
                        return _Answer(stream, 404, "");
                    }
                    session.Receive(Encoding.UTF8.GetString(body));
                    return _Answer(stream, 204, null);
            }
            return _Answer(stream, 404, "");
        }

        /// <summary>
        /// The WebSocket transport (RFC 6455): each SockJS frame is one text message; the client's
        /// messages go to the session, whose frames and heartbeats are written back until either
        /// side closes.
        /// </summary>
        private static void _WebSocketSession(Stream stream, string key, string id)
        {
            string accept = Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            _Write(stream, "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
            Session session = Session.Open(id);
            var reader = new Thread(() =>
            {
                try
                {
                    string message;
                    while ((message = _ReadMessage(stream)) != null)
                    {
                        session.Receive(message);
                    }
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("StompServer: " + e.Message);
                }
                session.Close();
            }) { IsBackground = true };
            reader.Start();
            try
            {
                while (!session.Closed)
                {
                    string frame = session.Take(WebSocketHeartbeatMs);
                    lock (stream)
                    {
                        _WriteFrame(stream, 0x1, Encoding.UTF8.GetBytes(frame));
                    }
                }
                lock (stream)
                {
                    _WriteFrame(stream, 0x8, new byte[0]);
                }
            }
            finally
            {
                session.Close();
            }
        }

        /// <summary>The next text message from the client, or null when it closes.</summary>
        private static string _ReadMessage(Stream stream)
        {
            var message = new MemoryStream();
            while (true)
            {
                int b0 = stream.ReadByte(), b1 = stream.ReadByte();
                if (b0 < 0 || b1 < 0)
                {
                    return null;
                }
                long length = b1 & 0x7F;
                if (length >= 126)
                {
                    byte[] extended = _ReadBytes(stream, length == 126 ? 2 : 8);
                    length = 0;
                    foreach (byte b in extended)
                    {
                        length = (length << 8) | b;
                    }
                }
                byte[] mask = (b1 & 0x80) != 0 ? _ReadBytes(stream, 4) : null;
                byte[] payload = _ReadBytes(stream, (int)length);
                for (int i = 0; mask != null && i < payload.Length; i++)
                {
                    payload[i] ^= mask[i % 4];
                }
                switch (b0 & 0x0F)
                {
                    case 0x8:
                        return null;
                    case 0x9:
                        lock (stream)
                        {
                            _WriteFrame(stream, 0xA, payload);
                        }
                        continue;
                    case 0xA:
                        continue;
                }
                message.Write(payload, 0, payload.Length);
                if ((b0 & 0x80) != 0)
                {
                    return Encoding.UTF8.GetString(message.ToArray());
                }
            }
        }

        private static byte[] _ReadBytes(Stream stream, int count)
        {
            var data = new byte[count];
            for (int read = 0, n; read < count; read += n)
            {
                if ((n = stream.Read(data, read, count - read)) == 0)
                {
                    throw new EndOfStreamException();
                }
            }
            return data;
        }

        /// <summary>One unmasked frame with FIN set, as a server sends it.</summary>
        private static void _WriteFrame(Stream stream, int opcode, byte[] payload)
        {
            var frame = new MemoryStream();
            frame.WriteByte((byte)(0x80 | opcode));
            if (payload.Length < 126)
            {
                frame.WriteByte((byte)payload.Length);
            }
            else if (payload.Length <= 0xFFFF)
            {
                frame.WriteByte(126);
                frame.WriteByte((byte)(payload.Length >> 8));
                frame.WriteByte((byte)payload.Length);
            }
            else
            {
                frame.WriteByte(127);
                for (int shift = 56; shift >= 0; shift -= 8)
                {
                    frame.WriteByte((byte)((long)payload.Length >> shift));
                }
            }
            frame.Write(payload, 0, payload.Length);
            stream.Write(frame.ToArray(), 0, (int)frame.Length);
            stream.Flush();
        }

        /// <summary>A complete answer; null body means none at all (204).</summary>
        private static bool _Answer(Stream stream, int status, string body)
        {
            byte[] data = Encoding.UTF8.GetBytes(body ?? "");
            string reason = status == 200 ? "OK" : status == 204 ? "No Content" : status == 401 ? "Unauthorized" : "Not Found";
            _Write(stream, string.Format("HTTP/1.1 {0} {1}\r\n{2}\r\n", status, reason,
                body == null ? "" : "Content-Type: application/json; charset=UTF-8\r\nContent-Length: " + data.Length + "\r\n"));
            stream.Write(data, 0, data.Length);
            stream.Flush();
            return true;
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
            }
            return null;
        }

        private static Dictionary<string, string> _Query(string target)
        {
            var query = new Dictionary<string, string>();
            int mark = target.IndexOf('?');
            if (mark >= 0)
            {
                foreach (string pair in target.Substring(mark + 1).Split('&'))
                {
                    int eq = pair.IndexOf('=');
                    if (eq > 0)
                    {
                        query[Uri.UnescapeDataString(pair.Substring(0, eq))] = Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
                    }
                }
            }
            return query;
        }

        /// <summary>The "sid" cookie (HTTP transports, /stomp/info) or the "sid" header (WebSocket).</summary>
        private static string _GetSid(Dictionary<string, string> headers)
        {
            string value;
            if (headers.TryGetValue("Cookie", out value))
            {
                foreach (string cookie in value.Split(';'))
                {
                    string c = cookie.Trim();
                    if (c.StartsWith("sid="))
                    {
                        return c.Substring(4);
                    }
                }
            }
            return headers.TryGetValue("sid", out value) ? value : null;
        }

        private static void _Write(Stream stream, string text)
        {
            byte[] data = Encoding.ASCII.GetBytes(text);
            stream.Write(data, 0, data.Length);
        }
    }
}
