// Stand-in for the sites' file services that FileLoader (022) talks to, written for this project:
// HTTPS (TcpListener + SslStream with out/stubs/server.pfx) on the address that stubs/certs/hosts.txt
// gives files.example, port 443; the requests go to Files (Files.cs), which keeps what it receives
// in memory. Bodies may come with Content-Length or chunked, and gzip-encoded.
// Usage: mono out/FileServer.exe
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using HttpStandIn;

namespace FileServer
{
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

        private static readonly Files _Files = new Files();

        private static void Main()
        {
            Server.Serve("FileServer", Address, Port, true, true, string.Format("FileServer listening on https://{0}:{1}/", Address, Port), _ServeRequest);
        }

        /// <summary>Answers one request.</summary>
        private static void _ServeRequest(Request request)
        {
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
            Console.WriteLine("{0} {1} -> {2}", request.Method, request.Target, response.Status);
            request.Respond(response.Status, response.ContentType, response.Body, response.Headers.Select(h => h.Key + ": " + h.Value).ToArray());
        }
    }
}
