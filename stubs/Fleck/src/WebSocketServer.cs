// Stand-in replacement for the Fleck library, written for this project: a WebSocket server on
// TcpListener ("ws://host:port", or "wss://host:port" with Certificate over SslStream).
using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace Fleck
{
    public class WebSocketServer : IDisposable
    {
        private readonly Uri _uri;
        private readonly bool _secure;
        private TcpListener _listener;
        private volatile bool _disposed;

        public WebSocketServer(string location)
        {
            _uri = new Uri(location);
            string scheme = _uri.Scheme.ToLowerInvariant();
            if (scheme != "ws" && scheme != "wss")
                throw new FormatException("Location must start with ws:// or wss://: " + location);
            _secure = scheme == "wss";
            Location = location;
        }

        public string Location { get; private set; }

        /// <summary>Server certificate with its private key; required for wss://.</summary>
        public X509Certificate2 Certificate { get; set; }

        /// <summary>
        /// Binds and listens at once (a taken port throws SocketException here), then accepts
        /// clients on a background thread; config is called for each client that sends a valid
        /// WebSocket handshake, before OnOpen.
        /// </summary>
        public void Start(Action<IWebSocketConnection> config)
        {
            if (config == null) throw new ArgumentNullException("config");
            if (_secure && Certificate == null)
                throw new InvalidOperationException("wss:// needs a Certificate");
            int port = _uri.IsDefaultPort || _uri.Port < 0 ? (_secure ? 443 : 80) : _uri.Port;
            _listener = new TcpListener(ResolveAddress(_uri.Host), port);
            _listener.Start();
            var thread = new Thread(() => AcceptLoop(config)) { IsBackground = true, Name = "Fleck accept " + Location };
            thread.Start();
        }

        private static IPAddress ResolveAddress(string host)
        {
            IPAddress address;
            if (IPAddress.TryParse(host.Trim('[', ']'), out address))
                return address;
            if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase))
                return IPAddress.Loopback;
            foreach (IPAddress a in Dns.GetHostAddresses(host))
                if (a.AddressFamily == AddressFamily.InterNetwork)
                    return a;
            return Dns.GetHostAddresses(host)[0];
        }

        private void AcceptLoop(Action<IWebSocketConnection> config)
        {
            while (!_disposed)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    if (_disposed) return;
                    Thread.Sleep(50);
                    continue;
                }
                var connection = new WebSocketConnection(client, _secure ? Certificate : null, config);
                var thread = new Thread(connection.Run) { IsBackground = true, Name = "Fleck connection" };
                thread.Start();
            }
        }

        /// <summary>Stops listening; connections already open are left to their owners.</summary>
        public void Dispose()
        {
            _disposed = true;
            if (_listener != null)
            {
                try { _listener.Stop(); } catch (Exception) { }
            }
        }
    }
}
