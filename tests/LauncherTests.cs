using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using Json;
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
            // The launcher of another collection, just killed, is to be gone before this one starts.
            for (int i = 0; i < 60 && Process.GetProcessesByName("Launcher").Length > 0; i++)
                Thread.Sleep(500);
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
    /// The stand-in servers the tests start from the output folder.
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
    }

    [CollectionDefinition("Launcher")]
    public class LauncherCollection : ICollectionFixture<LauncherFixture> { }

    /// <summary>
    /// A page's WebSocket connection to the launcher.
    /// </summary>
    public class Page : IDisposable
    {
        private readonly ClientWebSocket _Socket = new ClientWebSocket();
        private int _Query;

        public Page()
        {
            _Socket.ConnectAsync(new Uri("ws://127.0.0.1:8181"), CancellationToken.None).Wait(30000);
        }

        public WebSocketState State { get { return _Socket.State; } }

        /// <summary>
        /// Sends a call and gives back the "answer" of the reply with the same queryId.
        /// </summary>
        public IJsonType Call(string objectId, string method, params object[] parameters)
        {
            string queryId = "q" + (++_Query);
            var request = new JsonObject { { "method", method }, { "type", "call" }, { "queryID", queryId }, { "objectID", objectId } };
            var array = new JsonArray();
            foreach (object parameter in parameters)
                array.Add(parameter is string ? new JsonString((string)parameter) : (IJsonType)parameter);
            request.Add("Params", array);
            request.Add("ParamsType", new JsonArray());
            _Socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(JsonConvert.Serialize(request))), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
            while (true)
            {
                var reply = new JsonParser(new StringReader(Receive()), false).ParseObject();
                if (reply["queryId"].ToString() == queryId)
                    return reply["answer"];
            }
        }

        private string Receive()
        {
            var buffer = new byte[65536];
            var text = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                var receive = _Socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                Assert.True(receive.Wait(60000), "no reply from the launcher");
                result = receive.Result;
                text.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);
            return Encoding.UTF8.GetString(text.ToArray());
        }

        public void Dispose()
        {
            _Socket.Dispose();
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
            var client = Process.Start(new ProcessStartInfo("csharp", "-r:NamedPipe.dll -r:Lib.dll " + script)
            {
                WorkingDirectory = LauncherFixture.Out,
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            string output = client.StandardOutput.ReadToEnd();
            client.WaitForExit();
            var reply = new JsonParser(new StringReader(output.Trim()), false).ParseObject();
            Assert.Equal("2", reply["queryId"].ToString());
            Assert.Equal(Environment.MachineName, Uri.UnescapeDataString(reply["answer"].ToString()));
        }
    }
}
