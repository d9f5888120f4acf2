using System;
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

        /// <summary>The overlay icon the example host shows on the path.</summary>
        internal static string Overlay(string path)
        {
            return StandIns.Run("mono", "ExplorerHost.exe \"" + path + "\"").Split('\n').Last(l => l.Length > 0).Split('\t')[1];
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
                StandIns.Run("mono", string.Format("GaldeRa.exe /sendto \"{0}\" \"{1}\" \"{2}\"", _Disk.SyncPath, Path.Combine(source, "f1.txt"), Path.Combine(source, "f2.txt")));
                string button = null;
                Assert.True(DiskFixture.Wait(() => (button = Desktop.Windows("Отправить").FirstOrDefault()) != null), "no send-to form");
                Desktop.Xdotool("mousemove --window " + button + " 10 10 click 1");
                Assert.True(DiskFixture.Wait(() => _Disk.ServerTree().ContainsKey("f1.txt") && _Disk.ServerTree().ContainsKey("f2.txt")), "f1, f2 did not reach the server");
                Assert.Equal("two", File.ReadAllText(Path.Combine(_Disk.SyncPath, "f2.txt")));
            }
            finally
            {
                Directory.Delete(source, true);
            }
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
            string output = StandIns.Run("mono", "NormeMex.exe /i");
            Assert.Contains("Skipped on this machine: Regasm \"" + Path.Combine(BaseIconOverlayHandler.DefaultPath, "TelnoLia.dll"), output);
            Assert.True(File.Exists(Path.Combine(BaseIconOverlayHandler.DefaultPath, "TelnoLia.dll")));
            using (var icon = new System.Drawing.Icon(Path.Combine(BaseIconOverlayHandler.DefaultPath, "complete.ico")))
                Assert.Equal(16, icon.Width);
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(CompleteKey))
                Assert.Equal("{38015934-0143-4129-9397-035240e71954}", key.GetValue(""));

            output = StandIns.Run("mono", "NormeMex.exe /u");
            Assert.Contains("Skipped on this machine: the context menu handler", output);
            Assert.False(Directory.Exists(BaseIconOverlayHandler.DefaultPath));
            Assert.Null(Registry.LocalMachine.OpenSubKey(CompleteKey));
        }
    }
}
