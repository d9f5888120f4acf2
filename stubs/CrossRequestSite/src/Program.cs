// Stand-in for a site on the whitelist of CrossRequest (012), written for this project: HTTPS
// (TcpListener + SslStream with out/stubs/server.pfx) on the address that stubs/certs/hosts.txt
// gives test-oper-app4, port 443. Every request is answered 200 with the request itself (request
// line, headers, empty line, body) as the body, and its method and body length in the headers
// X-Echo-Method and X-Echo-Length.
// Usage: mono out/CrossRequestSite.exe
using System.IO;
using System.Net;
using System.Text;
using HttpStandIn;

namespace CrossRequestSite
{
    internal static class Program
    {
        /// <summary>test-oper-app4 in stubs/certs/hosts.txt.</summary>
        private static readonly IPAddress Address = IPAddress.Parse("127.0.0.8");
        private const int Port = 443;

        private static void Main()
        {
            Server.Serve("CrossRequestSite", Address, Port, true, true, string.Format("CrossRequestSite listening on https://{0}:{1}/", Address, Port), _Echo);
        }

        /// <summary>Echoes one request.</summary>
        private static void _Echo(Request request)
        {
            byte[] head = Encoding.UTF8.GetBytes(request.Head + "\r\n\r\n");
            var echo = new MemoryStream();
            echo.Write(head, 0, head.Length);
            echo.Write(request.Body, 0, request.Body.Length);
            request.Respond(200, "text/plain; charset=utf-8", echo.ToArray(), "X-Echo-Method: " + request.Method, "X-Echo-Length: " + request.Body.Length);
        }
    }
}
