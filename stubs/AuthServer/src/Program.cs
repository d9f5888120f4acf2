// Stand-in for the sites' sign-in service, written for this project: HTTPS (TcpListener + SslStream
// with out/stubs/server.pfx) on the address that stubs/certs/hosts.txt gives torvovia.test (and inside.corp.example), port 443.
// Usage: mono out/AuthServer.exe login:password [login:password ...] [cert:path=login ...] [--disk folder]
using System;
using System.Net;
using System.Text;
using HttpStandIn;

namespace AuthServer
{
    internal static class Program
    {
        /// <summary>torvovia.test in stubs/certs/hosts.txt.</summary>
        private static readonly IPAddress Address = IPAddress.Parse("127.0.0.2");
        private const int Port = 443;

        private static AuthService _Service;
        internal static Disk Disk;

        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Usage: AuthServer.exe login:password [login:password ...] [cert:path=login ...] [--disk folder]");
                return 2;
            }
            int disk = Array.IndexOf(args, "--disk");
            Disk = new Disk(disk >= 0 ? args[disk + 1] : null);
            _Service = new AuthService(Array.FindAll(args, a => disk < 0 || (a != "--disk" && a != args[disk + 1])));
            Server.Serve("AuthServer", Address, Port, true, true,
                string.Format("AuthServer listening on https://{0}:{1}/ with {2} user(s)", Address, Port, Array.FindAll(args, a => !a.StartsWith("cert:")).Length), _ServeRequest);
            return 0;
        }

        /// <summary>Answers one request.</summary>
        private static void _ServeRequest(Request request)
        {
            string path = request.Path;
            int status = 404;
            string answer = "{}";
            if (request.Method == "POST" && (path == "/auth/service/torvovia-rpc-service300.dll" || path == "/service/torvovia-rpc-service300.dll"
                || path == "/disk/api/v1/service/" || path == "/sbisbuffer/service/torvovia-rpc-service300.dll"))
            {
                status = _Service.Call(Encoding.UTF8.GetString(request.Body), request.Sid, out answer);
            }
            else if (path.StartsWith("/disk/api/v1/") || path.StartsWith("/!disk/"))
            {
                Disk.Serve(request, _Service.UserHash(request.Header("X-TORVOVIASessionID") ?? request.Sid));
                return;
            }
            else if (request.Method == "GET" && path == "/!hash/")
            {
                string hash = _Service.UserHash(request.Sid);
                status = hash == null ? 401 : 200;
                answer = hash == null ? "{}" : "{\"result\":{\"user\":\"" + hash + "\"}}";
            }
            else if (path == "/webrtc/message" || path == "/webrtc/report")
            {
                status = WebRtc.Serve(request.Method, path, request.Body, out answer);
            }
            request.Respond(status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(answer));
        }
    }
}
