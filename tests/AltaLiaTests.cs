using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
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
    public class CryptoPage : IDisposable
    {
        private readonly ClientWebSocket _Socket = new ClientWebSocket();
        private int _Query;
        private readonly string _PluginId;

        public CryptoPage()
        {
            _Socket.ConnectAsync(new Uri("ws://127.0.0.1:8181"), CancellationToken.None).Wait(30000);
            _PluginId = Id(CallOn("", "getPlugin", "AltaLia", "3.7.1.0", new JsonObject()));
        }

        public static string Id(IJsonType answer)
        {
            return ((JsonObject)answer)["objectID"].ToString();
        }

        public static JsonObject Ref(string id)
        {
            return new JsonObject { { "objectID", id } };
        }

        public IJsonType Call(string method, params object[] parameters)
        {
            return CallOn(_PluginId, method, parameters);
        }

        public string Text(string method, params object[] parameters)
        {
            return Uri.UnescapeDataString(Call(method, parameters).ToString());
        }

        public bool Bool(string method, params object[] parameters)
        {
            return ((JsonBoolean)Call(method, parameters)).Value;
        }

        public IJsonType CallOn(string objectId, string method, params object[] parameters)
        {
            string queryId = "q" + (++_Query);
            var values = new JsonArray();
            foreach (object parameter in parameters)
            {
                if (parameter is string)
                    values.Add((string)parameter);
                else if (parameter is int)
                    values.Add((int)parameter);
                else
                    values.Add((IJsonType)parameter);
            }
            var request = new JsonObject { { "method", method }, { "type", "call" }, { "queryID", queryId }, { "objectID", objectId }, { "Params", values } };
            _Socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(JsonConvert.Serialize(request))), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
            while (true)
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
                var reply = new JsonParser(new StringReader(Encoding.UTF8.GetString(text.ToArray())), false).ParseObject();
                if (reply.ContainsKey("queryId") && reply["queryId"].ToString() == queryId)
                    return reply["answer"];
            }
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

        public void Dispose()
        {
            _Socket.Dispose();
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
