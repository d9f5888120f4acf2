using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Json;
using Lib;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The built launcher, started as the README says, for the tests of one collection.
    /// </summary>
    public class LauncherFixture : IDisposable
    {
        public static readonly string Out = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(LauncherFixture).Assembly.Location), "..", "..", "out"));
        private readonly Process _Process;

        public LauncherFixture()
        {
            WaitForPreviousLauncher();
            var start = new ProcessStartInfo(Path.Combine(Out, "Launcher"), "Launcher.exe")
            {
                WorkingDirectory = Out,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.EnvironmentVariables["TEMP"] = Path.GetTempPath();
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            _Process = Process.Start(start);
            _Process.OutputDataReceived += (s, e) => { };
            _Process.ErrorDataReceived += (s, e) => { };
            _Process.BeginOutputReadLine();
            _Process.BeginErrorReadLine();
            for (int i = 0; i < 120 && !Listens("127.0.0.1", 8181); i++)
                Thread.Sleep(500);
        }

        /// <summary>
        /// The launcher of another collection, just killed, is to be gone before this one starts.
        /// </summary>
        public static void WaitForPreviousLauncher()
        {
            for (int i = 0; i < 60 && Process.GetProcessesByName("Launcher").Length > 0; i++)
                Thread.Sleep(500);
        }

        public static bool Listens(string address, int port)
        {
            try
            {
                using (new TcpClient(address, port))
                    return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            if (!_Process.HasExited)
                _Process.Kill();
            _Process.WaitForExit(10000);
        }
    }

    /// <summary>
    /// The stand-in servers and the other programs that the tests start from the output folder.
    /// </summary>
    public static class StandIns
    {
        /// <summary>
        /// Starts `mono arguments` in out/ and waits until it listens on the address.
        /// </summary>
        public static Process Start(string arguments, string address, int port = 443)
        {
            var process = Process.Start(new ProcessStartInfo("mono", arguments)
            {
                WorkingDirectory = LauncherFixture.Out,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            process.OutputDataReceived += (s, e) => { };
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            for (int i = 0; i < 60 && !LauncherFixture.Listens(address, port); i++)
                Thread.Sleep(500);
            return process;
        }

        public static void Stop(Process process)
        {
            if (!process.HasExited)
                process.Kill();
        }

        /// <summary>
        /// Runs the program in out/ (MONO_IOMAP=all, no input) to its end; its standard output.
        /// </summary>
        public static string Run(string program, string arguments)
        {
            var start = new ProcessStartInfo(program, arguments)
            {
                WorkingDirectory = LauncherFixture.Out,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardInput = true,
                StandardOutputEncoding = Encoding.UTF8,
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
    }

    /// <summary>
    /// The windows of the tests' display, through xdotool.
    /// </summary>
    public static class Desktop
    {
        public static string Xdotool(string arguments)
        {
            return StandIns.Run("xdotool", arguments).Trim();
        }

        /// <summary>
        /// The windows with this title (xdotool's search reads WM_NAME, which Mono writes in UTF-8
        /// as Latin-1, so the titles that getwindowname reads are compared here).
        /// </summary>
        public static string[] Windows(string title)
        {
            return Xdotool("search --name .").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(w => Xdotool("getwindowname " + w) == title).ToArray();
        }
    }

    [CollectionDefinition("Launcher")]
    public class LauncherCollection : ICollectionFixture<LauncherFixture> { }

    /// <summary>
    /// A page's WebSocket connection to the launcher: calls with the ParamsType of
    /// Helpers.GetParameterType (as plug-ins call each other; overloaded methods need it) or without
    /// (methods found by name only), and the events that the page receives, kept until taken.
    /// </summary>
    public class Page : IDisposable
    {
        private readonly ClientWebSocket _Socket = new ClientWebSocket();
        private readonly bool _ParamsType;
        private readonly List<JsonObject> _Events = new List<JsonObject>();
        private int _Query;

        public Page() : this(true)
        {
        }

        public Page(bool paramsType)
        {
            _ParamsType = paramsType;
            _Socket.ConnectAsync(new Uri("ws://127.0.0.1:8181"), CancellationToken.None).Wait(30000);
        }

        public WebSocketState State { get { return _Socket.State; } }

        /// <summary>The objectID of the plug-in that getPlugin gives.</summary>
        public string GetPlugin(string name, string version = "1.0.0.0", JsonObject parameters = null)
        {
            return ((JsonObject)Call("", "getPlugin", name, version, parameters ?? new JsonObject()))["objectID"].ToString();
        }

        public IJsonType Call(string objectId, string method, params object[] parameters)
        {
            return CallOn(objectId, method, parameters);
        }

        /// <summary>
        /// Sends a call and gives back the "answer" of the reply with the same queryId.
        /// </summary>
        public IJsonType CallOn(string objectId, string method, params object[] parameters)
        {
            string queryId = "q" + (++_Query);
            var values = new JsonParser(new StringReader(JsonConvert.Serialize(parameters)), false).ParseArray();
            var request = new JsonObject { { "method", method }, { "type", "call" }, { "queryID", queryId }, { "objectID", objectId }, { "Params", values } };
            if (_ParamsType)
            {
                var types = new JsonArray();
                foreach (object parameter in parameters)
                    types.Add(Helpers.GetParameterType(parameter));
                request.Add("ParamsType", types);
            }
            _Socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(JsonConvert.Serialize(request))), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
            while (true)
            {
                JsonObject reply = _Receive(60000);
                Assert.True(reply != null, "no reply from the launcher");
                if (reply.ContainsKey("queryId") && reply["queryId"].ToString() == queryId)
                    return reply["answer"];
            }
        }

        /// <summary>
        /// The eventInfo of the first event of this type whose field, unescaped, has the value (such
        /// as ChannelName pluginsCallbackEvents), taken from the kept events; null if none comes
        /// within the time.
        /// </summary>
        public JsonObject WaitEvent(string eventType, string field, string value, int milliseconds = 60000)
        {
            JsonObject message = _TakeEvent(eventType, milliseconds, info => info.ContainsKey(field) && Field(info, field) == value);
            return message == null ? null : (JsonObject)message["eventInfo"];
        }

        /// <summary>
        /// The next event of this type within the time, or null.
        /// </summary>
        public JsonObject WaitEvent(string eventType, int milliseconds)
        {
            return _TakeEvent(eventType, milliseconds, info => true);
        }

        public static string Field(JsonObject info, string field)
        {
            return Uri.UnescapeDataString(info[field].ToString());
        }

        private JsonObject _TakeEvent(string eventType, int milliseconds, Func<JsonObject, bool> matches)
        {
            var until = DateTime.Now.AddMilliseconds(milliseconds);
            while (true)
            {
                JsonObject message = _Events.FirstOrDefault(m => m["eventType"].ToString() == eventType && matches((JsonObject)m["eventInfo"]));
                if (message != null)
                {
                    _Events.Remove(message);
                    return message;
                }
                int left = (int)(until - DateTime.Now).TotalMilliseconds;
                if (left <= 0 || _Receive(left) == null)
                    return null;
            }
        }

        private Task<WebSocketReceiveResult> _Pending;
        private readonly byte[] _Buffer = new byte[65536];
        private readonly MemoryStream _Text = new MemoryStream();

        /// <summary>The next message (an unfinished receive carries over to the next call); null after the time.</summary>
        private JsonObject _Receive(int milliseconds)
        {
            var until = DateTime.Now.AddMilliseconds(milliseconds);
            while (true)
            {
                if (_Pending == null)
                    _Pending = _Socket.ReceiveAsync(new ArraySegment<byte>(_Buffer), CancellationToken.None);
                int left = (int)(until - DateTime.Now).TotalMilliseconds;
                if (left <= 0 || !_Pending.Wait(left))
                    return null;
                WebSocketReceiveResult result = _Pending.Result;
                _Pending = null;
                _Text.Write(_Buffer, 0, result.Count);
                if (!result.EndOfMessage)
                    continue;
                var message = new JsonParser(new StringReader(Encoding.UTF8.GetString(_Text.ToArray())), false).ParseObject();
                _Text.SetLength(0);
                if (message.ContainsKey("eventType"))
                    _Events.Add(message);
                return message;
            }
        }

        public void Dispose()
        {
            _Socket.Dispose();
        }
    }

    /// <summary>
    /// A page holding one plug-in of its own, which Call, Text and Bool call.
    /// </summary>
    public class HoldingPage : Page
    {
        private readonly string _PluginId;

        public HoldingPage(bool paramsType, string name, string version, JsonObject parameters) : base(paramsType)
        {
            _PluginId = GetPlugin(name, version, parameters);
        }

        public IJsonType Call(string method, params object[] parameters)
        {
            return CallOn(_PluginId, method, parameters);
        }

        /// <summary>The answer's string, unescaped.</summary>
        public string Text(string method, params object[] parameters)
        {
            return Uri.UnescapeDataString(Call(method, parameters).ToString());
        }

        public bool Bool(string method, params object[] parameters)
        {
            return ((JsonBoolean)Call(method, parameters)).Value;
        }
    }

    [Collection("Launcher")]
    public class LauncherTests
    {
        [Fact]
        public void PageConnectsOverWebSocket()
        {
            using (var page = new Page())
                Assert.Equal(WebSocketState.Open, page.State);
        }

        [Fact]
        public void FlashPolicyPortAnswersThePolicy()
        {
            using (var client = new TcpClient("127.0.0.1", 843))
            {
                var stream = client.GetStream();
                var request = Encoding.ASCII.GetBytes("<policy-file-request/>\0");
                stream.Write(request, 0, request.Length);
                var buffer = new byte[4096];
                string answer = Encoding.ASCII.GetString(buffer, 0, stream.Read(buffer, 0, buffer.Length));
                Assert.Contains("<cross-domain-policy>", answer);
                Assert.EndsWith("\0", answer);
            }
        }

        [Fact]
        public void PageGetsCallsAndReleasesAPlugin()
        {
            using (var page = new Page())
            {
                string id = ((JsonObject)page.Call("", "getPlugin", "MachineNameGetter", "1.0.0.0", new JsonObject()))["objectID"].ToString();
                Assert.Equal(Environment.MachineName, Uri.UnescapeDataString(page.Call(id, "getMachineName").ToString()));
                Assert.Equal(File.ReadAllText(Path.Combine(LauncherFixture.Out, "hasfirstrun")), page.Call(id, "getInstallId").ToString());
                page.Call("", "releasePlugin", id);
                Assert.Equal("EXTENSION_MISSED_ERROR", ((JsonObject)page.Call(id, "getMachineName"))["errorType"].ToString());
            }
        }

        [Fact]
        public void UnknownMethodAndUnknownPluginAnswerTheirErrors()
        {
            using (var page = new Page())
            {
                string id = ((JsonObject)page.Call("", "getPlugin", "MachineNameGetter", "1.0.0.0", new JsonObject()))["objectID"].ToString();
                Assert.Equal("METHOD_NOT_FOUND", ((JsonObject)page.Call(id, "noSuchMethod"))["errorType"].ToString());
                Assert.Equal("METHOD_NOT_FOUND", ((JsonObject)page.Call("", "noSuchCoreMethod"))["errorType"].ToString());
                Assert.Equal("PLUGIN_NOT_FOUND", ((JsonObject)page.Call("", "getPlugin", "NoSuchPlugin", "1.0.0.0", new JsonObject()))["errorType"].ToString());
            }
        }

        [Fact]
        public void GlobalSettingsAnswerEveryTimeAndSaveTheScreenshotKeys()
        {
            using (var first = new Page())
            using (var second = new Page())
            {
                var settings = (JsonObject)first.Call("", "getGlobalSettings");
                var again = (JsonObject)second.Call("", "getGlobalSettings");
                Assert.Equal("GlobalSettings", again["name"].ToString());
                Assert.Equal(settings["UPDATE_URL"].ToString(), again["UPDATE_URL"].ToString());
                first.Call("", "setGlobalSettings", new JsonObject { { "UPDATE_TIMEOUT", ((JsonNumber)settings["UPDATE_TIMEOUT"]).Value } });
            }
            var saved = (JsonObject)new JsonParser(new StringReader(File.ReadAllText(Path.Combine(LauncherFixture.Out, "settings.json"))), false).ParseObject()["SCREENSHOTSETTINGS"];
            Assert.True(saved.ContainsKey("UseScreenshot"));
            Assert.False(saved.ContainsKey("name"));
        }

        [Fact]
        public void NamedPipeCarriesTheSameCallsFromAnotherProcess()
        {
            string script = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".csx");
            File.WriteAllText(script, @"
var c = new NamedPipe.NamedPipesClient();
var r = c.Send(Json.JsonConvert.Serialize(new Json.JsonObject { { ""method"", ""getPlugin"" }, { ""type"", ""call"" }, { ""queryID"", ""1"" },
    { ""objectID"", """" }, { ""Params"", new Json.JsonArray { ""MachineNameGetter"", ""1.0.0.0"" } } }), 60000);
var id = System.Text.RegularExpressions.Regex.Match(r, ""\""objectID\"":\""([^\""]+)"").Groups[1].Value;
System.Console.WriteLine(c.Send(Json.JsonConvert.Serialize(new Json.JsonObject { { ""method"", ""getMachineName"" }, { ""type"", ""call"" },
    { ""queryID"", ""2"" }, { ""objectID"", id }, { ""Params"", new Json.JsonArray() } }), 60000));
");
            string output = StandIns.Run("csharp", "-r:NamedPipe.dll -r:Lib.dll " + script);
            var reply = new JsonParser(new StringReader(output.Trim()), false).ParseObject();
            Assert.Equal("2", reply["queryId"].ToString());
            Assert.Equal(Environment.MachineName, Uri.UnescapeDataString(reply["answer"].ToString()));
        }
    }
}
