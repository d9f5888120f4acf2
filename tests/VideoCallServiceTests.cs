using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using Json;
using Lib;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The sign-in stand-in (its fourth user signs in here; it also records the meeting server's
    /// /webrtc/message and /webrtc/report) and the STOMP stand-in.
    /// </summary>
    public class VideoCallServersFixture : IDisposable
    {
        private readonly Process[] _Processes;

        public VideoCallServersFixture()
        {
            _Processes = new[]
            {
                StandIns.Start("AuthServer.exe other1:- other2:- other3:- caller:secret", "127.0.0.2"),
                StandIns.Start("StompServer.exe", "127.0.0.3"),
            };
        }

        /// <summary>The bodies posted so far to https://torvovia.test/webrtc/(message|report).</summary>
        public static JsonArray Received(string endpoint)
        {
            using (var client = new WebClient())
                return new JsonParser(new StringReader(client.DownloadString("https://" + StompServersFixture.Domain + "/webrtc/" + endpoint)), false).ParseArray();
        }

        public void Dispose()
        {
            // The account signed in here goes first, so that StompService drops its connection
            // rather than reconnecting it (with the next tests' accounts) once the stand-in stops.
            try
            {
                using (var page = new Page())
                    page.Call(page.GetPlugin("AccountService"), "RemoveAccount", new AccountID(4, StompServersFixture.Domain).ToString());
            }
            finally
            {
                foreach (Process process in _Processes)
                    StandIns.Stop(process);
            }
        }
    }

    [Collection("Launcher")]
    public class VideoCallServiceTests : IClassFixture<VideoCallServersFixture>
    {
        private static readonly AccountID Caller = new AccountID(4, StompServersFixture.Domain);

        /// <summary>The number of visible windows of this size (WxH, a pattern) on the display, once it is the one expected (10 s at most).</summary>
        private static int WaitWindows(string size, int expected)
        {
            int count = -1;
            for (int i = 0; i < 20 && count != expected; i++)
            {
                Thread.Sleep(500);
                string output = StandIns.Run("bash", "-c \"for w in $(xdotool search --onlyvisible --name ''); do xdotool getwindowgeometry $w; done\"");
                count = Regex.Matches(output, "Geometry: " + size + "\\b").Count;
            }
            return count;
        }

        private static JsonObject StartCall(Page page, string service, string html)
        {
            return (JsonObject)page.Call(service, "StartCall", new JsonObject { { "html", html }, { "width", 301 }, { "height", 121 } });
        }

        [Fact]
        public void StartCallShowsTheFormAndEndCallClosesIt()
        {
            using (var page = new Page())
            {
                string service = page.GetPlugin("VideoCallService");
                JsonObject call = StartCall(page, service, "<b>" + Guid.NewGuid() + "</b>");
                string id = Page.Field(call, "id");
                Assert.Equal("VideoCallService_" + id, Page.Field(call, "channel"));
                Assert.True(((JsonBoolean)call["owner"]).Value);
                Assert.Equal(1, WaitWindows("301x121", 1));

                page.Call(service, "EndCall", new JsonObject { { "id", id } });
                Assert.Equal(0, WaitWindows("301x121", 0));
            }
        }

        [Fact]
        public void ClosedFormIsForgottenAfterAMinuteAndTheSameCallGetsANewOne()
        {
            using (var page = new Page())
            {
                string service = page.GetPlugin("VideoCallService");
                string html = "<b>" + Guid.NewGuid() + "</b>";
                string id = Page.Field(StartCall(page, service, html), "id");
                page.Call(service, "EndCall", new JsonObject { { "id", id } });
                Assert.False(((JsonBoolean)StartCall(page, service, html)["owner"]).Value);

                Thread.Sleep(62000);
                Assert.True(((JsonBoolean)StartCall(page, service, html)["owner"]).Value);
                page.Call(service, "EndCall", new JsonObject { { "id", id } });
            }
        }

        /// <summary>
        /// Signs the fourth user in anew and pushes an invite on its channel; the get_markup that the
        /// plug-in posts to /webrtc/message (null if none comes within 30 s) and the user hash.
        /// </summary>
        private static JsonObject Invite(Page page, out string hash)
        {
            string accounts = page.GetPlugin("AccountService");
            page.Call(accounts, "RemoveAccount", Caller.ToString());
            page.Call(accounts, "AutentificateByPassword", StompServersFixture.Domain, "caller", "secret", new JsonObject { { "BrowserType", "chrome" } }, "videocall-signin");
            JsonObject updated = page.WaitEvent("account_updated", "GuiQueryID", "videocall-signin");
            Assert.NotNull(updated);
            hash = StompServersFixture.UserHash(Page.Field(updated, "Sid"));
            int before = VideoCallServersFixture.Received("message").Count;

            StompServersFixture.PublishWhenSubscribed(hash, "videocall.common", "{\"_type\":\"invite\",\"_data\":{\"roomId\":\"room-1\"}}",
                () => VideoCallServersFixture.Received("message").Count > before);
            JsonArray received = VideoCallServersFixture.Received("message");
            for (int i = 0; i < 30 && received.Count == before; i++)
            {
                Thread.Sleep(1000);
                received = VideoCallServersFixture.Received("message");
            }
            return received.Count > before ? JsonConvert.Deserialize<JsonObject>(received[before].ToString()) : null;
        }

        [Fact]
        public void InviteOnTheAccountChannelIsAnsweredWithGetMarkup()
        {
            using (var page = new Page())
            {
                string hash;
                JsonObject message = Invite(page, out hash);
                Assert.NotNull(message);
                Assert.Equal("get_markup", message["_type"].ToString());
                Assert.Matches("^[0-9a-f-]{36}$", ((JsonObject)message["_data"])["_requestId"].ToString());
            }
        }

        [Fact]
        public void MarkupOfTheInviteShowsTheCallFormAndCancelClosesIt()
        {
            using (var page = new Page())
            {
                string hash;
                string requestId = ((JsonObject)Invite(page, out hash)["_data"])["_requestId"].ToString();
                int reported = VideoCallServersFixture.Received("report").Count;

                StompServersFixture.Publish(hash, "videocall.common",
                    "{\"_type\":\"markup\",\"_data\":{\"_requestId\":\"" + requestId + "\",\"type\":\"call\",\"markup\":\"<b>Call</b>\"}}");
                Assert.Equal(1, WaitWindows("380x\\d+", 1));
                for (int i = 0; i < 10 && VideoCallServersFixture.Received("report").Count == reported; i++)
                    Thread.Sleep(1000);
                Assert.Contains("notifier_creating_form", VideoCallServersFixture.Received("report")[reported].ToString());

                StompServersFixture.Publish(hash, "videocall.common", "{\"_type\":\"cancel\",\"_data\":{\"roomId\":\"room-1\"}}");
                Assert.Equal(0, WaitWindows("380x\\d+", 0));
            }
        }
    }
}
