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
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using HttpStandIn;

namespace StompServer
{
    internal static class Program
    {
        /// <summary>stomp-torvovia.test in stubs/certs/hosts.txt.</summary>
        private static readonly IPAddress Address = IPAddress.Parse("127.0.0.3");
        private const int Port = 443;
        /// <summary>SockJS sends a heartbeat frame after this long without another frame.</summary>
        private const int HeartbeatMs = 25000;
        /// <summary>
        /// The heartbeat of the WebSocket transport. Mono 6.8's SslStream runs one of BeginRead and
        /// BeginWrite at a time, so what WebSocket4Net sends outside its receive callback (StompClient's
        /// SUBSCRIBE) waits for the next frame from the server: a frame every second keeps that short.
        /// </summary>
        private const int WebSocketHeartbeatMs = 1000;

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
            // WebSocket4Net 0.15.1 offers TLS 1.0 only (SockJSSocket leaves its security options as they are).
            Server.Serve("StompServer", Address, Port, true, true, string.Format("StompServer listening on https://{0}:{1}/", Address, Port),
                request => request.KeepAlive = _ServeRequest(request), SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12);
            return 0;
        }

        /// <summary>Answers one request; false when the connection is to be closed.</summary>
        private static bool _ServeRequest(Request request)
        {
            Stream stream = request.Stream;
            string path = request.Path;
            Dictionary<string, string> query = _Query(request.Target);
            string[] parts = path.Trim('/').Split('/');
            // The "sid" cookie (HTTP transports, /stomp/info) or the "sid" header (WebSocket).
            string sid = request.Sid ?? request.Header("sid");
            bool refused = sid != null && _Refused.Contains(sid);

            if (path == "/stomp/info")
            {
                return refused ? _Answer(request, 401, "")
                    : _Answer(request, 200, "{\"websocket\":" + (_WebSocket ? "true" : "false") + ",\"cookie_needed\":false,\"origins\":[\"*:*\"],\"entropy\":" + new Random().Next() + "}");
            }
            if (path == "/publish" && request.Method == "POST" && query.ContainsKey("channel") && query.ContainsKey("event-type"))
            {
                int delivered = Session.Publish(query["channel"], query["event-type"], Encoding.UTF8.GetString(request.Body));
                return _Answer(request, 200, "{\"delivered\":" + delivered + "}");
            }
            // /stomp/<server>/<session>/<transport>
            if (parts.Length != 4 || parts[0] != "stomp")
            {
                return _Answer(request, 404, "");
            }
            if (refused)
            {
                return _Answer(request, 401, "");
            }
            switch (parts[3])
            {
                case "websocket":
                    if (!_WebSocket || request.Header("Sec-WebSocket-Key") == null)
                    {
                        return _Answer(request, 404, "");
                    }
                    request.Client.ReceiveTimeout = 0;
                    _WebSocketSession(stream, request.Header("Sec-WebSocket-Key"), parts[2]);
                    return false;
                case "xhr_streaming":
                    Server.Write(stream, "HTTP/1.1 200 OK\r\nContent-Type: application/javascript; charset=UTF-8\r\nTransfer-Encoding: chunked\r\n\r\n");
                    Session streaming = Session.Open(parts[2]);
                    try
                    {
                        while (true)
                        {
                            byte[] chunk = Encoding.UTF8.GetBytes(streaming.Take(HeartbeatMs) + "\n");
                            Server.Write(stream, chunk.Length.ToString("x") + "\r\n");
                            stream.Write(chunk, 0, chunk.Length);
                            Server.Write(stream, "\r\n");
                            stream.Flush();
                        }
                    }
                    finally
                    {
                        streaming.Close();
                    }
                case "xhr":
                    return _Answer(request, 200, Session.Open(parts[2]).Take(HeartbeatMs) + "\n");
                case "xhr_send":
                    Session session = Session.Find(parts[2]);
                    if (session == null)
                    {
                        return _Answer(request, 404, "");
                    }
                    session.Receive(Encoding.UTF8.GetString(request.Body));
                    return _Answer(request, 204, null);
            }
            return _Answer(request, 404, "");
        }

        /// <summary>
        /// The WebSocket transport (RFC 6455): each SockJS frame is one text message; the client's
        /// messages go to the session, whose frames and heartbeats are written back until either
        /// side closes.
        /// </summary>
        private static void _WebSocketSession(Stream stream, string key, string id)
        {
            string accept = Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            Server.Write(stream, "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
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
        private static bool _Answer(Request request, int status, string body)
        {
            request.Respond(status, body == null ? null : "application/json; charset=UTF-8", body == null ? null : Encoding.UTF8.GetBytes(body));
            return true;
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
    }
}
