// Stand-in for a 1C:Enterprise 8.3 web server publishing an infobase to its web client, written for
// this project: plain HTTP on port 80 of the address that stubs/certs/hosts.txt gives web1c.test.
// Any path is an infobase: <base>/ is the start page (lang "ru", sysver 8.3.6.2100),
// <base>/scripts/*.js the client scripts with the basic type ids, <base>/ru/e1cib/<command> the
// commands (Infobase.cs). Errors are non-200 answers {"exception":{"descr","inner":{"descr"}}}.
// Every request line is printed on stdout.
// Usage: mono out/Web1CServer.exe LOGIN:PASSWORD ...
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using HttpStandIn;

namespace Web1CServer
{
    internal static class Program
    {
        /// <summary>web1c.test in stubs/certs/hosts.txt.</summary>
        private static readonly IPAddress Address = IPAddress.Parse("127.0.0.19");
        private const int Port = 80;

        private static Infobase _Infobase;

        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Usage: Web1CServer.exe LOGIN:PASSWORD ...");
                return 2;
            }
            _Infobase = new Infobase(args);
            Server.Serve("Web1CServer", Address, Port, false, false, string.Format("Web1CServer listening on http://{0}:{1}/", Address, Port), _Serve);
            return 0;
        }

        /// <summary>One request per connection.</summary>
        private static void _Serve(HttpStandIn.Request http)
        {
            Console.WriteLine("{0} {1}", http.Method, http.Target);
            // The query's values stay as the client put them in, unencoded (base64 credentials keep their '+').
            var request = new Request { Method = http.Method, Target = http.Target, Path = Uri.UnescapeDataString(http.Path), Body = Encoding.UTF8.GetString(http.Body), Query = http.Query };
            foreach (string pair in (http.Header("Cookie") ?? "").Split(';'))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0)
                {
                    request.Cookies[pair.Substring(0, eq).Trim()] = pair.Substring(eq + 1).Trim();
                }
            }
            Answer answer;
            try
            {
                answer = _Infobase.Handle(request);
            }
            catch (Exception e)
            {
                answer = Answer.Error(500, e.Message, e.InnerException == null ? null : e.InnerException.Message);
            }
            http.Respond(answer.Status + " " + (answer.Status == 200 ? "OK" : "Error"), answer.ContentType + "; charset=utf-8", Encoding.UTF8.GetBytes(answer.Body),
                answer.Cookie == null ? new string[0] : new[] { "Set-Cookie: " + answer.Cookie + "; Path=/" });
        }
    }

    internal class Request
    {
        public string Method;
        public string Target;
        public string Path;
        public string Body;
        public Dictionary<string, string> Query;
        public readonly Dictionary<string, string> Cookies = new Dictionary<string, string>();
    }

    internal class Answer
    {
        public int Status = 200;
        public string ContentType = "application/json";
        public string Body = "";
        public string Cookie;

        public static Answer Error(int status, string descr, string inner)
        {
            var exception = new Json.JsonObject { { "descr", descr } };
            if (inner != null)
            {
                exception.Add("inner", new Json.JsonObject { { "descr", inner } });
            }
            return new Answer { Status = status, Body = Json.JsonConvert.Serialize(new Json.JsonObject { { "exception", exception } }, false) };
        }
    }
}
