using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Json;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The built ChromeNmhTransport, started as a browser starts its native-messaging host.
    /// </summary>
    public class NmhHost : IDisposable
    {
        private readonly Process _Process;

        public NmhHost()
        {
            var start = new ProcessStartInfo("mono", "ChromeNmhTransport.exe")
            {
                WorkingDirectory = LauncherFixture.Out,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            _Process = Process.Start(start);
        }

        public void Write(byte[] bytes)
        {
            _Process.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
            _Process.StandardInput.BaseStream.Flush();
        }

        public void Send(int tabId, string cmd, string data)
        {
            byte[] body = Encoding.UTF8.GetBytes(JsonConvert.Serialize(new JsonObject { { "tab_id", tabId }, { "id", 1 }, { "cmd", cmd }, { "data", data } }));
            Write(BitConverter.GetBytes(body.Length));
            Write(body);
        }

        public JsonObject Receive()
        {
            var read = Task.Run(() =>
            {
                byte[] head = ReadExactly(4);
                return Encoding.UTF8.GetString(ReadExactly(BitConverter.ToInt32(head, 0)));
            });
            Assert.True(read.Wait(60000), "no answer from the host");
            return new JsonParser(new StringReader(read.Result), false).ParseObject();
        }

        /// <summary>
        /// Sends a page's call on the tab's socket and gives back the "answer" of the launcher's reply.
        /// </summary>
        public IJsonType Call(int tabId, string objectId, string method, params IJsonType[] parameters)
        {
            var array = new JsonArray();
            foreach (IJsonType parameter in parameters)
                array.Add(parameter);
            var request = new JsonObject { { "method", method }, { "type", "call" }, { "queryID", method }, { "objectID", objectId }, { "Params", array } };
            Send(tabId, "message", JsonConvert.Serialize(request));
            JsonObject answer = Receive();
            Assert.Equal("message", answer["cmd"].ToString());
            return new JsonParser(new StringReader(answer["data"].ToString()), false).ParseObject()["answer"];
        }

        private byte[] ReadExactly(int count)
        {
            var bytes = new byte[count];
            for (int got = 0, read; got < count; got += read)
                if ((read = _Process.StandardOutput.BaseStream.Read(bytes, got, count - got)) <= 0)
                    throw new EndOfStreamException();
            return bytes;
        }

        public bool ExitsWhenInputCloses()
        {
            _Process.StandardInput.Close();
            return _Process.WaitForExit(30000);
        }

        public void Dispose()
        {
            if (!_Process.HasExited)
                _Process.Kill();
        }
    }

    [Collection("Launcher")]
    public class ChromeNmhTests
    {
        [Fact]
        public void TabConnectsCallsTheLauncherAndDisconnects()
        {
            using (var host = new NmhHost())
            {
                host.Send(1, "connect", "ws://127.0.0.1:8181");
                Assert.Equal("connect", host.Receive()["cmd"].ToString());
                string id = ((JsonObject)host.Call(1, "", "getPlugin", new JsonString("MachineNameGetter"), new JsonString("1.0.0.0"), new JsonObject()))["objectID"].ToString();
                Assert.Equal(Environment.MachineName, Uri.UnescapeDataString(host.Call(1, id, "getMachineName").ToString()));
                host.Send(1, "disconnect", "");
                Assert.Equal("disconnect", host.Receive()["cmd"].ToString());
                // Two tabs still waiting for a server's handshake both close on one disconnect for every tab.
                var silent = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
                silent.Start();
                host.Send(3, "connect", "ws://127.0.0.1:" + ((System.Net.IPEndPoint)silent.LocalEndpoint).Port);
                host.Send(4, "connect", "ws://127.0.0.1:" + ((System.Net.IPEndPoint)silent.LocalEndpoint).Port);
                System.Threading.Thread.Sleep(2000);
                host.Send(-1, "disconnect", "");
                Assert.Equal("disconnect", host.Receive()["cmd"].ToString());
                Assert.Equal("disconnect", host.Receive()["cmd"].ToString());
                silent.Stop();
                Assert.True(host.ExitsWhenInputCloses());
            }
        }

        [Fact]
        public void HeaderSplitAcrossWritesAndMalformedFrameKeepTheStreamInStep()
        {
            using (var host = new NmhHost())
            {
                byte[] junk = Encoding.UTF8.GetBytes("not json");
                host.Write(BitConverter.GetBytes(junk.Length));
                host.Write(junk);
                byte[] body = Encoding.UTF8.GetBytes("{\"tab_id\":2,\"id\":1,\"cmd\":\"connect\",\"data\":\"ws://127.0.0.1:1\"}");
                byte[] head = BitConverter.GetBytes(body.Length);
                host.Write(new[] { head[0], head[1] });
                System.Threading.Thread.Sleep(500);
                host.Write(new[] { head[2], head[3] });
                host.Write(body);
                JsonObject answer = host.Receive();
                Assert.Equal("2", answer["tab_id"].ToString());
                Assert.Equal("error", answer["cmd"].ToString());
            }
        }
    }
}
