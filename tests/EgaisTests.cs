using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Json;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The EGAIS stand-ins, BL (egais-bl.test:80) and UTM (utm.test:8080), over folders that each test fills anew.
    /// </summary>
    public class EgaisStandInsFixture : IDisposable
    {
        public const string Fsrar = "030000123456";
        public const string Sid = "sid16";
        public readonly string Bl = Path.Combine(Path.GetTempPath(), "egais-bl-" + Guid.NewGuid().ToString("N"));
        public readonly string Utm = Path.Combine(Path.GetTempPath(), "egais-utm-" + Guid.NewGuid().ToString("N"));
        private readonly Process _Bl;
        private readonly Process _Utm;

        public EgaisStandInsFixture()
        {
            Directory.CreateDirectory(Bl);
            File.WriteAllText(Path.Combine(Bl, "bl.json"), "{}");
            _Bl = StandIns.Start(string.Format("EgaisBL.exe {0} {1}", Bl, Sid), "127.0.0.16", 80);
            _Utm = StandIns.Start(string.Format("Utm.exe {0} {1}", Fsrar, Utm), "127.0.0.116", 8080);
        }

        /// <summary>
        /// Empties both folders and gives BL its state.
        /// </summary>
        public void Reset(string blJson)
        {
            File.Delete(Path.Combine(Bl, "calls.log"));
            File.WriteAllText(Path.Combine(Bl, "bl.json"), blJson);
            if (Directory.Exists(Utm))
                Directory.Delete(Utm, true);
            Directory.CreateDirectory(Utm);
        }

        /// <summary>
        /// The calls BL got, as "method params" lines.
        /// </summary>
        public string[] Calls(string method)
        {
            string log = Path.Combine(Bl, "calls.log");
            return (File.Exists(log) ? File.ReadAllLines(log) : new string[0]).Where(l => l.StartsWith(method + " ")).ToArray();
        }

        public static string OutTask(int task, string type, string xml, int port = 8080)
        {
            return JsonConvert.Serialize(new JsonObject { { "Task", task }, { "Org", 1 }, { "Status", 10 }, { "DocContent", xml },
                { "Url", string.Format("http://utm.test:{0}/opt/in/{1}", port, type) }, { "FSRAR", Fsrar }, { "Regex", @"(?<=FSRAR-RSA-)(\d+)" } });
        }

        public void Dispose()
        {
            StandIns.Stop(_Bl);
            StandIns.Stop(_Utm);
        }
    }

    [Collection("Launcher")]
    public class EgaisTests : IClassFixture<EgaisStandInsFixture>
    {
        private const string WayBill = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Documents><WayBill><Number>A-1</Number></WayBill></Documents>";
        private const string Act = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Documents><WayBillAct><Number>A-2</Number></WayBillAct></Documents>";
        private readonly EgaisStandInsFixture _StandIns;

        public EgaisTests(EgaisStandInsFixture standIns)
        {
            _StandIns = standIns;
        }

        private static string Egais(Page page)
        {
            return page.GetPlugin("Egais", "1.0.0.0", new JsonObject {
                { "accountID", "1" }, { "url", "http://egais-bl.test" }, { "sid", EgaisStandInsFixture.Sid } });
        }

        private static string EgaisRetail(Page page)
        {
            return page.GetPlugin("EgaisRetail", "1.0.0.0", new JsonObject {
                { "cloud", "http://egais-bl.test/service/torvovia-rpc-service300.dll" }, { "session", EgaisStandInsFixture.Sid } });
        }

        private const string Warehouse = "\"Warehouses\":{\"7\":{\"Host\":\"http://utm.test\",\"Port\":8080,\"FSRAR\":\"" + EgaisStandInsFixture.Fsrar + "\",\"INN\":\"7700000001\",\"KPP\":\"770001001\",\"Name\":\"Shop\",\"Address\":\"Moscow\"}}";

        private static JsonObject ChequeHead(string warehouse)
        {
            return new JsonObject { { "warehouse", warehouse }, { "numberCashbox", "1" }, { "numberShift", "5" }, { "numberCheque", "42" }, { "dateTime", "2026-12-14T10:30:00" } };
        }

        private static JsonArray Positions()
        {
            return new JsonArray { new JsonObject { { "barcode", "22N00001" }, { "ean", "4600000000017" }, { "price", 499.9 }, { "volume", 0.5 } } };
        }

        [Fact]
        public void ProcessOutcomingDocumentsSendsTheDocumentsAndReportsTheReplies()
        {
            _StandIns.Reset("{\"OutDocs\":[" + EgaisStandInsFixture.OutTask(1, "WayBill_v3", WayBill) + "," + EgaisStandInsFixture.OutTask(2, "WayBillAct_v3", Act) + "]}");
            using (var page = new Page())
            {
                string id = Egais(page);
                page.Call(id, "ProcessOutcomingDocuments", new List<int> { 1 });
                Assert.Equal(WayBill, File.ReadAllText(Path.Combine(_StandIns.Utm, "in", "WayBill_v3", "1.xml")));
                Assert.Equal(Act, File.ReadAllText(Path.Combine(_StandIns.Utm, "in", "WayBillAct_v3", "1.xml")));
                Assert.Equal(2, _StandIns.Calls("OutDocs.DocSent").Count(c => c.Contains("<sign>")));

                page.Call(id, "ProcessOutcomingDocuments", new List<int> { 1 });
                string[] replies = _StandIns.Calls("OutDocs.ReplyReceived");
                Assert.Equal(2, replies.Length);
                Assert.Contains("<DocType>WayBillAct_v3</DocType>", replies[1]);

                page.Call(id, "ProcessOutcomingDocuments", new List<int> { 1 });
                Assert.Equal(2, _StandIns.Calls("OutDocs.DocRemoved").Length);
                Assert.Empty(Directory.GetFiles(_StandIns.Utm, "*.xml", SearchOption.AllDirectories));
            }
        }

        [Fact]
        public void ADocumentIsNotSentWhenTheUtmDoesNotAnswer()
        {
            _StandIns.Reset("{\"OutDocs\":[" + EgaisStandInsFixture.OutTask(1, "WayBill_v3", WayBill, 8081) + "]}");
            using (var page = new Page())
            {
                page.Call(Egais(page), "ProcessOutcomingDocuments", new List<int> { 1 });
                string sent = Assert.Single(_StandIns.Calls("OutDocs.DocSent"));
                Assert.Contains("FSRAR " + EgaisStandInsFixture.Fsrar + " не совпадает с FSRAR УТМ .", sent);
                Assert.Empty(_StandIns.Calls("OutDocs.Error"));
            }
        }

        [Fact]
        public void ChequeToUtmPostsTheChequeBLBuilt()
        {
            _StandIns.Reset("{" + Warehouse + "}");
            using (var page = new Page())
            {
                string answer = Uri.UnescapeDataString(page.Call(EgaisRetail(page), "ChequeToUtm", ChequeHead("7"), Positions()).ToString());
                Assert.Contains("<url>https://check.egais.ru?id=", answer);
                Assert.Contains("&amp;dt=1412261030&amp;cn=1</url>", answer);
                string cheque = File.ReadAllText(Path.Combine(_StandIns.Utm, "xml", "1.xml"));
                Assert.Contains("kassa=\"1\" shift=\"5\" number=\"42\"", cheque);
                Assert.Contains("<Bottle price=\"499.90\" barcode=\"22N00001\" ean=\"4600000000017\" volume=\"0.5000\"/>", cheque);
            }
        }

        [Fact]
        public void ChequeToUtmAnswersTheBLErrorAsChequeBLError()
        {
            _StandIns.Reset("{" + Warehouse + "}");
            using (var page = new Page())
            {
                var answer = (JsonObject)page.Call(EgaisRetail(page), "ChequeToUtm", ChequeHead("8"), Positions());
                Assert.Equal("CHEQUE_BL_ERROR", answer["errorType"].ToString());
                Assert.False(Directory.Exists(Path.Combine(_StandIns.Utm, "xml")));
            }
        }
    }
}
