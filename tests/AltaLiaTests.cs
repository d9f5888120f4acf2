using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using Json;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The timestamp stand-in (out/TspServer.exe) that AltaLia asks when it signs.
    /// </summary>
    public class TspServerFixture : IDisposable
    {
        private readonly Process _Process;

        public TspServerFixture()
        {
            _Process = StandIns.Start("TspServer.exe", "127.0.0.28");
        }

        public void Dispose()
        {
            StandIns.Stop(_Process);
        }
    }

    /// <summary>
    /// A page holding AltaLia 3.7.1.0, the version its callers ask for: calls without ParamsType
    /// (AltaLia's methods are not overloaded), objects passed by their objectID.
    /// </summary>
    public class CryptoPage : HoldingPage
    {
        public CryptoPage() : base(false, "AltaLia", "3.7.1.0", new JsonObject())
        {
        }

        public static string Id(IJsonType answer)
        {
            return ((JsonObject)answer)["objectID"].ToString();
        }

        public static JsonObject Ref(string id)
        {
            return new JsonObject { { "objectID", id } };
        }

        /// <summary>
        /// A new key container with a self-signed certificate of the common name, and that
        /// certificate loaded from it.
        /// </summary>
        public string NewContainer(string container, string commonName)
        {
            string request = Id(Call("NewCertificateRequest"));
            Assert.True(((JsonBoolean)CallOn(request, "SetCommonName", commonName)).Value);
            Call("CreateCertificateRequest", Ref(request), container, 0);
            string cert = Id(Call("NewCertificate"));
            Call("LoadCertificateFromContainer", container, Ref(cert), 0);
            return cert;
        }
    }

    /// <summary>
    /// AltaLia over the crypto stand-in (stubs/crypto): key containers, signatures, encryption.
    /// Each test makes its own containers in the launcher's store and destroys them.
    /// </summary>
    [Collection("Launcher")]
    public class AltaLiaTests : IClassFixture<TspServerFixture>
    {
        private static readonly string Data = Convert.ToBase64String(Encoding.UTF8.GetBytes("Данные для подписи"));

        private static string Unique()
        {
            return "altalia-test-" + Guid.NewGuid().ToString("N");
        }

        [Fact]
        public void ContainerIsListedAndItsSignatureVerifiesUntilOneByteChanges()
        {
            string container = Unique();
            using (var page = new CryptoPage())
            {
                try
                {
                    string cert = page.NewContainer(container, "Тестовый подписант");
                    Assert.Contains(container, ((JsonArray)((JsonObject)page.Call("GetContainerNames"))["array"]).Select(n => Uri.UnescapeDataString(n.ToString())));
                    var listed = ((JsonArray)((JsonObject)page.Call("_GetCertificates"))["array"]).Cast<JsonObject>()
                        .Single(o => Uri.UnescapeDataString(o["container_name"].ToString()) == container);
                    Assert.Equal("Тестовый подписант", Uri.UnescapeDataString(listed["CommonName"].ToString()));

                    string sign = page.Text("CreateDetachedSign", Data, CryptoPage.Ref(cert));
                    Assert.True(page.Bool("DetachedSignIsValid", Data, sign));
                    byte[] tampered = Convert.FromBase64String(Data);
                    tampered[3] ^= 1;
                    Assert.False(page.Bool("DetachedSignIsValid", Convert.ToBase64String(tampered), sign));
                }
                finally
                {
                    page.Call("DestroyContainer", container);
                }
            }
        }

        [Fact]
        public void EncryptedDataDecryptsToTheSameBytesOnlyWithTheRecipientsKey()
        {
            string recipient = Unique(), other = Unique();
            using (var page = new CryptoPage())
            {
                try
                {
                    string cert = page.NewContainer(recipient, "Получатель");
                    string otherCert = page.NewContainer(other, "Посторонний");
                    string encrypted = page.Text("EncryptData", Data, new JsonArray { CryptoPage.Ref(cert) });
                    Assert.NotEqual(Data, encrypted);
                    Assert.Equal(Data, page.Text("DecryptData", encrypted, CryptoPage.Ref(cert)));

                    Assert.True(((JsonObject)page.Call("DecryptData", encrypted, CryptoPage.Ref(otherCert))).ContainsKey("errorType"));
                    Assert.Contains("Не удалось расшифровать данные.", page.Text("LastErrorText"));
                }
                finally
                {
                    page.Call("DestroyContainer", recipient);
                    page.Call("DestroyContainer", other);
                }
            }
        }

        [Fact]
        public void LastErrorTextExplainsAMissingContainer()
        {
            string container = Unique();
            using (var page = new CryptoPage())
            {
                string cert = CryptoPage.Id(page.Call("NewCertificate"));
                Assert.True(((JsonObject)page.Call("LoadCertificateFromContainer", container, CryptoPage.Ref(cert), 0)).ContainsKey("errorType"));
                Assert.Contains("\"" + container + "\" does not exist", page.Text("LastErrorText"));
            }
        }
    }
}
