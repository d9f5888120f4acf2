// Stand-in replacement for SAP's .NET Connector 3.0, written for this project: a destination is
// the SAP system's gateway at ASHOST, port 3300 + SYSNR (service sapgwNN), where the stand-in SAP
// system (stubs/SapServer) listens. Each call is one connection carrying one JSON line
// {"logon": {SYSID, CLIENT, USER, PASSWD, LANG}, "function": name, "parameters": {...}} and
// answered by one line {"parameters": {...}} or {"error": {"kind", "message"}}; structures are
// JSON objects, tables arrays of objects.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;

namespace SAP.Middleware.Connector
{
    public static class RfcDestinationManager
    {
        /// <summary>
        /// The destination of these parameters, after the system accepted their logon.
        /// </summary>
        public static RfcDestination GetDestination(RfcConfigParameters parameters)
        {
            var destination = new RfcDestination(parameters);
            destination.Call(null, new Dictionary<string, object>());
            return destination;
        }
    }

    public class RfcDestination
    {
        private static readonly string[] LogonKeys = { RfcConfigParameters.SystemID, RfcConfigParameters.Client, RfcConfigParameters.User, RfcConfigParameters.Password, RfcConfigParameters.Language };
        private readonly Dictionary<string, string> _Parameters;

        internal RfcDestination(RfcConfigParameters parameters)
        {
            _Parameters = new Dictionary<string, string>(parameters);
        }

        public RfcRepository Repository
        {
            get { return new RfcRepository(); }
        }

        private string Get(string key)
        {
            string value;
            return _Parameters.TryGetValue(key, out value) ? value : "";
        }

        /// <summary>
        /// Runs the function module (or only the logon, without one) in the system and gives back
        /// its exporting, changing and table parameters.
        /// </summary>
        internal Dictionary<string, object> Call(string function, Dictionary<string, object> parameters)
        {
            var logon = new Dictionary<string, object>();
            foreach (string key in LogonKeys)
                logon[key] = Get(key);
            var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            string request = serializer.Serialize(new Dictionary<string, object> { { "logon", logon }, { "function", function }, { "parameters", parameters } });
            string host = Get(RfcConfigParameters.AppServerHost);
            int port = 3300 + Convert.ToInt32(Get(RfcConfigParameters.SystemNumber));
            string answer;
            try
            {
                using (var client = new TcpClient(host, port))
                {
                    var stream = client.GetStream();
                    var writer = new StreamWriter(stream, new UTF8Encoding(false));
                    writer.Write(request + "\n");
                    writer.Flush();
                    answer = new StreamReader(stream, Encoding.UTF8).ReadLine();
                }
            }
            catch (Exception e) when (e is SocketException || e is IOException)
            {
                throw new RfcCommunicationException(string.Format("partner '{0}:sapgw{1}' not reached: {2}", host, Get(RfcConfigParameters.SystemNumber), e.Message));
            }
            if (answer == null)
                throw new RfcCommunicationException(string.Format("connection to partner '{0}:sapgw{1}' broken", host, Get(RfcConfigParameters.SystemNumber)));
            var reply = (Dictionary<string, object>)serializer.DeserializeObject(answer);
            if (reply.ContainsKey("error"))
            {
                var error = (Dictionary<string, object>)reply["error"];
                string message = (string)error["message"];
                if ((string)error["kind"] == "LOGON")
                    throw new RfcLogonException(message);
                throw new RfcAbapException(message);
            }
            return (Dictionary<string, object>)reply["parameters"];
        }
    }

    public class RfcRepository
    {
        internal RfcRepository()
        {
        }

        public IRfcFunction CreateFunction(string name)
        {
            return new RfcFunction(name);
        }

        public RfcStructureMetadata GetStructureMetadata(string name)
        {
            return new RfcStructureMetadata();
        }
    }

    public class RfcStructureMetadata
    {
        internal RfcStructureMetadata()
        {
        }

        public IRfcStructure CreateStructure()
        {
            return new RfcStructure();
        }
    }

    public class RfcBaseException : Exception
    {
        public RfcBaseException(string message) : base(message)
        {
        }
    }

    /// <summary>The system could not be reached.</summary>
    public class RfcCommunicationException : RfcBaseException
    {
        public RfcCommunicationException(string message) : base(message)
        {
        }
    }

    /// <summary>The system refused the logon.</summary>
    public class RfcLogonException : RfcBaseException
    {
        public RfcLogonException(string message) : base(message)
        {
        }
    }

    /// <summary>The function module raised an exception.</summary>
    public class RfcAbapException : RfcBaseException
    {
        public RfcAbapException(string message) : base(message)
        {
        }
    }

    /// <summary>A function, structure or table has no element of that name.</summary>
    public class RfcInvalidParameterException : RfcBaseException
    {
        public RfcInvalidParameterException(string message) : base(message)
        {
        }
    }
}
