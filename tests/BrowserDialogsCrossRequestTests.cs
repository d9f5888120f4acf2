using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Json;
using Lib;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    /// <summary>
    /// For the plug-ins BrowserManager, CrossRequest and Dialogs: the echo site on CrossRequest's
    /// whitelist (out/CrossRequestSite.exe, test-oper-app4), and two browsers in Mono's registry,
    /// scripts that record their arguments in "&lt;script&gt;.args"; the http command names the
    /// Chrome one, without ".exe".
    /// </summary>
    public class BrowsersAndSiteFixture : IDisposable
    {
        private const string Clients = @"SOFTWARE\Clients\StartMenuInternet\";
        private const string HttpCommand = @"http\shell\open\command";
        public readonly string Firefox;
        public readonly string Chrome;
        private readonly string _Dir = Path.Combine(Path.GetTempPath(), "browsers-" + Guid.NewGuid().ToString("N"));
        private readonly object _HttpCommandBefore;
        private readonly Process _Site;

        public BrowsersAndSiteFixture()
        {
            Directory.CreateDirectory(_Dir);
            Firefox = _Browser("LauncherTestFirefox", "Mozilla Firefox");
            Chrome = _Browser("LauncherTestChrome", "Google Chrome");
            using (RegistryKey command = Registry.ClassesRoot.CreateSubKey(HttpCommand))
            {
                _HttpCommandBefore = command.GetValue(null);
                command.SetValue(null, Chrome);
            }

            _Site = StandIns.Start("CrossRequestSite.exe", "127.0.0.8");
        }

        private string _Browser(string key, string name)
        {
            string script = Path.Combine(_Dir, key);
            File.WriteAllText(script, "#!/bin/sh\nprintf '%s\\n' \"$@\" >> \"$0.args\"\n");
            Process.Start("chmod", "+x " + script).WaitForExit();
            using (RegistryKey browser = Registry.CurrentUser.CreateSubKey(Clients + key))
            {
                browser.SetValue(null, name);
                using (RegistryKey command = browser.CreateSubKey(@"shell\open\command"))
                    command.SetValue(null, script);
            }
            return script;
        }

        /// <summary>
        /// The arguments that the browser got, one a line; waits for them.
        /// </summary>
        public static string[] Arguments(string browser)
        {
            for (int i = 0; i < 40 && !File.Exists(browser + ".args"); i++)
                Thread.Sleep(500);
            return File.ReadAllLines(browser + ".args");
        }

        public void Dispose()
        {
            StandIns.Stop(_Site);
            Registry.CurrentUser.DeleteSubKeyTree(Clients + "LauncherTestFirefox", false);
            Registry.CurrentUser.DeleteSubKeyTree(Clients + "LauncherTestChrome", false);
            using (RegistryKey command = Registry.ClassesRoot.CreateSubKey(HttpCommand))
            {
                if (_HttpCommandBefore == null)
                    command.DeleteValue("", false);
                else
                    command.SetValue(null, _HttpCommandBefore);
            }
            Directory.Delete(_Dir, true);
        }
    }

    [Collection("Launcher")]
    public class BrowserDialogsCrossRequestTests : IClassFixture<BrowsersAndSiteFixture>, IClassFixture<AuthServerFixture>
    {
        private const string DialogTitle = "Выберите файл";
        private readonly BrowsersAndSiteFixture _Fixture;

        public BrowserDialogsCrossRequestTests(BrowsersAndSiteFixture fixture)
        {
            _Fixture = fixture;
        }

        private static string Text(IJsonType value)
        {
            return Uri.UnescapeDataString(value.ToString());
        }

        private static JsonObject[] Browsers(Page page, string id)
        {
            return ((JsonArray)((JsonObject)page.Call(id, "GetBrowserList"))["array"]).Cast<JsonObject>().ToArray();
        }

        [Fact]
        public void BrowserManagerListsTheBrowsersOfTheRegistry()
        {
            using (var page = new Page())
            {
                string id = page.GetPlugin("BrowserManager");
                JsonObject firefox = Browsers(page, id).Single(b => Text(b["Path"]) == _Fixture.Firefox);
                Assert.Equal("Mozilla Firefox", Text(firefox["FullName"]));
                Assert.Equal(SupportedBrowsersTypes.FIREFOX.ToString(), Text(firefox["Type"]));
            }
        }

        [Theory]
        [InlineData("Mozilla/5.0 (Windows NT 10.0; Win64; x64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/120.0.0.0 Safari/537.36", SupportedBrowsersTypes.CHROME)]
        [InlineData("Mozilla/5.0 (Windows NT 10.0; Win64; x64; rv:120.0) Gecko/20100101 Firefox/120.0", SupportedBrowsersTypes.FIREFOX)]
        [InlineData("Mozilla/5.0 (Windows NT 10.0; Win64; x64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/120.0.0.0 Safari/537.36 OPR/106.0.0.0", SupportedBrowsersTypes.OPERA)]
        public void BrowserManagerClassifiesAUserAgent(string userAgent, SupportedBrowsersTypes type)
        {
            using (var page = new Page())
            {
                string id = page.GetPlugin("BrowserManager");
                Assert.Equal(type.ToString(), Text(page.Call(id, "GetSupportedBrowserType", "", userAgent)));
            }
        }

        /// <summary>
        /// The http command of the registry names a program without ".exe": it is the default
        /// browser, and only it.
        /// </summary>
        [Fact]
        public void DefaultBrowserIsTheOneThatTheHttpCommandNames()
        {
            using (var page = new Page())
            {
                string id = page.GetPlugin("BrowserManager");
                Assert.Equal(_Fixture.Chrome, Text(((JsonObject)page.Call(id, "GetDefaultBrowser"))["Path"]));
                JsonObject firefox = Browsers(page, id).Single(b => Text(b["Path"]) == _Fixture.Firefox);
                Assert.Equal("false", firefox["IsDefault"].ToString());
            }
        }

        /// <summary>
        /// An account of the sign-in stand-in whose browser is of this type (Options.BrowserType, in
        /// lower case as AccountService stores it); the page holds AccountService.
        /// </summary>
        private static AccountID SignIn(Page page, string browserType)
        {
            var account = new AccountID(1, AuthServerFixture.Domain);
            string service = page.GetPlugin("AccountService");
            page.Call(service, "RemoveAccount", account.ToString());
            string query = "browser-" + browserType;
            page.Call(service, "AutentificateByPassword", AuthServerFixture.Domain, "tester1", "secret1", new JsonObject { { "BrowserType", browserType } }, query);
            while (Text(((JsonObject)page.WaitEvent("account_updated", 30000)["eventInfo"])["GuiQueryID"]) != query)
            {
            }
            return account;
        }

        [Fact]
        public void OpenUrlByAccountStartsTheAccountsBrowser()
        {
            using (var page = new Page())
            {
                AccountID account = SignIn(page, "firefox");
                string id = page.GetPlugin("BrowserManager");
                page.Call(id, "OpenUrlByAccount", "https://torvovia.test/page", account);
                string url = BrowsersAndSiteFixture.Arguments(_Fixture.Firefox).Last();
                Assert.StartsWith("https://torvovia.test/page?user_id=", url);
                Assert.Contains("#scheme-user-id=", url);
            }
        }

        [Fact]
        public void OpenAccountOpensTheSiteWithATicket()
        {
            using (var page = new Page())
            {
                AccountID account = SignIn(page, "chrome");
                string id = page.GetPlugin("BrowserManager");
                page.Call(id, "OpenAccount", account);
                Assert.StartsWith("https://torvovia.test/?ticket=", BrowsersAndSiteFixture.Arguments(_Fixture.Chrome).Last());
            }
        }

        [Fact]
        public void CrossRequestSendsAGetAndAPostToTheSite()
        {
            using (var page = new Page())
            {
                string id = page.GetPlugin("CrossRequest");
                foreach (string method in new[] { "GET", "POST" })
                {
                    var request = new JsonObject
                    {
                        { "URL", "https://test-oper-app4/echo?x=1" }, { "Метод", method }, { "Заголовки", "X-Test: 1\r\nContent-Type: text/plain" },
                        { "Cookie", "a=1" }, { "Данные", Convert.ToBase64String(Encoding.UTF8.GetBytes("данные")) },
                    };
                    var answer = JsonConvert.Deserialize<JsonObject>(Text(page.Call(id, "sendRequest", JsonConvert.Serialize(request), true)));
                    Assert.Equal("200", answer["Статус"].ToString());
                    Assert.Contains("X-Echo-Method:" + method + "\r\n", answer["Заголовки"].ToString());
                    string echo = Encoding.UTF8.GetString(Convert.FromBase64String(answer["Данные"].ToString()));
                    Assert.StartsWith(method + " /echo?x=1 HTTP/1.1\r\n", echo);
                    Assert.Contains("\r\nX-Test: 1\r\n", echo);
                    Assert.Contains("\r\nCookie: a=1\r\n", echo);
                    if (method == "POST")
                        Assert.EndsWith("\r\n\r\nданные", echo);
                }
            }
        }

        [Theory]
        [InlineData("https://example.com/")]
        [InlineData("https://nottest-oper-app4/")]
        [InlineData("https://test-oper-app4.example.com/")]
        public void CrossRequestRefusesADomainOffItsWhitelist(string url)
        {
            using (var page = new Page())
            {
                string id = page.GetPlugin("CrossRequest");
                var request = new JsonObject { { "URL", url }, { "Метод", "GET" }, { "Заголовки", "" }, { "Cookie", "" }, { "Данные", "" } };
                var answer = (JsonObject)page.Call(id, "sendRequest", JsonConvert.Serialize(request), true);
                Assert.Equal("CROSS_REQUEST_HOST_DENIED", answer["errorType"].ToString());
            }
        }

        private static string WaitDialog()
        {
            for (int i = 0; i < 60; i++)
            {
                string[] dialogs = Desktop.Windows(DialogTitle);
                if (dialogs.Length > 0)
                    return dialogs.Single();
                Thread.Sleep(500);
            }
            throw new TimeoutException("no file dialog");
        }

        private static void Keys(string dialog, string keys)
        {
            Desktop.Xdotool("windowfocus --sync " + dialog);
            Desktop.Xdotool(keys);
        }

        private static JsonArray Result(JsonObject message)
        {
            JsonObject call = new JsonParser(new StringReader(((JsonObject)message["eventInfo"])["Answer"].ToString()), false).ParseObject();
            return (JsonArray)((JsonObject)((JsonObject)call["data"])["data"])["array"];
        }

        [Fact]
        public void DialogsSendsTheChosenFileToThePage()
        {
            string file = Path.Combine(Path.GetTempPath(), "chosen-" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(file, "");
            using (var page = new Page())
            {
                string id = page.GetPlugin("Dialogs");
                string guid = Text(page.Call(id, "openFileDialog", false));
                Keys(WaitDialog(), "type --delay 30 " + file);
                Desktop.Xdotool("key Return");

                JsonArray result = Result(page.WaitEvent("openFileDialogResult", 30000));
                Assert.Equal(guid, Text(result[0]));
                Assert.Equal(new[] { file }, ((JsonArray)((JsonObject)result[1])["array"]).Select(Text));
            }
            File.Delete(file);
        }

        [Fact]
        public void CancelledDialogSendsNoResult()
        {
            using (var page = new Page())
            {
                string id = page.GetPlugin("Dialogs");
                page.Call(id, "openFileDialog", new[] { "txt" }, false);
                Keys(WaitDialog(), "key Escape");
                Assert.Null(page.WaitEvent("openFileDialogResult", 5000));
                Assert.Empty(Desktop.Windows(DialogTitle));
            }
        }

        /// <summary>
        /// A second openFileDialog while one is open raises that one (Helpers.SetWindowTop) and shows
        /// no other; the chosen file goes to the first.
        /// </summary>
        [Fact]
        public void SecondDialogRaisesTheOpenOne()
        {
            using (var page = new Page())
            {
                string id = page.GetPlugin("Dialogs");
                string first = Text(page.Call(id, "openFileDialog", false));
                string dialog = WaitDialog();
                page.Call(id, "openFileDialog", true);
                Thread.Sleep(2000);
                Assert.Equal(new[] { dialog }, Desktop.Windows(DialogTitle));

                Keys(dialog, "type --delay 30 " + LauncherFixture.Out + "/Lib.dll");
                Desktop.Xdotool("key Return");
                Assert.Equal(first, Text(Result(page.WaitEvent("openFileDialogResult", 30000))[0]));
            }
        }
    }
}
