using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using QuadeBex;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The shell integration with the launcher of the disk fixture: the overlays that the example
    /// Explorer host (stubs/ExplorerHost) shows for the sync folder, and "Send to" through GaldeRa
    /// and the named pipe.
    /// </summary>
    [Collection("Disk")]
    public class ShellIntegrationTests
    {
        private readonly DiskFixture _Disk;

        public ShellIntegrationTests(DiskFixture disk)
        {
            _Disk = disk;
        }

        /// <summary>`mono out/program arguments` with MONO_IOMAP=all; its standard output.</summary>
        internal static string Run(string program, string arguments)
        {
            var start = new ProcessStartInfo("mono", program + " " + arguments)
            {
                WorkingDirectory = LauncherFixture.Out,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardInput = true,
            };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process process = Process.Start(start))
            {
                process.StandardInput.Close();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        /// <summary>The overlay icon the example host shows on the path.</summary>
        private static string Overlay(string path)
        {
            return Run("ExplorerHost.exe", "\"" + path + "\"").Split('\n').Last(l => l.Length > 0).Split('\t')[1];
        }

        [Fact]
        public void OverlaysShowSyncedUploadingAndOutsideFiles()
        {
            string synced = Path.Combine(_Disk.SyncPath, "a.txt");
            Assert.True(DiskFixture.Wait(() => Overlay(synced) == "complete.ico"), "a.txt is not shown as complete");
            string outside = Path.Combine(Path.GetTempPath(), "outside-" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(outside, "outside");
            try
            {
                Assert.Equal("-", Overlay(outside));
            }
            finally
            {
                File.Delete(outside);
            }
            string uploading = Path.Combine(_Disk.SyncPath, "big.bin");
            using (var file = File.Create(uploading))
                file.SetLength(40 << 20);
            Assert.True(DiskFixture.Wait(() => Overlay(uploading) == "sync.ico"), "big.bin is not shown as being synced");
        }

        [Fact]
        public void SendToThroughTheNamedPipeCopiesTheFilesIntoTheSyncFolder()
        {
            string source = Path.Combine(Path.GetTempPath(), "sendto-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(source);
            try
            {
                File.WriteAllText(Path.Combine(source, "f1.txt"), "one");
                File.WriteAllText(Path.Combine(source, "f2.txt"), "two");
                Run("GaldeRa.exe", string.Format("/sendto \"{0}\" \"{1}\" \"{2}\"", _Disk.SyncPath, Path.Combine(source, "f1.txt"), Path.Combine(source, "f2.txt")));
                string button = null;
                Assert.True(DiskFixture.Wait(() => (button = Windows("Отправить").FirstOrDefault()) != null), "no send-to form");
                Xdotool("mousemove --window " + button + " 10 10 click 1");
                Assert.True(DiskFixture.Wait(() => _Disk.ServerTree().ContainsKey("f1.txt") && _Disk.ServerTree().ContainsKey("f2.txt")), "f1, f2 did not reach the server");
                Assert.Equal("two", File.ReadAllText(Path.Combine(_Disk.SyncPath, "f2.txt")));
            }
            finally
            {
                Directory.Delete(source, true);
            }
        }

        private static string Xdotool(string arguments)
        {
            var xdotool = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            string output = xdotool.StandardOutput.ReadToEnd();
            xdotool.WaitForExit();
            return output.Trim();
        }

        /// <summary>The windows with this name (getwindowname reads Mono's UTF-8 titles right).</summary>
        private static string[] Windows(string title)
        {
            return Xdotool("search --name .").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(w => Xdotool("getwindowname " + w) == title).ToArray();
        }
    }

    /// <summary>
    /// `NormeMex /i` and `/u`: the handlers and icons in DefaultPath and the overlay keys in Mono's
    /// registry, with the Windows-only steps said to be skipped.
    /// </summary>
    public class ShellInstallTests
    {
        private const string CompleteKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\ShellIconOverlayIdentifiers\CompleteIconOverlayHandler";

        [Fact]
        public void NormeMexInstallsAndRemovesTheHandlers()
        {
            string output = ShellIntegrationTests.Run("NormeMex.exe", "/i");
            Assert.Contains("Skipped on this machine: Regasm \"" + Path.Combine(BaseIconOverlayHandler.DefaultPath, "TelnoLia.dll"), output);
            Assert.True(File.Exists(Path.Combine(BaseIconOverlayHandler.DefaultPath, "TelnoLia.dll")));
            using (var icon = new System.Drawing.Icon(Path.Combine(BaseIconOverlayHandler.DefaultPath, "complete.ico")))
                Assert.Equal(16, icon.Width);
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(CompleteKey))
                Assert.Equal("{38015934-0143-4129-9397-035240e71954}", key.GetValue(""));

            output = ShellIntegrationTests.Run("NormeMex.exe", "/u");
            Assert.Contains("Skipped on this machine: the context menu handler", output);
            Assert.False(Directory.Exists(BaseIconOverlayHandler.DefaultPath));
            Assert.Null(Registry.LocalMachine.OpenSubKey(CompleteKey));
        }
    }
}
