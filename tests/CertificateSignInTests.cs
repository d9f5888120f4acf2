using System;
using System.IO;
using System.Linq;
using Json;
using Lib;
using Xunit;

namespace Tests
{
    /// <summary>
    /// AccountService signs in by a certificate of AltaLia's key containers against the sign-in
    /// stand-in, started here with that certificate once it is made.
    /// </summary>
    [Collection("Launcher")]
    public class CertificateSignInTests
    {
        [Fact]
        public void PageSignsInByCertificateAndGetsTheAccount()
        {
            string container = "signin-test-" + Guid.NewGuid().ToString("N");
            string file = Path.Combine(Path.GetTempPath(), container + ".der");
            string id = new AccountID(1, AuthServerFixture.Domain).ToString();
            using (var crypto = new CryptoPage())
            {
                try
                {
                    string cert = crypto.NewContainer(container, "Вход по сертификату");
                    File.WriteAllBytes(file, Convert.FromBase64String(Uri.UnescapeDataString(crypto.CallOn(cert, "Store").ToString())));
                    using (new AuthServerFixture("holder:- cert:" + file + "=holder"))
                    using (var page = new AccountPage())
                    {
                        page.Call("RemoveAccount", id);
                        page.Call("AutentificateByCertificate", AuthServerFixture.Domain, container, new JsonObject(), "signin-cert");
                        JsonObject updated = page.WaitEvent("account_updated", "GuiQueryID", "signin-cert");
                        Assert.Equal("Certificate", Uri.UnescapeDataString(updated["LoginType"].ToString()));

                        JsonObject account = ((JsonArray)((JsonObject)page.Call("GetAccounts"))["array"]).Cast<JsonObject>()
                            .Single(a => Uri.UnescapeDataString(a["AccountID"].ToString()) == id);
                        Assert.Equal(1u, Sid.GetUid(Uri.UnescapeDataString(account["Sid"].ToString())));
                        page.Call("RemoveAccount", id);
                    }
                }
                finally
                {
                    crypto.Call("DestroyContainer", container);
                    File.Delete(file);
                }
            }
        }
    }
}
