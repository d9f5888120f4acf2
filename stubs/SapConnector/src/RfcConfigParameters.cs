// Stand-in replacement for SAP's .NET Connector 3.0, written for this project: the logon parameters
// of a destination under the names of the RFC library.
using System.Collections.Generic;

namespace SAP.Middleware.Connector
{
    public class RfcConfigParameters : Dictionary<string, string>
    {
        public const string Name = "NAME";
        public const string AppServerHost = "ASHOST";
        public const string SystemNumber = "SYSNR";
        public const string SystemID = "SYSID";
        public const string Client = "CLIENT";
        public const string User = "USER";
        public const string Password = "PASSWD";
        public const string Language = "LANG";
        public const string PoolSize = "POOL_SIZE";
    }
}
