// Stand-in for the timestamp service that AltaLia (028) asks by default
// (https://tsp-service.example/tsp/tsp.srf), written for this project: RFC 3161 time-stamp
// queries POSTed over HTTPS (TcpListener + SslStream with out/stubs/server.pfx) on the address that
// stubs/certs/hosts.txt gives tsp-service.example, port 443, answered by `openssl ts -reply` with a
// timestamping key and certificate that it makes at its first start in out/stubs/tsa/.
// Usage: mono out/TspServer.exe
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using HttpStandIn;

namespace TspServer
{
    internal static class Program
    {
        /// <summary>tsp-service.example in stubs/certs/hosts.txt.</summary>
        private static readonly IPAddress Address = IPAddress.Parse("127.0.0.28");
        private const int Port = 443;
        private const int MaxQueryBytes = 65536;

        private static readonly string Dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stubs", "tsa");
        private static readonly object _Sync = new object();

        private static int Main(string[] args)
        {
            _MakeTsa();
            Server.Serve("TspServer", Address, Port, true, false, string.Format("TspServer listening on https://{0}:{1}/ with the TSA in {2}", Address, Port, Dir), _ServeRequest);
            return 0;
        }

        /// <summary>The TSA's key, self-signed certificate (critical extended key usage timeStamping), serial file and openssl configuration.</summary>
        private static void _MakeTsa()
        {
            Directory.CreateDirectory(Dir);
            if (!File.Exists(Path.Combine(Dir, "tsa.crt")))
            {
                _OpenSsl("req -x509 -newkey rsa:2048 -nodes -days 3650 -subj \"/CN=Stand-in TSA\" -addext \"extendedKeyUsage=critical,timeStamping\" -keyout tsa.key -out tsa.crt", null);
                File.WriteAllText(Path.Combine(Dir, "serial"), "01\n");
            }
            File.WriteAllText(Path.Combine(Dir, "tsa.cnf"), string.Join("\n",
                "[ tsa ]",
                "default_tsa = stand_in",
                "[ stand_in ]",
                "dir = " + Dir,
                "serial = $dir/serial",
                "signer_cert = $dir/tsa.crt",
                "signer_key = $dir/tsa.key",
                "signer_digest = sha256",
                "default_policy = 1.2.3.4.1",
                "digests = sha1, sha256, sha384, sha512",
                "accuracy = secs:1",
                "ess_cert_id_alg = sha256",
                ""));
        }

        /// <summary>Runs openssl in the TSA folder; gives its standard output, or throws with its error output.</summary>
        private static byte[] _OpenSsl(string arguments, byte[] input)
        {
            var start = new ProcessStartInfo("openssl", arguments)
            {
                WorkingDirectory = Dir,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process process = Process.Start(start))
            {
                if (input != null)
                {
                    process.StandardInput.BaseStream.Write(input, 0, input.Length);
                }
                process.StandardInput.Close();
                var output = new MemoryStream();
                var error = process.StandardError.ReadToEndAsync();
                process.StandardOutput.BaseStream.CopyTo(output);
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException("openssl " + arguments + ": " + error.Result);
                }
                return output.ToArray();
            }
        }

        /// <summary>One POST of a timestamp query, answered with the timestamp reply; the connection then closes.</summary>
        private static void _ServeRequest(Request request)
        {
            if (request.Method != "POST" || request.Body.Length <= 0 || request.Body.Length > MaxQueryBytes)
            {
                request.Respond(400, "text/plain", Encoding.UTF8.GetBytes("A timestamp query (application/timestamp-query) is POSTed here.\n"));
                return;
            }
            byte[] reply;
            lock (_Sync)
            {
                // The serial file is read and written by each reply.
                reply = _OpenSsl("ts -reply -config tsa.cnf -queryfile /dev/stdin -out /dev/stdout", request.Body);
            }
            Console.WriteLine("timestamp query of {0} bytes -> reply of {1} bytes", request.Body.Length, reply.Length);
            request.Respond(200, "application/timestamp-reply", reply);
        }
    }
}
