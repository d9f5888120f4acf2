using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using Json;
using Lib;
using Plugin;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The sign-in stand-in (its third user signs in here, apart from AccountServiceTests' users 1
    /// and 2) and the STOMP stand-in, which refuses the session of RefusedSid.
    /// </summary>
    public class StompServersFixture : IDisposable
    {
        public const string Domain = "torvovia.test";
        public const string RefusedSid = "00000009-00000009-refused";
        private readonly Process[] _Processes;

        public StompServersFixture()
        {
            _Processes = new[]
            {
                StandIns.Start("AuthServer.exe other1:- other2:- stomper:secret", "127.0.0.2"),
                StandIns.Start("StompServer.exe --refuse " + RefusedSid, "127.0.0.3"),
            };
        }

        /// <summary>The user hash of the session, the channel of its STOMP subscription.</summary>
        public static string UserHash(string sid)
        {
            using (var client = new WebClient())
            {
                client.Headers.Add("Cookie", "sid=" + sid);
                var answer = JsonConvert.Deserialize<JsonObject>(client.DownloadString("https://" + Domain + "/!hash/"));
                return ((JsonObject)answer["result"])["user"].ToString();
            }
        }

        /// <summary>Pushes a message to the channel; the number of subscriptions that got it.</summary>
        public static int Publish(string channel, string eventType, string message)
        {
            using (var client = new WebClient())
            {
                string answer = client.UploadString("https://stomp-" + Domain + "/publish?channel=" + Uri.EscapeDataString(channel) + "&event-type=" + Uri.EscapeDataString(eventType), message);
                return (int)((JsonNumber)JsonConvert.Deserialize<JsonObject>(answer)["delivered"]).Value;
            }
        }

        /// <summary>Pushes until the channel's subscription is there (the client subscribes after it connects).</summary>
        public static void PublishWhenSubscribed(string channel, string eventType, string message)
        {
            for (int i = 0; i < 60 && Publish(channel, eventType, message) == 0; i++)
                Thread.Sleep(1000);
        }

        public void Dispose()
        {
            foreach (Process process in _Processes)
                StandIns.Stop(process);
        }
    }

    /// <summary>
    /// A page that calls plug-ins as plug-ins call each other (RequestSchema with the ParamsType of
    /// Helpers.GetParameterType) and keeps the events it receives.
    /// </summary>
    public class EventPage : IDisposable
    {
        private readonly ClientWebSocket _Socket = new ClientWebSocket();
        private readonly List<JsonObject> _Events = new List<JsonObject>();

        public EventPage()
        {
            _Socket.ConnectAsync(new Uri("ws://127.0.0.1:8181"), CancellationToken.None).Wait(30000);
        }

        public string GetPlugin(string name)
        {
            return ((JsonObject)Call("", "getPlugin", name, "1.0.0.0", new JsonObject()))["objectID"].ToString();
        }

        public IJsonType Call(string objectId, string method, params object[] parameters)
        {
            var request = new RequestSchema
            {
                method = method,
                type = "call",
                queryID = Guid.NewGuid().ToString(),
                objectID = objectId,
                Params = parameters,
                ParamsType = parameters.Select(p => (object)Helpers.GetParameterType(p)).ToArray(),
            };
            _Socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(JsonConvert.Serialize(request))), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
            while (true)
            {
                JsonObject reply = Receive(60000);
                Assert.NotNull(reply);
                if (reply.ContainsKey("queryId") && reply["queryId"].ToString() == request.queryID)
                    return reply["answer"];
            }
        }

        /// <summary>
        /// The eventInfo (strings unescaped) of the first event of this type whose field has the
        /// value, taking it from the kept events; null if none comes within the time.
        /// </summary>
        public JsonObject WaitEvent(string eventType, string field, string value, int milliseconds = 60000)
        {
            var deadline = DateTime.Now.AddMilliseconds(milliseconds);
            while (true)
            {
                foreach (JsonObject message in _Events)
                {
                    var info = (JsonObject)message["eventInfo"];
                    if (message["eventType"].ToString() == eventType && info.ContainsKey(field) && Field(info, field) == value)
                    {
                        _Events.Remove(message);
                        return info;
                    }
                }
                int left = (int)(deadline - DateTime.Now).TotalMilliseconds;
                if (left <= 0 || Receive(left) == null)
                    return null;
            }
        }

        public static string Field(JsonObject info, string field)
        {
            return Uri.UnescapeDataString(info[field].ToString());
        }

        private readonly byte[] _Buffer = new byte[65536];
        private System.Threading.Tasks.Task<WebSocketReceiveResult> _Pending;
        private readonly MemoryStream _Text = new MemoryStream();

        /// <summary>The next message (an unfinished receive carries over to the next call); null after the time.</summary>
        private JsonObject Receive(int milliseconds)
        {
            while (true)
            {
                if (_Pending == null)
                    _Pending = _Socket.ReceiveAsync(new ArraySegment<byte>(_Buffer), CancellationToken.None);
                if (!_Pending.Wait(milliseconds))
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

    [Collection("Launcher")]
    public class StompTests : IClassFixture<StompServersFixture>
    {
        private static readonly AccountID Stomper = new AccountID(3, StompServersFixture.Domain);

        /// <summary>Signs the third user in anew through AccountService; its SID.</summary>
        private static string SignIn(EventPage page)
        {
            string accounts = page.GetPlugin("AccountService");
            page.Call(accounts, "RemoveAccount", Stomper.ToString());
            page.Call(accounts, "AutentificateByPassword", StompServersFixture.Domain, "stomper", "secret", new JsonObject(), "stomp-signin");
            JsonObject updated = page.WaitEvent("account_updated", "GuiQueryID", "stomp-signin");
            Assert.NotNull(updated);
            Assert.Equal(Stomper.ToString(), EventPage.Field(updated, "AccountID"));
            return EventPage.Field(updated, "Sid");
        }

        [Fact]
        public void PageGetsChannelMessagesAsEventsUntilItUnsubscribes()
        {
            using (var page = new EventPage())
            {
                string sid = SignIn(page);
                string stomp = page.GetPlugin("StompService");
                page.Call(stomp, "MultipleSubscribe", Stomper, sid, new[] { "stomptest.first", "stomptest.second" }, stomp);
                string hash = StompServersFixture.UserHash(sid);

                StompServersFixture.PublishWhenSubscribed(hash, "stomptest.first", "{\"n\":1}");
                JsonObject message = page.WaitEvent("stomptest.first", "AccountID", Stomper.ToString());
                Assert.NotNull(message);
                Assert.Equal("stomptest.first", EventPage.Field(message, "Channel"));
                Assert.Equal("{\\\"n\\\":1}", EventPage.Field(message, "Message"));
                Assert.True(((JsonBoolean)page.Call(stomp, "CheckConnection", Stomper, sid)).Value);

                page.Call(stomp, "Unsubscribe", Stomper, "stomptest.first", stomp);
                Assert.Equal(1, StompServersFixture.Publish(hash, "stomptest.first", "{\"n\":2}"));
                Assert.Equal(1, StompServersFixture.Publish(hash, "stomptest.second", "{\"n\":3}"));
                Assert.NotNull(page.WaitEvent("stomptest.second", "AccountID", Stomper.ToString()));
                Assert.Null(page.WaitEvent("stomptest.first", "AccountID", Stomper.ToString(), 3000));
            }
        }

        /// <summary>What the launcher has written to its log since the length given, once it holds the text (30 s at most).</summary>
        private static string WaitLog(int from, string text)
        {
            string written = "";
            for (int i = 0; i < 30 && !written.Contains(text); i++)
            {
                Thread.Sleep(1000);
                // A new day starts a new log file, shorter than where the old one was read from.
                string log = File.ReadAllText(LogFile);
                written = log.Length >= from ? log.Substring(from) : log;
            }
            return written;
        }

        private static string LogFile
        {
            get { return Path.Combine(LauncherFixture.Out, "Log", DateTime.Now.ToString("yyyy-MM-dd") + ".log"); }
        }

        private static int LogLength
        {
            get { return File.Exists(LogFile) ? File.ReadAllText(LogFile).Length : 0; }
        }

        [Fact]
        public void NotificationOnTheAccountChannelIsShownAndMarkedRead()
        {
            using (var page = new EventPage())
            {
                string hash = StompServersFixture.UserHash(SignIn(page));
                string id = new Lib.Notifications.NotificationID(Stomper, Lib.Notifications.NotificationType.NotificationMessage, "stomptest-1", null).ToString();
                int logged = LogLength;

                StompServersFixture.PublishWhenSubscribed(hash, "notificationcenter.new",
                    "{\"GUID\":\"stomptest-1\",\"Type\":3,\"Count\":1,\"Text\":\"Hello\",\"Date\":\"2026-01-02T03:04:05+03:00\",\"Params\":\"{}\"}");
                Assert.Contains("Уведомление " + id + " добавлено", WaitLog(logged, "Уведомление " + id + " добавлено"));

                StompServersFixture.Publish(hash, "notification.message.read", "{\"GUID\":\"stomptest-1\",\"Type\":3}");
                Assert.Contains("Уведомление " + id + " снято", WaitLog(logged, "Уведомление " + id + " снято"));
            }
        }

        [Fact]
        public void RefusedSessionIsReportedAsNotAuthorized()
        {
            var refused = new AccountID(9, StompServersFixture.Domain);
            int logged = LogLength;
            using (var page = new EventPage())
            {
                string stomp = page.GetPlugin("StompService");
                page.Call(stomp, "Subscribe", refused, StompServersFixture.RefusedSid, "stomptest.first", stomp);
                Assert.False(((JsonBoolean)page.Call(stomp, "CheckConnection", refused, StompServersFixture.RefusedSid)).Value);
            }
            Assert.Contains(refused + " SockJsSocket error Stomp.CloseNotAuthorizedException", WaitLog(logged, "IsUnauthorized401"));
            Assert.Contains("IsUnauthorized401", WaitLog(logged, "IsUnauthorized401"));
        }
    }
}
