// Stand-in replacement for the Fleck library, written for this project: one server-side RFC 6455
// connection (HTTP upgrade handshake, text frames in and out, ping/pong, closing handshake).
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

namespace Fleck
{
    internal sealed class WebSocketConnection : IWebSocketConnection
    {
        private const string AcceptGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
        private const int HandshakeTimeoutMs = 30000;
        private const int MaxHandshakeBytes = 16384;
        private const long MaxMessageBytes = 1L << 30;
        private const int CloseWaitMs = 2000;

        private static readonly Encoding StrictUtf8 = new UTF8Encoding(false, true);

        private readonly TcpClient _client;
        private readonly X509Certificate2 _certificate;
        private readonly Action<IWebSocketConnection> _config;
        private readonly object _writeLock = new object();
        private readonly object _dropLock = new object();
        private Stream _stream;
        private byte[] _pending = new byte[0];
        private int _pendingOffset;
        private volatile bool _available;
        private volatile bool _closeSent;
        private bool _dropped;
        private bool _opened;
        private Timer _closeTimer;

        public WebSocketConnection(TcpClient client, X509Certificate2 certificate, Action<IWebSocketConnection> config)
        {
            _client = client;
            _certificate = certificate;
            _config = config;
            var remote = client.Client.RemoteEndPoint as IPEndPoint;
            IPAddress address = remote == null ? IPAddress.None : remote.Address;
            if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
            ConnectionInfo = new Info(Guid.NewGuid(), address.ToString(), remote == null ? 0 : remote.Port);
            OnOpen = () => { };
            OnMessage = m => { };
            OnClose = () => { };
            OnError = e => { };
        }

        public Action OnOpen { get; set; }
        public Action<string> OnMessage { get; set; }
        public Action OnClose { get; set; }
        public Action<Exception> OnError { get; set; }
        public IWebSocketConnectionInfo ConnectionInfo { get; private set; }
        public bool IsAvailable { get { return _available; } }

        public void Send(string message)
        {
            if (!_available) return;
            try
            {
                SendFrame(0x1, Encoding.UTF8.GetBytes(message ?? ""));
            }
            catch (Exception)
            {
                // The peer is gone: drop the socket, the reading thread then raises OnClose.
                _available = false;
                Drop();
            }
        }

        public void Close()
        {
            if (!_available) return;
            _available = false;
            SendClose(1000);
            // Wait a little for the peer's close frame, then drop the socket anyway.
            _closeTimer = new Timer(_ => Drop(), null, CloseWaitMs, Timeout.Infinite);
        }

        /// <summary>Runs on the connection's own thread until the connection ends.</summary>
        public void Run()
        {
            try
            {
                _client.NoDelay = true;
                _client.ReceiveTimeout = HandshakeTimeoutMs;
                Stream stream = _client.GetStream();
                if (_certificate != null)
                {
                    var ssl = new SslStream(stream, false);
                    ssl.AuthenticateAsServer(_certificate, false, SslProtocols.Tls12 | SslProtocols.Tls11 | SslProtocols.Tls, false);
                    stream = ssl;
                }
                _stream = stream;

                string accept = ReadHandshake();
                if (accept == null)
                    return;
                _config(this);
                WriteRaw(Encoding.ASCII.GetBytes(
                    "HTTP/1.1 101 Switching Protocols\r\n" +
                    "Upgrade: websocket\r\n" +
                    "Connection: Upgrade\r\n" +
                    "Sec-WebSocket-Accept: " + accept + "\r\n\r\n"));
                _client.ReceiveTimeout = 0;
                _available = true;
                _opened = true;
                Raise(OnOpen);
                ReadLoop();
            }
            catch (ProtocolException ex)
            {
                _available = false;
                SendClose(ex.CloseCode);
                if (_opened) RaiseError(ex);
            }
            catch (Exception ex)
            {
                // A dropped or reset socket is an ordinary end of the connection.
                bool disconnect = ex is IOException || ex is SocketException || ex is ObjectDisposedException;
                if (_opened && !disconnect && !_closeSent) RaiseError(ex);
            }
            finally
            {
                _available = false;
                Drop();
                if (_opened) Raise(OnClose);
            }
        }

