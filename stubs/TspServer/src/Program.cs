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
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace TspServer
{
    internal static class Program
    {
        /// <summary>tsp-service.example in stubs/certs/hosts.txt.</summary>
        private static readonly IPAddress Address = IPAddress.Parse("127.0.0.28");
        private const int Port = 443;
        private const int MaxHeadBytes = 65536;
        private const int MaxQueryBytes = 65536;

        private static readonly string Dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stubs", "tsa");
        private static readonly object _Sync = new object();
        private static X509Certificate2 _Certificate;

        private static int Main(string[] args)
        {
            _Certificate = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stubs", "server.pfx"), "stubs");
            _MakeTsa();
            var listener = new TcpListener(Address, Port);
            listener.Start();
            Console.WriteLine("TspServer listening on https://{0}:{1}/ with the TSA in {2}", Address, Port, Dir);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => _Serve(client)) { IsBackground = true }.Start();
            }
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

        private static void _Serve(TcpClient client)
        {
            using (client)
            using (var ssl = new SslStream(client.GetStream()))
            {
                try
                {
                    client.ReceiveTimeout = 60000;
                    ssl.AuthenticateAsServer(_Certificate, false, SslProtocols.Tls12, false);
                    _ServeRequest(ssl);
                }
                catch (IOException)
                {
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("TspServer: " + e);
                }
            }
        }

        /// <summary>One POST of a timestamp query, answered with the timestamp reply; the connection then closes.</summary>
        private static void _ServeRequest(Stream stream)
        {
            string head = _ReadHead(stream);
            if (head == null)
            {
                return;
            }
            int length = 0;
            bool expectContinue = false;
            foreach (string line in head.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = line.IndexOf(':');
                string name = colon > 0 ? line.Substring(0, colon).Trim().ToLowerInvariant() : "";
                string value = colon > 0 ? line.Substring(colon + 1).Trim() : "";
                if (name == "content-length")
                {
                    int.TryParse(value, out length);
                }
                else if (name == "expect" && value.ToLowerInvariant() == "100-continue")
                {
                    expectContinue = true;
                }
            }
            if (!head.StartsWith("POST ") || length <= 0 || length > MaxQueryBytes)
            {
                _Answer(stream, "400 Bad Request", "text/plain", Encoding.UTF8.GetBytes("A timestamp query (application/timestamp-query) is POSTed here.\n"));
                return;
            }
            if (expectContinue)
            {
                byte[] go = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                stream.Write(go, 0, go.Length);
            }
            var query = new byte[length];
            for (int read = 0, n; read < length; read += n)
            {
                if ((n = stream.Read(query, read, length - read)) <= 0)
                {
                    return;
                }
            }
            byte[] reply;
            lock (_Sync)
            {
                // The serial file is read and written by each reply.
                reply = _OpenSsl("ts -reply -config tsa.cnf -queryfile /dev/stdin -out /dev/stdout", query);
            }
            Console.WriteLine("timestamp query of {0} bytes -> reply of {1} bytes", length, reply.Length);
            _Answer(stream, "200 OK", "application/timestamp-reply", reply);
        }

        private static string _ReadHead(Stream stream)
        {
            var head = new StringBuilder();
            while (head.Length < MaxHeadBytes)
            {
                int b = stream.ReadByte();
                if (b < 0)
                {
                    return null;
                }
                head.Append((char)b);
                if (head.Length >= 4 && head.ToString(head.Length - 4, 4) == "\r\n\r\n")
                {
                    return head.ToString();
                }
            }
            return null;
        }

        private static void _Answer(Stream stream, string status, string contentType, byte[] body)
        {
            byte[] head = Encoding.ASCII.GetBytes(string.Format("HTTP/1.1 {0}\r\nContent-Type: {1}\r\nContent-Length: {2}\r\nConnection: close\r\n\r\n", status, contentType, body.Length));
            stream.Write(head, 0, head.Length);
            stream.Write(body, 0, body.Length);
            stream.Flush();
        }
    }
}
