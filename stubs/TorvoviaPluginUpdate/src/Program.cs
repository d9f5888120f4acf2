// Stand-in for the launcher's installer (TorvoviaPluginUpdate.exe, which UpdateService downloads
// from the update server and starts), written for this project: it installs nothing and appends
// the time and its arguments to TorvoviaPluginUpdate.log beside itself. Its FileVersion is the
// version that the update stand-in (stubs/UpdateServer) announces.
using System;
using System.IO;
using System.Reflection;

[assembly: AssemblyFileVersion("1.0.0.0")]

namespace TorvoviaPluginUpdate
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TorvoviaPluginUpdate.log"),
                string.Format("{0:o} {1}{2}", DateTime.Now, string.Join(" ", args), Environment.NewLine));
        }
    }
}
