// Stand-in for the SAP system that 018 (ExtSap) reaches through SAP's .NET Connector, written for
// this project: the gateway of system SYSID, number SYSNR, on port 3300 + SYSNR of the address that
// stubs/certs/hosts.txt gives sap.example. It speaks the line protocol of the connector's
// stand-in (stubs/SapConnector): one JSON line {"logon", "function", "parameters"} per connection,
// answered by one line {"parameters"} or {"error": {"kind", "message"}}. Every call is checked
// against the system ID, the client and the users of the command line, then run by Functions.
// Usage: mono out/SapServer.exe [--sysid TRV] [--sysnr 00] [--client 100] FOLDER user:password ...
//   FOLDER/documents.json  the documents (see Functions), their files beside it;
//   FOLDER/settings.json   the settings rows that /TORVOVIA/RFC_ADD_PARAM stored, written on each change.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;
using HttpStandIn;

namespace SapServer
{
    internal static class Program
    {
        /// <summary>sap.example in stubs/certs/hosts.txt.</summary>
        private static readonly IPAddress Address = IPAddress.Parse("127.0.0.18");

        private static string _SystemId = "TRV";
        private static string _Client = "100";
        private static readonly Dictionary<string, string> _Users = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static Functions _Functions;

        private static int Main(string[] args)
        {
            string systemNumber = "00";
            string folder = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--sysid" && i + 1 < args.Length)
                    _SystemId = args[++i];
                else if (args[i] == "--sysnr" && i + 1 < args.Length)
                    systemNumber = args[++i];
                else if (args[i] == "--client" && i + 1 < args.Length)
                    _Client = args[++i];
                else if (folder == null)
                    folder = args[i];
                else if (args[i].Contains(":"))
                    _Users[args[i].Substring(0, args[i].IndexOf(':'))] = args[i].Substring(args[i].IndexOf(':') + 1);
            }
            if (folder == null || !Directory.Exists(folder))
            {
                Console.Error.WriteLine("Usage: SapServer.exe [--sysid TRV] [--sysnr 00] [--client 100] FOLDER user:password ...");
                return 2;
            }
            _Functions = new Functions(Path.GetFullPath(folder));
            int port = 3300 + int.Parse(systemNumber);
            Server.Listen(Address, port, string.Format("SapServer: system {0}, client {1}, gateway {2}:{3} over {4}", _SystemId, _Client, Address, port, folder), _Serve);
            return 0;
        }

        /// <summary>One call per connection.</summary>
        private static void _Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    string line = new StreamReader(stream, Encoding.UTF8).ReadLine();
                    if (line == null)
                        return;
                    var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                    object answer;
                    try
                    {
                        var request = (Dictionary<string, object>)serializer.DeserializeObject(line);
                        var logon = (Dictionary<string, object>)request["logon"];
                        string function = request["function"] as string;
                        Console.WriteLine("{0} {1}", logon["USER"], function ?? "(logon)");
                        _Logon(logon);
                        var parameters = (Dictionary<string, object>)request["parameters"];
                        answer = new Dictionary<string, object> { { "parameters", function == null ? new Dictionary<string, object>() : _Functions.Call(function, parameters) } };
                    }
                    catch (SapException e)
                    {
                        answer = new Dictionary<string, object> { { "error", new Dictionary<string, object> { { "kind", e.Kind }, { "message", e.Message } } } };
                    }
                    byte[] data = new UTF8Encoding(false).GetBytes(serializer.Serialize(answer) + "\n");
                    stream.Write(data, 0, data.Length);
                    stream.Flush();
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>The system, the client and the user's password must match.</summary>
        private static void _Logon(Dictionary<string, object> logon)
        {
            string systemId = (string)logon["SYSID"];
            if (systemId != "" && !string.Equals(systemId, _SystemId, StringComparison.OrdinalIgnoreCase))
                throw new SapException("LOGON", string.Format("System {0} unknown: this is system {1}", systemId, _SystemId));
            if ((string)logon["CLIENT"] != _Client)
                throw new SapException("LOGON", string.Format("Client {0} is not available in this system", logon["CLIENT"]));
            string password;
            if (!_Users.TryGetValue((string)logon["USER"], out password) || password != (string)logon["PASSWD"])
                throw new SapException("LOGON", "Name or password is incorrect (repeat logon)");
        }
    }

    /// <summary>A refused logon (kind LOGON) or an exception of a function module (kind ABAP).</summary>
    internal class SapException : Exception
    {
        public string Kind { get; private set; }

        public SapException(string kind, string message) : base(message)
        {
            Kind = kind;
        }
    }
}
