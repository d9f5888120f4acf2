using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;
using Json;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The update stand-in (out/UpdateServer.exe) over an empty folder, then the launcher, started with an
    /// AdminLimits.json that allows MachineNameGetter only. Ready once the launcher's check at start has
    /// read the plug-in list, so that a zip put in the folder afterwards is fetched by a getPlugin alone.
    /// The whitelist is read at start and would refuse the other tests' plug-ins: hence a launcher of its own.
    /// </summary>
    public class UpdateFixture : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly string _AdminLimits = Path.Combine(LauncherFixture.Out, "AdminLimits.json");
        private readonly Process _Server;
        private readonly LauncherFixture _Launcher;
        private readonly ManualResetEvent _CheckedAtStart = new ManualResetEvent(false);

        public UpdateFixture()
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(_AdminLimits, "{\"EnabledExtensions\":[\"MachineNameGetter\"],\"ExtensionManagementEnabled\":true,\"TorvoviaPluginAdministrationSettings\":[]}");
            _Server = Process.Start(new ProcessStartInfo("mono", Path.Combine(LauncherFixture.Out, "UpdateServer.exe") + " " + Folder)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            // The check at start asks for the program's version, then for the plug-in list.
            bool versionAsked = false;
            _Server.OutputDataReceived += (s, e) =>
            {
                if (e.Data == null)
                    return;
                if (e.Data.Contains("TorvoviaPlugin_version.txt"))
                    versionAsked = true;
                else if (versionAsked && e.Data.Contains("PluginsAll_version.json"))
                    _CheckedAtStart.Set();
            };
            _Server.BeginOutputReadLine();
            _Launcher = new LauncherFixture();
            _CheckedAtStart.WaitOne(60000);
        }

        public void Dispose()
        {
            _Launcher.Dispose();
            if (!_Server.HasExited)
                _Server.Kill();
            File.Delete(_AdminLimits);
            Directory.Delete(Folder, true);
            // Left installed, it would make the next start remove the built 1.0.7.1 as an old version.
            string installed = Path.Combine(LauncherFixture.Out, "extensions", "MachineNameGetter-1.0.7.5");
            if (Directory.Exists(installed))
                Directory.Delete(installed, true);
        }
    }

    [CollectionDefinition("Updates")]
    public class UpdatesCollection : ICollectionFixture<UpdateFixture> { }

    [Collection("Updates")]
    public class UpdateTests
    {
        private readonly UpdateFixture _Fixture;

        public UpdateTests(UpdateFixture fixture)
        {
            _Fixture = fixture;
        }

        [Fact]
        public void GetPluginInstallsAPluginFromTheUpdateServer()
        {
            // The built MachineNameGetter zipped as 1.0.7.5, a version that only the update server has.
            string staging = Path.Combine(_Fixture.Folder, "staging");
            string package = Path.Combine(staging, "MachineNameGetter-1.0.7.5");
            Directory.CreateDirectory(package);
            foreach (string file in Directory.GetFiles(Path.Combine(LauncherFixture.Out, "extensions", "MachineNameGetter-1.0.7.1")))
                File.Copy(file, Path.Combine(package, Path.GetFileName(file)));
            ZipFile.CreateFromDirectory(staging, Path.Combine(_Fixture.Folder, "MachineNameGetter-1.0.7.5.zip"));

            using (var page = new Page())
            {
                string id = ((JsonObject)page.Call("", "getPlugin", "MachineNameGetter", "1.0.7.5", new JsonObject()))["objectID"].ToString();
                Assert.Equal(Environment.MachineName, Uri.UnescapeDataString(page.Call(id, "getMachineName").ToString()));
            }
            Assert.True(File.Exists(Path.Combine(LauncherFixture.Out, "extensions", "MachineNameGetter-1.0.7.5", "MachineNameGetter.dll")));
        }

        [Fact]
        public void AnInstalledExtensionOffTheAdminLimitsListIsRefused()
        {
            Assert.True(Directory.Exists(Path.Combine(LauncherFixture.Out, "extensions", "CrossRequest-1.0.7.1")));
            using (var page = new Page())
                Assert.Equal("PLUGIN_NOT_ALLOWED", ((JsonObject)page.Call("", "getPlugin", "CrossRequest", "1.0.0.0", new JsonObject()))["errorType"].ToString());
        }
    }
}
