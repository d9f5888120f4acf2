using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Json;
using Lib.Records;
using NormeVio.DomainModel.Logic;
using Record = Lib.Records.Record;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The sign-in stand-in with its disk (user "disker", tree in a temporary folder) and the STOMP
    /// stand-in; then a launcher where disker signs in and is connected to a sync folder that
    /// already holds two files and a subfolder (GlobalSettings.SBISDISKSETTINGS, read by the disk
    /// client at start, so the launcher starts once more). settings.json is put back afterwards.
    /// </summary>
    public class DiskFixture : IDisposable
    {
        public const string Domain = "torvovia.test";
        public readonly string SyncPath = Path.Combine(Path.GetTempPath(), "disk-" + Guid.NewGuid().ToString("N"));
        private readonly string _Tree = Path.Combine(Path.GetTempPath(), "disk-tree-" + Guid.NewGuid().ToString("N"));
        private readonly string _Settings = Path.Combine(LauncherFixture.Out, "settings.json");
        private readonly string _SavedSettings;
        private readonly Process[] _Servers;
        private LauncherFixture _Launcher;
        public string Sid;

        public DiskFixture()
        {
            LauncherFixture.WaitForPreviousLauncher();
            _SavedSettings = File.Exists(_Settings) ? File.ReadAllText(_Settings) : null;
            _Servers = new[]
            {
                StandIns.Start("AuthServer.exe disker:secret --disk " + _Tree, "127.0.0.2"),
                StandIns.Start("StompServer.exe", "127.0.0.3"),
            };
            Directory.CreateDirectory(Path.Combine(SyncPath, "Sub"));
            File.WriteAllText(Path.Combine(SyncPath, "a.txt"), "first file");
            File.WriteAllText(Path.Combine(SyncPath, "Sub", "b.txt"), "second file");

            _Launcher = new LauncherFixture();
            using (var page = new Page())
            {
                string accounts = page.GetPlugin("AccountService");
                page.Call(accounts, "AutentificateByPassword", Domain, "disker", "secret", new JsonObject(), "disk-signin");
                Sid = Page.Field(page.WaitEvent("account_updated", "GuiQueryID", "disk-signin"), "Sid");
                var account = new JsonObject { { "UUID", StompServersFixture.UserHash(Sid) }, { "Domain", Domain }, { "SyncPath", SyncPath }, { "IsPaused", false }, { "IsPersonalCabinet", false }, { "NotUsed", false } };
                page.Call("", "setGlobalSettings", new JsonObject { { "SBISDISKSETTINGS", new JsonArray { account } } });
            }
            Restart();
        }

        /// <summary>Stops the launcher and starts it again.</summary>
        public void Restart(Action whileStopped = null)
        {
            _Launcher.Dispose();
            if (whileStopped != null)
                whileStopped();
            _Launcher = new LauncherFixture();
        }

        /// <summary>A JSON-RPC call of the disk service, as the client makes it; its result.</summary>
        public IJsonType Rpc(string method, JsonObject parameters)
        {
            using (var client = new WebClient())
            {
                client.Headers.Add("Cookie", "sid=" + Sid);
                client.Headers.Add("Content-Type", "application/json; charset=utf-8");
                var call = new JsonObject { { "jsonrpc", "2.0" }, { "method", method }, { "params", parameters }, { "id", 1 } };
                return JsonConvert.Deserialize<JsonObject>(client.UploadString("https://" + Domain + "/disk/api/v1/service/", JsonConvert.Serialize(call)))["result"];
            }
        }

        /// <summary>The server's files and folders as relative paths ("Sub/b.txt", "Sub/") with their records.</summary>
        public Dictionary<string, Record> ServerTree(string id = "mydocs", string path = "")
        {
            var tree = new Dictionary<string, Record>();
            foreach (Record record in RecordSet.FromJson(Rpc("FileSD.ListFiles", new JsonObject { { "Id", id } })).GetRecordList())
            {
                bool folder = record.GetInteger("Type") == 0;
                string name = path + record.GetString("Name") + (folder ? "/" : "");
                tree[name] = record;
                if (folder)
                    foreach (KeyValuePair<string, Record> child in ServerTree(record.GetString("Id"), name))
                        tree.Add(child.Key, child.Value);
            }
            return tree;
        }

        /// <summary>Another client puts the file on the server (the stand-in announces it on the channel).</summary>
        public void PutByAnotherClient(string relativePath, string text)
        {
            using (var client = new WebClient())
            {
                client.Headers.Add("Cookie", "sid=" + Sid);
                client.UploadString("https://" + Domain + "/!disk/" + relativePath, "PUT", text);
            }
        }

        /// <summary>Waits (90 s unless told) until the condition holds.</summary>
        public static bool Wait(Func<bool> condition, int seconds = 90)
        {
            for (int i = 0; i < seconds; i++)
            {
                if (condition())
                    return true;
                Thread.Sleep(1000);
            }
            return false;
        }

        public void Dispose()
        {
            _Launcher.Dispose();
            foreach (Process server in _Servers)
                StandIns.Stop(server);
            if (_SavedSettings != null)
                File.WriteAllText(_Settings, _SavedSettings);
            foreach (string folder in new[] { SyncPath, _Tree })
                Directory.Delete(folder, true);
        }
    }

    [CollectionDefinition("Disk")]
    public class DiskCollection : ICollectionFixture<DiskFixture> { }

    [Collection("Disk")]
    public class DiskSyncTests
    {
        private readonly DiskFixture _Disk;

        public DiskSyncTests(DiskFixture disk)
        {
            _Disk = disk;
        }

        [Fact]
        public void LocalFilesAndSubfolderReachTheServer()
        {
            Assert.True(DiskFixture.Wait(() => _Disk.ServerTree().ContainsKey("Sub/b.txt")), "Sub/b.txt did not reach the server");
            Dictionary<string, Record> tree = _Disk.ServerTree();
            Assert.Contains("Sub/", tree.Keys);
            Assert.Equal(10, tree["a.txt"].GetInteger("Size"));
        }

        [Fact]
        public void FileAddedOnTheServerAndAnnouncedAppearsLocally()
        {
            Assert.True(DiskFixture.Wait(() => _Disk.ServerTree().ContainsKey("a.txt")));
            _Disk.PutByAnotherClient("from-server.txt", "made on the server");
            string local = Path.Combine(_Disk.SyncPath, "from-server.txt");
            Assert.True(DiskFixture.Wait(() => File.Exists(local)), "from-server.txt did not come");
            Assert.Equal("made on the server", File.ReadAllText(local));
        }

        /// <summary>Changed here and by another client while the launcher is stopped: the copy that ConflictResolver names.</summary>
        [Fact]
        public void FileChangedOnBothSidesYieldsTheConflictedCopy()
        {
            string local = Path.Combine(_Disk.SyncPath, "both.txt");
            File.WriteAllText(local, "as it was");
            Assert.True(DiskFixture.Wait(() => _Disk.ServerTree().ContainsKey("both.txt")));
            _Disk.Restart(() =>
            {
                File.WriteAllText(local, "changed here");
                _Disk.PutByAnotherClient("both.txt", "changed there");
            });
            string copy = Environment.MachineName.Length <= ConflictResolver.MaxAllowedLengthOfMachineName ? "both.txt copy from " + Environment.MachineName : "both.txt conflicted copy";
            Assert.True(DiskFixture.Wait(() => Directory.GetFiles(_Disk.SyncPath, "both.txt *").Any(f => Path.GetFileName(f).StartsWith(copy))), "no conflicted copy");
        }

        [Fact]
        public void RestartResumesFromTheDatabaseWithoutUploadingAgain()
        {
            Assert.True(DiskFixture.Wait(() => _Disk.ServerTree().ContainsKey("Sub/b.txt")));
            Record before = _Disk.ServerTree()["Sub/b.txt"];
            _Disk.Restart();
            File.WriteAllText(Path.Combine(_Disk.SyncPath, "after-restart.txt"), "new");
            Assert.True(DiskFixture.Wait(() => _Disk.ServerTree().ContainsKey("after-restart.txt")), "the sync did not resume");
            Record after = _Disk.ServerTree()["Sub/b.txt"];
            Assert.Equal(before.GetString("Id"), after.GetString("Id"));
            Assert.Equal(before.GetDateTime("ModifyDate"), after.GetDateTime("ModifyDate"));
        }

        /// <summary>The client's own reads of a file (its MD5) are no change: files added here stay complete.</summary>
        [Fact]
        public void FilesAddedLocallyStayCompleteAfterAMinute()
        {
            string[] files = { Path.Combine(_Disk.SyncPath, "stays.txt"), Path.Combine(_Disk.SyncPath, "Sub", "stays.txt") };
            foreach (string file in files)
                File.WriteAllText(file, "stays");
            Assert.True(DiskFixture.Wait(() => files.All(f => ShellIntegrationTests.Overlay(f) == "complete.ico")), "not shown as complete");
            Thread.Sleep(60000);
            Assert.Equal(new[] { "complete.ico", "complete.ico" }, files.Select(ShellIntegrationTests.Overlay));
        }

        /// <summary>The download is moved onto the synced file: no delete is seen, here or on the disk.</summary>
        [Fact]
        public void FileEditedByAnotherClientComesDownAndStays()
        {
            string local = Path.Combine(_Disk.SyncPath, "Sub", "edited.txt");
            File.WriteAllText(local, "as it was");
            Assert.True(DiskFixture.Wait(() => ShellIntegrationTests.Overlay(local) == "complete.ico"), "not uploaded");
            // The client drops the remote events that come just before it rereads its local tree (10 s after
            // each sync), so the other client edits again until an edit comes down.
            bool came = false, gone = false;
            for (int i = 0; i < 3 && !came && !gone; i++)
            {
                _Disk.PutByAnotherClient("Sub/edited.txt", "edited there " + i);
                came = DiskFixture.Wait(() => (gone |= !File.Exists(local)) || File.ReadAllText(local) == "edited there " + i, 30) && !gone;
            }
            Assert.True(came, gone ? "deleted here" : "the edit did not come");
            Thread.Sleep(10000);
            Assert.True(File.Exists(local), "deleted here");
            Assert.Contains("Sub/edited.txt", _Disk.ServerTree().Keys);
        }

        /// <summary>A file changed here inside a folder shared on the disk is refused (PermissionController), not uploaded.</summary>
        [Fact]
        public void FileChangedInASharedFolderIsNotUploaded()
        {
            string local = Path.Combine(_Disk.SyncPath, "Shared", "s.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(local));
            File.WriteAllText(local, "as it was");
            Assert.True(DiskFixture.Wait(() => ShellIntegrationTests.Overlay(local) == "complete.ico", 180), "not uploaded");
            _Disk.Rpc("FileSD.ResetPublicAccessRight", new JsonObject { { "FileId", _Disk.ServerTree()["Shared/"].GetString("Id") }, { "Rights", 1 } });
            _Disk.Restart(() => File.WriteAllText(local, "changed here"));
            Assert.False(DiskFixture.Wait(() => _Disk.ServerTree()["Shared/s.txt"].GetInteger("Size") != 9, 45), "uploaded");
        }

        [Fact]
        public void RefusedNameInTheRootIsNotUploaded()
        {
            File.WriteAllText(Path.Combine(_Disk.SyncPath, "desktop.ini"), "[.ShellClassInfo]");
            File.WriteAllText(Path.Combine(_Disk.SyncPath, "after-ini.txt"), "after");
            Assert.True(DiskFixture.Wait(() => _Disk.ServerTree().ContainsKey("after-ini.txt")));
            Assert.Empty(_Disk.ServerTree().Keys.Where(k => k.EndsWith("desktop.ini")));
        }
    }
}
