using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SuperSocket.ClientEngine;

namespace Stomp
{
    /// <summary>
    /// Opens the connection through an HTTP proxy with CONNECT, sending Basic credentials when
    /// they are given.
    /// </summary>
    public class HttpConnectProxy : IProxyConnector
    {
        private readonly EndPoint _proxyEndPoint;
        private readonly NetworkCredential _credential;

        public event EventHandler<ProxyEventArgs> Completed;

        public HttpConnectProxy(EndPoint proxyEndPoint)
            : this(proxyEndPoint, null)
        {
        }

        public HttpConnectProxy(EndPoint proxyEndPoint, NetworkCredential credential)
        {
            _proxyEndPoint = proxyEndPoint;
            _credential = credential;
        }

        public void Connect(EndPoint remoteEndPoint)
        {
            ThreadPool.QueueUserWorkItem(_ => Completed(this, ConnectThroughProxy(remoteEndPoint)));
        }

        private ProxyEventArgs ConnectThroughProxy(EndPoint remoteEndPoint)
        {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                var dns = remoteEndPoint as DnsEndPoint;
                var ip = remoteEndPoint as IPEndPoint;
                string target = dns != null ? dns.Host + ":" + dns.Port : ip.Address + ":" + ip.Port;
                var proxy = (DnsEndPoint)_proxyEndPoint;
                socket.Connect(proxy.Host, proxy.Port);

                var request = new StringBuilder();
                request.AppendFormat("CONNECT {0} HTTP/1.1\r\nHost: {0}\r\nProxy-Connection: Keep-Alive\r\n", target);
                if (_credential != null && !string.IsNullOrEmpty(_credential.UserName))
                {
                    string pair = _credential.UserName + ":" + _credential.Password;
                    request.AppendFormat("Proxy-Authorization: Basic {0}\r\n", Convert.ToBase64String(Encoding.UTF8.GetBytes(pair)));
                }
                request.Append("\r\n");
                socket.Send(Encoding.ASCII.GetBytes(request.ToString()));

                // The answer is read byte by byte up to the blank line, so nothing after it is taken.
                var answer = new StringBuilder();
                var one = new byte[1];
                while (!answer.ToString().EndsWith("\r\n\r\n"))
                {
                    if (socket.Receive(one) == 0)
                        throw new Exception("The proxy closed the connection");
                    answer.Append((char)one[0]);
                }
                string status = answer.ToString().Split(' ')[1];
                if (status != "200")
                    throw new Exception("The proxy answered " + answer.ToString().Split('\r')[0]);
                return new ProxyEventArgs(socket, dns != null ? dns.Host : null);
            }
            catch (Exception ex)
            {
                socket.Close();
                return new ProxyEventArgs(ex);
            }
        }
    }
}