        private void ReadLoop()
        {
            var message = new MemoryStream();
            int messageOpcode = -1;
            while (true)
            {
                byte[] head = ReadExact(2);
                if (head == null) return;
                bool fin = (head[0] & 0x80) != 0;
                int opcode = head[0] & 0x0F;
                if ((head[0] & 0x70) != 0) throw new ProtocolException(1002, "reserved bits set");
                bool masked = (head[1] & 0x80) != 0;
                long length = head[1] & 0x7F;
                if (length == 126)
                {
                    byte[] b = ReadExact(2);
                    if (b == null) return;
                    length = (b[0] << 8) | b[1];
                }
                else if (length == 127)
                {
                    byte[] b = ReadExact(8);
                    if (b == null) return;
                    length = 0;
                    for (int i = 0; i < 8; i++) length = (length << 8) | b[i];
                    if (length < 0) throw new ProtocolException(1009, "frame too long");
                }
                byte[] mask = masked ? ReadExact(4) : null;
                if (masked && mask == null) return;
                if (opcode >= 0x8 && (!fin || length > 125)) throw new ProtocolException(1002, "bad control frame");
                if (length > MaxMessageBytes - message.Length) throw new ProtocolException(1009, "message too long");
                byte[] payload = ReadExact((int)length);
                if (payload == null) return;
                if (mask != null)
                    for (int i = 0; i < payload.Length; i++) payload[i] ^= mask[i & 3];

                switch (opcode)
                {
                    case 0x0:
                        if (messageOpcode < 0) throw new ProtocolException(1002, "continuation without a message");
                        message.Write(payload, 0, payload.Length);
                        break;
                    case 0x1:
                    case 0x2:
                        if (messageOpcode >= 0) throw new ProtocolException(1002, "new message inside a fragmented one");
                        messageOpcode = opcode;
                        message.Write(payload, 0, payload.Length);
                        break;
                    case 0x8:
                        _available = false;
                        if (!_closeSent)
                        {
                            // Echo the peer's status code, as the closing handshake asks.
                            byte[] code = payload.Length >= 2 ? new[] { payload[0], payload[1] } : new byte[0];
                            SendCloseRaw(code);
                        }
                        return;
                    case 0x9:
                        if (_available) SendFrame(0xA, payload);
                        break;
                    case 0xA:
                        break;
                    default:
                        throw new ProtocolException(1002, "unknown opcode " + opcode);
                }

                if (opcode <= 0x2 && fin)
                {
                    if (messageOpcode == 0x1)
                    {
                        string text;
                        try { text = StrictUtf8.GetString(message.GetBuffer(), 0, (int)message.Length); }
                        catch (DecoderFallbackException) { throw new ProtocolException(1007, "text is not UTF-8"); }
                        if (_available) Raise(() => OnMessage(text));
                    }
                    // Binary messages are read and dropped: nothing here listens for them.
                    message = new MemoryStream();
                    messageOpcode = -1;
                }
            }
        }

        /// <summary>
        /// Reads the HTTP upgrade request and returns the Sec-WebSocket-Accept value, or answers
        /// the request plainly (400/426) or just drops bytes that are not HTTP, returning null.
        /// </summary>
        private string ReadHandshake()
        {
            byte[] buffer = new byte[MaxHandshakeBytes];
            int count = 0, end;
            while (true)
            {
                if (count == buffer.Length) return null;
                int n = _stream.Read(buffer, count, buffer.Length - count);
                if (n <= 0) return null;
                if (count == 0 && (buffer[0] < 'A' || buffer[0] > 'Z')) return null;
                count += n;
                end = IndexOfHeaderEnd(buffer, count);
                if (end >= 0) break;
            }
            _pending = new byte[count - end - 4];
            Buffer.BlockCopy(buffer, end + 4, _pending, 0, _pending.Length);
            _pendingOffset = 0;

            string[] lines = Encoding.UTF8.GetString(buffer, 0, end).Split(new[] { "\r\n" }, StringSplitOptions.None);
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                if (colon > 0) headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
            }
            string upgrade, key, version;
            headers.TryGetValue("Upgrade", out upgrade);
            headers.TryGetValue("Sec-WebSocket-Key", out key);
            headers.TryGetValue("Sec-WebSocket-Version", out version);

