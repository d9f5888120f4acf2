using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Json;
using Lib;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The launcher started by its own Main in a small host program, from a copy of out/ (so that its
    /// settings.json, hasfirstrun and Log stay apart from out/'s): the host then calls the GuiGateway
    /// that Program made, on the launcher's UI thread, as a page calls window.external. One line
    /// "member\targument\t…" in, the result on one line out. Mono names the program's folder after the
    /// process's executable, hence a host program in that folder rather than the test process.
    /// </summary>
    public class GatewayFixture : IDisposable
    {
        private const string HostSource = @"
using System; using System.Reflection; using System.Threading; using System.Windows.Forms;
static class GatewayHost
{
    static void Main()
    {
        Assembly launcher = Assembly.LoadFrom(""Launcher.exe"");
        new Thread(() => launcher.EntryPoint.Invoke(null, new object[] { new string[0] })).Start();
        FieldInfo field = launcher.GetType(""Launcher.Program"").GetField(""_GuiGateway"", BindingFlags.Static | BindingFlags.NonPublic);
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string[] parts = line.Split('\t');
            object gateway = field.GetValue(null);
            var form = (Control)gateway.GetType().GetField(""_MainForm"", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(gateway);
            MethodInfo method = gateway.GetType().GetMethod(parts[0]);
            ParameterInfo[] parameters = method.GetParameters();
            var args = new object[parameters.Length];
            for (int i = 0; i < args.Length; i++)
                args[i] = i + 1 < parts.Length ? Convert.ChangeType(parts[i + 1], parameters[i].ParameterType) : parameters[i].DefaultValue;
            object result = form.Invoke(new Func<object>(() => method.Invoke(gateway, args)));
            Console.WriteLine(result == null ? """" : result.ToString().Replace(""\r"", """").Replace(""\n"", "" ""));
        }
    }
}";
        public readonly string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly Process _Host;

        public GatewayFixture()
        {
            LauncherFixture.WaitForPreviousLauncher();
            string log = Path.Combine(LauncherFixture.Out, "Log");
            string[] state = { "settings.json", "hasfirstrun", "AccountService_settings.json" };
            foreach (string dir in Directory.GetDirectories(LauncherFixture.Out, "*", SearchOption.AllDirectories).Where(d => !d.StartsWith(log)))
                Directory.CreateDirectory(dir.Replace(LauncherFixture.Out, Folder));
            foreach (string file in Directory.GetFiles(LauncherFixture.Out, "*", SearchOption.AllDirectories).Where(f => !f.StartsWith(log) && !state.Contains(Path.GetFileName(f))))
                File.Copy(file, file.Replace(LauncherFixture.Out, Folder));
            File.WriteAllText(Path.Combine(Folder, "GatewayHost.cs"), HostSource);
            StandIns.Run("mcs", "-r:System.Windows.Forms.dll -out:" + Path.Combine(Folder, "GatewayHost.exe") + " " + Path.Combine(Folder, "GatewayHost.cs"));

            var start = new ProcessStartInfo("mono", "GatewayHost.exe")
            {
                WorkingDirectory = Folder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            start.EnvironmentVariables["TEMP"] = Path.GetTempPath();
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            _Host = Process.Start(start);
            for (int i = 0; i < 120 && !LauncherFixture.Listens("127.0.0.1", 8181); i++)
                Thread.Sleep(500);
        }

        /// <summary>The member's answer, as the page gets it.</summary>
        public string Call(string member, params object[] args)
        {
            _Host.StandardInput.WriteLine(string.Join("\t", new object[] { member }.Concat(args)));
            return _Host.StandardOutput.ReadLine();
        }

        /// <summary>The launcher's log of today.</summary>
        public string Log()
        {
            string path = Path.Combine(Folder, "Log", DateTime.Now.ToString("yyyy-MM-dd") + ".log");
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd();
        }

        public void Dispose()
        {
            if (!_Host.HasExited)
                _Host.Kill();
            _Host.WaitForExit(10000);
            Directory.Delete(Folder, true);
        }
    }

    [CollectionDefinition("Gateway")]
    public class GatewayCollection : ICollectionFixture<GatewayFixture> { }

    [Collection("Gateway")]
    public class GuiGatewayTests : IClassFixture<AuthServerFixture>
    {
        private readonly GatewayFixture _Gateway;

        public GuiGatewayTests(GatewayFixture gateway)
        {
            _Gateway = gateway;
        }

        private static JsonObject Object(string json)
        {
            return new JsonParser(new StringReader(json), true).ParseObject();
        }

        private static JsonObject[] Array(string json)
        {
            return new JsonParser(new StringReader(json), true).ParseArray().Cast<JsonObject>().ToArray();
        }

        /// <summary>
        /// The settings and main pages: addAccountByPassword signs in, getAccountsInfo lists the account
        /// and getNotifys the system notification of its adding.
        /// </summary>
        [Fact]
        public void SignedInAccountIsListedWithItsNotification()
        {
            string id = new AccountID(1, AuthServerFixture.Domain).ToString();
            _Gateway.Call("addAccountByPassword", "{\"guiQueryID\":\"g1\",\"accountInfo\":{\"Domain\":\"torvovia.test\",\"Login\":\"tester1\",\"Password\":\"secret1\",\"Options\":{}}}");
            JsonObject account = null;
            for (int i = 0; i < 120 && account == null; i++, Thread.Sleep(500))
                account = Array(_Gateway.Call("getAccountsInfo")).FirstOrDefault(a => a["AccountID"].ToString() == id);
            Assert.NotNull(account);
            Assert.Equal("tester1", account["Login"].ToString());

            JsonObject[] system = Array(_Gateway.Call("getNotifys", "", 1, 0, 20));
            Assert.Contains(system, n => n["Text"].ToString().Contains("tester1") && n["Text"].ToString().Contains(AuthServerFixture.Domain));
        }

        /// <summary>
        /// The settings page: setSettings saves to settings.json, getSettings reads it back, and the
        /// proxy is in force: the network check goes through it.
        /// </summary>
        [Fact]
        public void SavedSettingsReadBackAndTheProxyCarriesTheNetworkCheck()
        {
            var proxy = new TcpListener(IPAddress.Parse("127.0.0.125"), 3128);
            proxy.Start();
            try
            {
                _Gateway.Call("setSettings", "{\"SoundsEnabled\":false,\"ProxyMode\":2,\"ProxyAddress\":\"127.0.0.125\",\"ProxyPort\":3128,\"ProxyUseAuth\":false}");
                JsonObject settings = Object(_Gateway.Call("getSettings"));
                Assert.Equal("false", settings["SoundsEnabled"].ToString());
                Assert.Equal("2", settings["ProxyMode"].ToString());
                Assert.Equal("127.0.0.125", settings["ProxyAddress"].ToString());
                Assert.Equal("3128", settings["ProxyPort"].ToString());
                Assert.Contains("127.0.0.125", File.ReadAllText(Path.Combine(_Gateway.Folder, "settings.json")));

                _Gateway.Call("runNetworkCheck");
                var accept = proxy.AcceptTcpClientAsync();
                Assert.True(accept.Wait(60000), "the network check did not go through the proxy");
                using (TcpClient client = accept.Result)
                    Assert.Contains(" HTTP/1.1", new StreamReader(client.GetStream()).ReadLine());
            }
            finally
            {
                proxy.Stop();
                _Gateway.Call("setSettings", "{\"ProxyMode\":1}");
            }
        }

        /// <summary>
        /// A page's plug-in calls: sendMessage carries them to the Dispatcher's GUI entry point, and
        /// the answers come back to ProcessAnswer for that form and connection (the form here is none
        /// of the launcher's, so the answer ends in the log).
        /// </summary>
        [Fact]
        public void SendMessageIsAnsweredThroughProcessAnswer()
        {
            string form = Guid.NewGuid().ToString();
            _Gateway.Call("sendMessage", form, "25", "{\"method\":\"getPlugin\",\"type\":\"call\",\"queryID\":\"m1\",\"objectID\":\"\",\"Params\":[\"MachineNameGetter\",\"1.0.0.0\",{}]}");
            string objectId = ((JsonObject)Answer("m1"))["objectID"].ToString();
            _Gateway.Call("sendMessage", form, "25", "{\"method\":\"getMachineName\",\"type\":\"call\",\"queryID\":\"m2\",\"objectID\":\"" + objectId + "\",\"Params\":[]}");
            Assert.Equal(Environment.MachineName, Uri.UnescapeDataString(Answer("m2").ToString()));
            _Gateway.Call("sendMessage", form, "25", "{\"method\":\"releasePlugin\",\"type\":\"call\",\"queryID\":\"m3\",\"objectID\":\"\",\"Params\":[\"" + objectId + "\"]}");
            Answer("m3");
        }

        /// <summary>
        /// The work-status menu of the main window's status picture: an account on inside.corp.example
        /// gets the statuses of WorkplaceService (the stand-in's statuses.json, "Работаю" current), a
        /// click on "Удаленно" (id 3) sets it for the account, and the launcher reads it back with
        /// GetSavedWorkplaceStatus for the picture.
        /// </summary>
        [Fact]
        public void WorkStatusChosenInTheMenuIsReadBackForTheAccount()
        {
            string id = new AccountID(2, "inside.corp.example").ToString();
            _Gateway.Call("addAccountByPassword", "{\"guiQueryID\":\"g2\",\"accountInfo\":{\"Domain\":\"inside.corp.example\",\"Login\":\"tester2\",\"Password\":\"secret2\",\"Options\":{}}}");
            Assert.True(DiskFixture.Wait(() => _Gateway.Log().Contains("Для аккаунта " + id + " получен статус: 1"), 60), "no status shown for the account");

            // The picture stands 6 px right of the caption (the user's name, or Портал for several
            // accounts) and 2 px lower; the menu opens below it, one 22 px row a status.
            _Gateway.Call("showMainWindow");
            string caption = null;
            for (int i = 0; i < 60 && caption == null; i++, Thread.Sleep(500))
                caption = Desktop.Xdotool("search --onlyvisible --name .").Split('\n')
                    .FirstOrDefault(w => w != "" && new[] { "tester2", "Портал" }.Contains(Desktop.Xdotool("getwindowname " + w)));
            Assert.NotNull(caption);
            int width = int.Parse(Regex.Match(Desktop.Xdotool("getwindowgeometry " + caption), @"Geometry: (\d+)x").Groups[1].Value);
            Desktop.Xdotool("mousemove --window " + caption + " " + (width + 14) + " 10 click 1");
            Thread.Sleep(1000);
            Desktop.Xdotool("mousemove --window " + caption + " " + (width + 66) + " 76 click 1");

            Assert.True(DiskFixture.Wait(() => _Gateway.Log().Contains("Для аккаунта " + id + " получен статус: 3"), 60), "the chosen status was not read back");
        }

        /// <summary>The answer with this queryId that ProcessAnswer got; waits for it.</summary>
        private IJsonType Answer(string queryId)
        {
            for (int i = 0; i < 120; i++, Thread.Sleep(500))
            {
                Match match = Regex.Match(_Gateway.Log(), "Obtain answer: (.*\"queryId\":\"" + queryId + "\".*)\r\n");
                if (match.Success)
                    return Object(match.Groups[1].Value)["answer"];
            }
            throw new TimeoutException("no answer " + queryId);
        }
    }

    public class GuiPagesTests
    {
        /// <summary>
        /// Each window's page is in out/GUI, and every window.external member a page names is a
        /// public member of GuiGateway.
        /// </summary>
        [Fact]
        public void PagesAreBuiltAndCallOnlyGuiGatewayMembers()
        {
            string gui = Path.Combine(LauncherFixture.Out, "GUI");
            string[] pages = Directory.GetFiles(gui, "*.html", SearchOption.AllDirectories);
            foreach (string form in new[] { "MainForm", "NotifyForm", "SettingsForm", "AddEditAccountForm", "CertificateForm" })
                Assert.Contains(Path.Combine(gui, "TORVOVIAPlugin", form, form + ".html"), pages);
            foreach (string form in new[] { "WizardHost", "LastObjectSync", "PublicLink", "SendTo", "ScreenshotForm" })
                Assert.Contains(Path.Combine(gui, "NormeVio", form, form + ".html"), pages);

            Type gateway = Assembly.LoadFrom(Path.Combine(LauncherFixture.Out, "Launcher.exe")).GetType("Launcher.GuiGateway");
            foreach (string page in pages)
                foreach (Match call in Regex.Matches(File.ReadAllText(page), @"\bgw\.(\w+)"))
                    Assert.True(gateway.GetMember(call.Groups[1].Value).Length > 0, Path.GetFileName(page) + ": " + call.Value);
        }
    }
}
