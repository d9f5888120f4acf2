// A stand-in helper written for this project: one HTTP request as the server stand-ins in stubs/
// get it from Server, and the answer they write to it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace HttpStandIn
{
    /// <summary>
    /// One request: its head, method, target and path (the target without the query), headers
    /// (names case-insensitive) and body; the stream and the connection it came on, on which a
    /// stand-in with a special need (a streamed answer, a WebSocket) may go on by itself.
    /// </summary>
    public class Request
    {
        /// <summary>The request line and the headers as they came, without the empty line.</summary>
        public string Head;
        public string RequestLine;
        public string Method;
        public string Target;
        public string Path;
        public readonly Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public byte[] Body;
        public Stream Stream;
        public TcpClient Client;
        /// <summary>Whether the connection carries another request after this one; false: the answer says "Connection: close".</summary>
        public bool KeepAlive;

        private Dictionary<string, string> _Query;

        public string Header(string name)
        {
            string value;
            return Headers.TryGetValue(name, out value) ? value : null;
        }

        /// <summary>The client asked to close the connection after this request.</summary>
        public bool Close
        {
            get { return "close".Equals(Header("Connection"), StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>The "sid" cookie, as NetHelper.CallBLObject sends it; null without one.</summary>
        public string Sid
        {
            get
            {
                foreach (string cookie in (Header("Cookie") ?? "").Split(';'))
                {
                    string c = cookie.Trim();
                    if (c.StartsWith("sid="))
                    {
                        return c.Substring(4);
                    }
                }
                return null;
            }
        }

        /// <summary>The fields of the target's query, names and values unescaped (a field without "=" has the value "").</summary>
        public Dictionary<string, string> Query
        {
            get
            {
                if (_Query == null)
                {
                    _Query = new Dictionary<string, string>();
                    int q = Target.IndexOf('?');
                    if (q >= 0)
                    {
                        foreach (string pair in Target.Substring(q + 1).Split('&'))
                        {
                            int eq = pair.IndexOf('=');
                            _Query[Uri.UnescapeDataString(eq < 0 ? pair : pair.Substring(0, eq))] = eq < 0 ? "" : Uri.UnescapeDataString(pair.Substring(eq + 1));
                        }
                    }
                }
                return _Query;
            }
        }

        /// <summary>Answers with the status and its reason phrase (<see cref="Server.Reason"/>).</summary>
        public void Respond(int status, string contentType, byte[] body, params string[] headers)
        {
            Respond(status + " " + Server.Reason(status), contentType, body, headers);
        }

        /// <summary>
        /// Answers with the status ("code reason"), the content type (none when null), the extra header
        /// lines, Content-Length (none when the body is null) and "Connection: close" when the connection
        /// ends with this answer, then the body.
        /// </summary>
        public void Respond(string status, string contentType, byte[] body, params string[] headers)
        {
            var head = new StringBuilder("HTTP/1.1 " + status + "\r\n");
            if (contentType != null)
            {
                head.Append("Content-Type: " + contentType + "\r\n");
            }
            foreach (string header in headers)
            {
                head.Append(header + "\r\n");
            }
            if (body != null)
            {
                head.Append("Content-Length: " + body.Length + "\r\n");
            }
            if (!KeepAlive)
            {
                head.Append("Connection: close\r\n");
            }
            byte[] data = Encoding.UTF8.GetBytes(head.Append("\r\n").ToString());
            Stream.Write(data, 0, data.Length);
            if (body != null)
            {
                Stream.Write(body, 0, body.Length);
            }
            Stream.Flush();
        }
    }
}