            if (!lines[0].StartsWith("GET ", StringComparison.Ordinal) || upgrade == null
                || upgrade.IndexOf("websocket", StringComparison.OrdinalIgnoreCase) < 0 || string.IsNullOrEmpty(key))
            {
                Reject("400 Bad Request", "");
                return null;
            }
            if (version != null && version != "13")
            {
                Reject("426 Upgrade Required", "Sec-WebSocket-Version: 13\r\n");
                return null;
            }
            using (var sha1 = SHA1.Create())
                return Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + AcceptGuid)));
        }

        private void Reject(string status, string extraHeaders)
        {
            const string body = "This is a WebSocket endpoint.\r\n";
            WriteRaw(Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\n" + extraHeaders +
                "Content-Type: text/plain\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n" + body));
        }

        private static int IndexOfHeaderEnd(byte[] buffer, int count)
        {
            for (int i = 0; i + 3 < count; i++)
                if (buffer[i] == '\r' && buffer[i + 1] == '\n' && buffer[i + 2] == '\r' && buffer[i + 3] == '\n')
                    return i;
            return -1;
        }

        /// <summary>Reads exactly count bytes (first from what followed the handshake); null at end of stream.</summary>
        private byte[] ReadExact(int count)
        {
            byte[] result = new byte[count];
            int done = Math.Min(count, _pending.Length - _pendingOffset);
            Buffer.BlockCopy(_pending, _pendingOffset, result, 0, done);
            _pendingOffset += done;
            while (done < count)
            {
                int n = _stream.Read(result, done, count - done);
                if (n <= 0) return null;
                done += n;
            }
            return result;
        }

        private void SendClose(int code)
        {
            SendCloseRaw(new[] { (byte)(code >> 8), (byte)code });
        }

        private void SendCloseRaw(byte[] payload)
        {
            if (_closeSent) return;
            _closeSent = true;
            try { SendFrame(0x8, payload); } catch (Exception) { }
        }

        private void SendFrame(int opcode, byte[] payload)
        {
            int headerLength = payload.Length < 126 ? 2 : payload.Length <= 0xFFFF ? 4 : 10;
            byte[] frame = new byte[headerLength + payload.Length];
            frame[0] = (byte)(0x80 | opcode);
            if (headerLength == 2)
                frame[1] = (byte)payload.Length;
            else if (headerLength == 4)
            {
                frame[1] = 126;
                frame[2] = (byte)(payload.Length >> 8);
                frame[3] = (byte)payload.Length;
            }
            else
            {
                frame[1] = 127;
                long length = payload.Length;
                for (int i = 0; i < 8; i++) frame[9 - i] = (byte)(length >> (8 * i));
            }
            Buffer.BlockCopy(payload, 0, frame, headerLength, payload.Length);
            WriteRaw(frame);
        }

        private void WriteRaw(byte[] data)
        {
            lock (_writeLock)
            {
                _stream.Write(data, 0, data.Length);
                _stream.Flush();
            }
        }

        private void Drop()
        {
            lock (_dropLock)
            {
                if (_dropped) return;
                _dropped = true;
            }
            try { if (_stream != null) _stream.Close(); } catch (Exception) { }
            try { _client.Close(); } catch (Exception) { }
            if (_closeTimer != null) _closeTimer.Dispose();
        }

        private void Raise(Action handler)
        {
            try { handler(); }
            catch (Exception ex) { RaiseError(ex); }
        }

        private void RaiseError(Exception ex)
        {
            try { OnError(ex); } catch (Exception) { }
        }

        private sealed class Info : IWebSocketConnectionInfo
        {
            public Info(Guid id, string clientIpAddress, int clientPort)
            {
                Id = id;
                ClientIpAddress = clientIpAddress;
                ClientPort = clientPort;
            }

            public Guid Id { get; private set; }
            public string ClientIpAddress { get; private set; }
            public int ClientPort { get; private set; }
        }

        private sealed class ProtocolException : Exception
        {
            public ProtocolException(int closeCode, string message) : base("WebSocket protocol error: " + message)
            {
                CloseCode = closeCode;
            }

            public int CloseCode { get; private set; }
        }
    }
}
