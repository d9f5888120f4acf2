using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Json;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    [Collection("Launcher")]
    public class ReportReaderTests : IDisposable
    {
        private readonly string _Dir = Path.Combine(Path.GetTempPath(), "reports-" + Guid.NewGuid().ToString("N"));

        public ReportReaderTests()
        {
            Directory.CreateDirectory(_Dir);
            File.WriteAllText(Path.Combine(_Dir, "a.report"), "REPORT\npayer.inn=7701234567\npayer.caption=ООО \"Ромашка\"\nreport.isFormat=true\nreport.formType=NDS\n");
            File.WriteAllText(Path.Combine(_Dir, "b.report"), "REPORT\npayer.inn=5009876543\npayer.kpp=500901001\npayer.caption=ИП Петров\n");
        }

        private static string Payer(IJsonType information, string field)
        {
            return Uri.UnescapeDataString(((JsonObject)((JsonObject)information)["payer"])[field].ToString());
        }

        [Fact]
        public void ReportInformationGivesThePayersAndNothingForAMissingFile()
        {
            using (var page = new Page())
            {
                string id = page.GetPlugin("ReportReader");
                IJsonType a = page.Call(id, "getReportInformation", Path.Combine(_Dir, "a.report"));
                IJsonType b = page.Call(id, "getReportInformation", Path.Combine(_Dir, "b.report"));
                Assert.Equal("7701234567", Payer(a, "inn"));
                Assert.Equal("ООО \"Ромашка\"", Payer(a, "caption"));
                Assert.Equal("NDS", Uri.UnescapeDataString(((JsonObject)((JsonObject)a)["report"])["formType"].ToString()));
                Assert.Equal("5009876543", Payer(b, "inn"));
                Assert.Equal("ИП Петров", Payer(b, "caption"));
                Assert.False(((JsonObject)page.Call(id, "getReportInformation", Path.Combine(_Dir, "missing.report"))).ContainsKey("payer"));
            }
        }

        [Fact]
        public void MultiReportInformationSendsAnEventOfPathAndInformationPerFile()
        {
            using (var page = new Page())
            {
                string id = page.GetPlugin("ReportReader");
                page.Call(id, "getMultiReportInformation", (object)new[] { Path.Combine(_Dir, "b.report"), Path.Combine(_Dir, "missing.report") });
                foreach (string file in new[] { "b.report", "missing.report" })
                {
                    JsonObject info = page.WaitEvent("getReportInformationEvent", "ChannelName", "pluginsCallbackEvents");
                    JsonObject call = new JsonParser(new StringReader(info["Answer"].ToString()), false).ParseObject();
                    var data = (JsonArray)((JsonObject)((JsonObject)call["data"])["data"])["array"];
                    Assert.Equal(Path.Combine(_Dir, file), Uri.UnescapeDataString(data[0].ToString()));
                    Assert.Equal(file == "b.report", ((JsonObject)data[1]).ContainsKey("payer"));
                }
            }
        }

        public void Dispose()
        {
            Directory.Delete(_Dir, true);
        }
    }

    /// <summary>
    /// For FileEditor: two extensions with DefaultIcons in Mono's registry, as Windows has them, and
    /// the site of its files (out/FileEditorSite.exe, fileeditor-site.test) over a folder of one file.
    /// </summary>
    public class FileEditorSiteFixture : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "site-" + Guid.NewGuid().ToString("N"));
        private static readonly string[][] Extensions =
        {
            new[] { ".fe20txt", "fe20txtfile", @"%SystemRoot%\system32\imageres.dll,-102" },
            new[] { ".fe20odt", "fe20Writer.Document", @"""C:\Program Files\Office\soffice.exe"",3" },
        };
        private readonly Process _Site;

        public FileEditorSiteFixture()
        {
            foreach (string[] extension in Extensions)
            {
                using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(extension[0]))
                    key.SetValue(null, extension[1]);
                using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(extension[1] + @"\DefaultIcon"))
                    key.SetValue(null, extension[2]);
            }
            Directory.CreateDirectory(Folder);
            File.WriteAllBytes(Path.Combine(Folder, "doc.bin"), Enumerable.Range(0, 3000).Select(i => (byte)(i * 7)).ToArray());
            _Site = StandIns.Start("FileEditorSite.exe " + Folder, "127.0.0.20");
        }

        public void Dispose()
        {
            StandIns.Stop(_Site);
            Directory.Delete(Folder, true);
            foreach (string[] extension in Extensions)
            {
                Registry.ClassesRoot.DeleteSubKeyTree(extension[0], false);
                Registry.ClassesRoot.DeleteSubKeyTree(extension[1], false);
            }
        }
    }

    [Collection("Launcher")]
    public class FileEditorTests : IClassFixture<FileEditorSiteFixture>
    {
        private const string Site = "https://fileeditor-site.test/service/";
        private readonly FileEditorSiteFixture _Fixture;

        public FileEditorTests(FileEditorSiteFixture fixture)
        {
            _Fixture = fixture;
        }

        [Fact]
        public void IconListGivesPngIconsOfTheRegisteredExtensionsOnly()
        {
            using (var page = new Page())
            {
                string id = page.GetPlugin("FileEditor");
                string list = Uri.UnescapeDataString(page.Call(id, "GetIconList", "fe20txt, FE20ODT, fe20none").ToString());
                JsonArray icons = new JsonParser(new StringReader(list), false).ParseArray();
                Assert.Equal(new[] { "fe20txt", "FE20ODT", "fe20none" }, icons.Select(i => ((JsonObject)i)["ext"].ToString()));
                foreach (JsonObject icon in icons.Take(2))
                {
                    using (var png = new Bitmap(new MemoryStream(Convert.FromBase64String(icon["icon-png-base64"].ToString()))))
                        Assert.Equal(16, png.Width);
                }
                Assert.Equal("", ((JsonObject)icons[2])["icon-png-base64"].ToString());
            }
        }

        [Fact]
        public void DownloadWritesTheSiteFileAndAMissingOneLeavesNoFile()
        {
            string local = Path.Combine(Path.GetTempPath(), "download-" + Guid.NewGuid().ToString("N") + ".bin");
            using (var page = new Page())
            {
                string id = page.GetPlugin("FileEditor");
                page.Call(id, "Download", Site, "", "Файл.Прочитать", "{\"Имя\":\"doc.bin\"}", local);
                Assert.Equal(File.ReadAllBytes(Path.Combine(_Fixture.Folder, "doc.bin")), File.ReadAllBytes(local));

                IJsonType missing = page.Call(id, "Download", Site, "", "Файл.Прочитать", "{\"Имя\":\"none.bin\"}", local);
                Assert.Equal("error", ((JsonObject)missing)["type"].ToString());
                Assert.False(File.Exists(local));
            }
        }
    }

    /// <summary>
    /// For RaltaTo: the sign-in stand-in, whose 20th user (ralta) no other test signs in, and the
    /// STOMP stand-in.
    /// </summary>
    public class RaltaToServersFixture : IDisposable
    {
        private readonly Process[] _Processes;

        public RaltaToServersFixture()
        {
            _Processes = new[]
            {
                StandIns.Start("AuthServer.exe " + string.Join(" ", Enumerable.Range(1, 19).Select(i => "user" + i + ":-")) + " ralta:secret", "127.0.0.2"),
                StandIns.Start("StompServer.exe", "127.0.0.3"),
            };
        }

        /// <summary>A fresh SID of ralta, from the sign-in service.</summary>
        public static string SignIn()
        {
            using (var client = new WebClient())
            {
                string answer = client.UploadString("https://" + StompServersFixture.Domain + "/service/torvovia-rpc-service300.dll",
                    "{\"jsonrpc\":\"2.0\",\"method\":\"САП.АутентифицироватьРасш\",\"params\":{\"login\":\"ralta\",\"password\":\"secret\"},\"id\":1}");
                return Regex.Match(answer, "[0-9a-f]{8}-[0-9a-f]{8}-[0-9a-f]{32}").Value;
            }
        }

        public void Dispose()
        {
            foreach (Process process in _Processes)
                StandIns.Stop(process);
        }
    }

    [Collection("Launcher")]
    public class RaltaToTests : IClassFixture<RaltaToServersFixture>
    {
        [Fact]
        public void ChannelMessageOfThePeersAccountReachesThePeersMap()
        {
            string sid = RaltaToServersFixture.SignIn();
            var peer = Process.Start(new ProcessStartInfo("mono", "RaltaToPeer.exe " + sid + " https://" + StompServersFixture.Domain + " raltatest.event")
            {
                WorkingDirectory = LauncherFixture.Out,
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            StompServersFixture.PublishWhenSubscribed(StompServersFixture.UserHash(sid), "raltatest.event", "{\"n\":20}");
            string output = peer.StandardOutput.ReadToEnd();
            peer.WaitForExit();

            JsonObject message = new JsonParser(new StringReader(output.Split('\n')[0]), false).ParseObject();
            Assert.Equal("00000014@" + StompServersFixture.Domain, message["AccountID"].ToString());
            Assert.Equal("raltatest.event", message["Channel"].ToString());
            Assert.Equal("{\\\"n\\\":20}", message["Message"].ToString());
        }
    }
}
