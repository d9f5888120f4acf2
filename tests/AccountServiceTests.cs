using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using Json;
using Lib;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The sign-in stand-in (out/AuthServer.exe) with two users, for the tests of AccountService.
    /// </summary>
    public class AuthServerFixture : IDisposable
    {
        public const string Domain = "torvovia.test";
        private readonly Process _Process;

        public AuthServerFixture() : this("tester1:secret1 tester2:secret2")
        {
        }

        /// <summary>The stand-in started with these users and certificates.</summary>
        internal AuthServerFixture(string arguments)
        {
            _Process = StandIns.Start("AuthServer.exe " + arguments, "127.0.0.2");
        }

        public void Dispose()
        {
            StandIns.Stop(_Process);
        }
    }

    /// <summary>
    /// A page holding AccountService: calls with ParamsType (its methods are overloaded) and the
    /// events the service sends to the page.
    /// </summary>
    public class AccountPage : HoldingPage
    {
        public AccountPage() : base(true, "AccountService", "1.0.0.0", new JsonObject())
        {
        }
    }

    [Collection("Launcher")]
    public class AccountServiceTests : IClassFixture<AuthServerFixture>
    {
        private static string Id(int userId)
        {
            return new AccountID((uint)userId, AuthServerFixture.Domain).ToString();
        }

        private static JsonObject[] Accounts(AccountPage page)
        {
            return ((JsonArray)((JsonObject)page.Call("GetAccounts"))["array"]).Cast<JsonObject>().ToArray();
        }

        private static string Field(JsonObject info, string field)
        {
            return Uri.UnescapeDataString(info[field].ToString());
        }

        [Fact]
        public void PageSignsInByPasswordAndGetsTheAccountWithItsSid()
        {
            using (var page = new AccountPage())
            {
                page.Call("RemoveAccount", Id(1));
                page.Call("AutentificateByPassword", AuthServerFixture.Domain, "tester1", "secret1", new JsonObject(), "signin-1");
                JsonObject updated = page.WaitEvent("account_updated", "GuiQueryID", "signin-1");
                Assert.Equal("AccountCreated", Field(updated, "Action"));
                Assert.Equal("Password", Field(updated, "LoginType"));
                Assert.Equal(Id(1), Field(updated, "AccountID"));

                JsonObject account = Accounts(page).Single(a => Field(a, "AccountID") == Id(1));
                Assert.Equal(1u, Sid.GetUid(Field(account, "Sid")));
                Assert.Equal("tester1", Field(account, "Login"));
            }
        }

        [Fact]
        public void WrongPasswordAnswersTheSignInError()
        {
            using (var page = new AccountPage())
            {
                page.Call("AutentificateByPassword", AuthServerFixture.Domain, "tester1", "wrong", new JsonObject(), "signin-wrong");
                JsonObject error = page.WaitEvent("account_error", "GuiQueryID", "signin-wrong");
                Assert.Equal(AccountErrorExceptionType.BLResponseBadLoginPassword.ToString(), Field(error, "AccountErrorExceptionType"));
            }
        }

        [Fact]
        public void RemoveAccountRemovesTheAccount()
        {
            using (var page = new AccountPage())
            {
                page.Call("AutentificateByPassword", AuthServerFixture.Domain, "tester2", "secret2", new JsonObject(), "signin-2");
                page.WaitEvent("account_updated", "GuiQueryID", "signin-2");
                Assert.Contains(Accounts(page), a => Field(a, "AccountID") == Id(2));

                page.Call("RemoveAccount", Id(2));
                page.WaitEvent("account_removed", "AccountID", Id(2));
                Assert.DoesNotContain(Accounts(page), a => Field(a, "AccountID") == Id(2));
            }
        }

        /// <summary>
        /// A password account is saved with its sign-in type and login and read back as a password
        /// account (the stored credentials of SaveSettings, as _LoadSettings parses them).
        /// </summary>
        [Fact]
        public void SavedPasswordCredentialsReadBackAsPassword()
        {
            Assembly plugin = Assembly.LoadFrom(Directory.GetFiles(Path.Combine(LauncherFixture.Out, "extensions"), "AccountService.dll", SearchOption.AllDirectories).Single());
            Type credentialsType = plugin.GetType("Plugin.AccountService.Support.AccountCredentials");
            Type passwordType = plugin.GetType("Plugin.AccountService.Support.PasswordCredentials");
            Type serviceType = plugin.GetType("Plugin.AccountService.AccountService");
            object service = Activator.CreateInstance(serviceType, new JsonObject());
            object credentials = Activator.CreateInstance(credentialsType, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
                new object[] { "uak", new Sid("00000001-00000001-x"), Activator.CreateInstance(passwordType, "tester1") }, null);

            const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
            string xid = (string)serviceType.GetMethod("_EncryptSerializeCredentials", Private).Invoke(service, new[] { credentials });
            object loaded = serviceType.GetMethod("_DecryptDeserializeCredentials", Private).Invoke(service, new object[] { xid });

            Assert.Equal(AuthType.Password, credentialsType.GetProperty("AuthType").GetValue(loaded));
            object login = credentialsType.GetProperty("PasswordInfo").GetValue(loaded);
            Assert.Equal("tester1", passwordType.GetMethod("GetLogin").Invoke(login, null));
        }
    }
}
