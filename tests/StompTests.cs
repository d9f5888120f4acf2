using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Json;
using Lib;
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

        /// <summary>
        /// Pushes until the channel's subscription is there (the client subscribes after it connects)
        /// and, when arrived is given, until it holds within 5 s: the session of a previous sign-in may
        /// still be closing on the server and take the message unread.
        /// </summary>
        public static void PublishWhenSubscribed(string channel, string eventType, string message, Func<bool> arrived = null)
        {
            for (int i = 0; i < 60; i++)
            {
                if (Publish(channel, eventType, message) > 0 && (arrived == null || DiskFixture.Wait(arrived, 5)))
                    return;
                Thread.Sleep(1000);
            }
        }

        public void Dispose()
        {
            foreach (Process process in _Processes)
                StandIns.Stop(process);
        }
    }

    [Collection("Launcher")]
    public class StompTests : IClassFixture<StompServersFixture>
    {
        private static readonly AccountID Stomper = new AccountID(3, StompServersFixture.Domain);

        /// <summary>Signs the third user in anew through AccountService; its SID.</summary>
        private static string SignIn(Page page)
        {
            string accounts = page.GetPlugin("AccountService");
            page.Call(accounts, "RemoveAccount", Stomper.ToString());
            page.Call(accounts, "AutentificateByPassword", StompServersFixture.Domain, "stomper", "secret", new JsonObject(), "stomp-signin");
            JsonObject updated = page.WaitEvent("account_updated", "GuiQueryID", "stomp-signin");
            Assert.NotNull(updated);
            Assert.Equal(Stomper.ToString(), Page.Field(updated, "AccountID"));
            return Page.Field(updated, "Sid");
        }

        [Fact]
        public void PageGetsChannelMessagesAsEventsUntilItUnsubscribes()
        {
            using (var page = new Page())
            {
                string sid = SignIn(page);
                string stomp = page.GetPlugin("StompService");
                page.Call(stomp, "MultipleSubscribe", Stomper, sid, new[] { "stomptest.first", "stomptest.second" }, stomp);
                string hash = StompServersFixture.UserHash(sid);

                StompServersFixture.PublishWhenSubscribed(hash, "stomptest.first", "{\"n\":1}");
                JsonObject message = page.WaitEvent("stomptest.first", "AccountID", Stomper.ToString());
                Assert.NotNull(message);
                Assert.Equal("stomptest.first", Page.Field(message, "Channel"));
                Assert.Equal("{\\\"n\\\":1}", Page.Field(message, "Message"));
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
                written = LogSince(from);
            }
            return written;
        }

        /// <summary>What the launcher has written to its log since the length given.</summary>
        private static string LogSince(int from)
        {
            // A new day starts a new log file, shorter than where the old one was read from.
            string log = File.ReadAllText(LogFile);
            return log.Length >= from ? log.Substring(from) : log;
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
            using (var page = new Page())
            {
                string hash = StompServersFixture.UserHash(SignIn(page));
                string id = new Lib.Notifications.NotificationID(Stomper, Lib.Notifications.NotificationType.NotificationMessage, "stomptest-1", null).ToString();
                int logged = LogLength;

                string added = "Уведомление " + id + " добавлено";
                StompServersFixture.PublishWhenSubscribed(hash, "notificationcenter.new",
                    "{\"GUID\":\"stomptest-1\",\"Type\":3,\"Count\":1,\"Text\":\"Hello\",\"Date\":\"2026-01-02T03:04:05+03:00\",\"Params\":\"{}\"}",
                    () => LogSince(logged).Contains(added));
                Assert.Contains(added, WaitLog(logged, added));

                StompServersFixture.Publish(hash, "notification.message.read", "{\"GUID\":\"stomptest-1\",\"Type\":3}");
                Assert.Contains("Уведомление " + id + " снято", WaitLog(logged, "Уведомление " + id + " снято"));
            }
        }

        [Fact]
        public void RefusedSessionIsReportedAsNotAuthorized()
        {
            var refused = new AccountID(9, StompServersFixture.Domain);
            int logged = LogLength;
            using (var page = new Page())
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
