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
            for (int i = 0; i < 120 && !Listens(8181); i++)
                Thread.Sleep(500);
        }

        private static bool Listens(int port)
        {
            try
            {
                using (new TcpClient("127.0.0.1", port))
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
    }
}
