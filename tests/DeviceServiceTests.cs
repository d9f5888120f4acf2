using System;
using System.IO;
using Json;
using Xunit;

namespace Tests
{
    /// <summary>
    /// DeviceService's fiscal registers (its sub-plugin Kkm) through the launcher: a receipt on the
    /// Virtual driver, on VikiPrint over the PiritLib stand-in and on Shtrikh over the DrvFR
    /// stand-in, a cash return, a check cancelled, and the register's error for a check closed when
    /// none is open; SilentPrint's barcode row through the CUPS stand-in.
    /// </summary>
    [Collection("Launcher")]
    public class DeviceServiceTests
    {
        /// <summary>Two positions, 2 × 50 and 1 × 30, paid with 200 in cash.</summary>
        private const string Bill = "\"kkm_command\":\"PrintBill\",\"com_port\":1,\"isSale\":true,\"discount\":0,\"discountType\":0,\"cash\":200,\"paymentMethod\":0,\"addInfo\":[],"
            + "\"data\":[{\"FullName\":\"Bread\",\"Count\":2,\"Price\":50},{\"FullName\":\"Milk\",\"Count\":1,\"Price\":30}]";

        private static string Kkm(Page page)
        {
            return ((JsonObject)page.Call(page.GetPlugin("DeviceService"), "GetSubPlugin", "Kkm"))["objectID"].ToString();
        }

        private static JsonObject Run(Page page, string kkm, string driver, string command)
        {
            var answer = (JsonObject)page.Call(kkm, "Run", JsonConvert.Deserialize<JsonObject>("{\"Driver\":\"" + driver + "\"," + command + "}"));
            Assert.NotNull(answer);
            return answer;
        }

        private static double Number(JsonObject json, string key)
        {
            return ((JsonNumber)json[key]).Value;
        }

        private static double Sum(Page page, string kkm, string driver)
        {
            JsonObject answer = Run(page, kkm, driver, "\"kkm_command\":\"GetSum\",\"com_port\":1");
            Assert.Equal("success", answer["result"].ToString());
            return Number(answer, "sum");
        }

        [Fact]
        public void ReceiptOnVirtualCarriesItsPositionsAndTotals()
        {
            using (var page = new Page())
            {
                string kkm = Kkm(page);
                JsonObject receipt = (JsonObject)Run(page, kkm, "Virtual", Bill)["virtualReceipt"];
                JsonArray positions = (JsonArray)receipt["positions"];
                Assert.Equal(100, Number((JsonObject)positions[0], "sum"));
                Assert.Equal(30, Number((JsonObject)positions[1], "sum"));
                Assert.Equal(70, Number((JsonObject)receipt["total"], "change"));
                Assert.Equal("success", Run(page, kkm, "Virtual", "\"kkm_command\":\"PrintReport\",\"com_port\":1,\"report_type\":2")["result"].ToString());
                Assert.Equal(130, Sum(page, kkm, "Virtual"));
                // A position registered on its own: the answer is the request, which holds a "name".
                Run(page, kkm, "Virtual", "\"kkm_command\":\"OpenCheck\",\"com_port\":1,\"paymentMethod\":0,\"isReturn\":false,\"addInfo\":[]");
                JsonObject position = Run(page, kkm, "Virtual", "\"kkm_command\":\"SaleReturn\",\"com_port\":1,\"name\":\"Tea\",\"amount\":1,\"price\":40,\"discount\":0,\"discountType\":0,\"paymentMethod\":0");
                Assert.Equal("success", position["result"].ToString());
                Assert.Equal("success", Run(page, kkm, "Virtual", "\"kkm_command\":\"CloseCheck\",\"com_port\":1,\"paymentMethod\":0,\"cash\":40,\"sum\":40,\"discount\":0,\"discountType\":0,\"addInfo\":[]")["result"].ToString());
                // The next receipt holds its own positions only.
                Assert.Equal(2, ((JsonArray)((JsonObject)Run(page, kkm, "Virtual", Bill)["virtualReceipt"])["positions"]).Count);
            }
        }

        [Fact]
        public void ReceiptOnVikiPrintAddsItsTotalToTheDrawer()
        {
            using (var page = new Page())
            {
                string kkm = Kkm(page);
                double before = Sum(page, kkm, "VikiPrint");
                JsonObject receipt = Run(page, kkm, "VikiPrint", Bill);
                Assert.Equal("success", receipt["result"].ToString());
                Assert.True(receipt.ContainsKey("check_number"));
                Assert.Equal("success", Run(page, kkm, "VikiPrint", "\"kkm_command\":\"PrintReport\",\"com_port\":1,\"report_type\":2")["result"].ToString());
                Assert.Equal(before + 130, Sum(page, kkm, "VikiPrint"));
                // 10 % off a check of 5, and a markup of 200 on a check of 130: neither is capped
                // at the check's sum, and the cash pays them.
                before = Sum(page, kkm, "VikiPrint");
                Assert.Equal("success", Run(page, kkm, "VikiPrint", Bill.Replace("\"discount\":0", "\"discount\":-10").Replace("\"Price\":50", "\"Price\":2").Replace("\"Price\":30", "\"Price\":1"))["result"].ToString());
                Assert.Equal(before + 4.5, Sum(page, kkm, "VikiPrint"));
                Assert.Equal("success", Run(page, kkm, "VikiPrint", Bill.Replace("\"discount\":0,\"discountType\":0", "\"discount\":200,\"discountType\":1").Replace("\"cash\":200", "\"cash\":400"))["result"].ToString());
                Assert.Equal(before + 334.5, Sum(page, kkm, "VikiPrint"));
            }
        }

        [Fact]
        public void ReceiptOnShtrikhThroughItsDriver()
        {
            using (var page = new Page())
            {
                string kkm = Kkm(page);
                Assert.Equal("0012345678", Uri.UnescapeDataString(Run(page, kkm, "Shtrikh", "\"kkm_command\":\"GetSerialNumber\",\"com_port\":1")["serial"].ToString()));
                double before = Sum(page, kkm, "Shtrikh");
                Assert.Equal("success", Run(page, kkm, "Shtrikh", Bill)["result"].ToString());
                Assert.Equal(before + 130, Sum(page, kkm, "Shtrikh"));
                // A name whose only space comes before a word longer than the line, and 10 % off
                // the whole check.
                before = Sum(page, kkm, "Shtrikh");
                string longNameAndDiscount = Bill.Replace("\"discount\":0", "\"discount\":-10").Replace("Bread", "Bread " + new string('x', 60));
                Assert.Equal("success", Run(page, kkm, "Shtrikh", longNameAndDiscount)["result"].ToString());
                Assert.Equal(before + 117, Sum(page, kkm, "Shtrikh"));
            }
        }

        [Fact]
        public void CashReturnOnVirtualLowersItsSum()
        {
            using (var page = new Page())
            {
                string kkm = Kkm(page);
                Run(page, kkm, "Virtual", Bill);
                double before = Sum(page, kkm, "Virtual");
                Assert.Equal("success", Run(page, kkm, "Virtual", Bill.Replace("\"isSale\":true", "\"isSale\":false"))["result"].ToString());
                Assert.Equal(before - 130, Sum(page, kkm, "Virtual"));
            }
        }

        [Fact]
        public void ShtrikhCancelsACheckLeftOpenAndSellsAgain()
        {
            using (var page = new Page())
            {
                string kkm = Kkm(page);
                // 100 in cash for a total of 130: the register refuses to close, the check stays open.
                Assert.Equal("error", Run(page, kkm, "Shtrikh", Bill.Replace("\"cash\":200", "\"cash\":100"))["result"].ToString());
                Assert.Equal("success", Run(page, kkm, "Shtrikh", "\"kkm_command\":\"CancelCheck\",\"com_port\":1")["result"].ToString());
                Assert.Equal("success", Run(page, kkm, "Shtrikh", Bill)["result"].ToString());
            }
        }

        [Fact]
        public void SilentPrintPrintsABarcodeRow()
        {
            string file = "/tmp/silentprint.out";
            StandIns.Run("bash", Path.Combine(LauncherFixture.Out, "..", "stubs", "cups", "start.sh"));
            File.WriteAllText(file, "");
            using (var page = new Page())
            {
                string print = ((JsonObject)page.Call(page.GetPlugin("DeviceService"), "GetSubPlugin", "SilentPrint"))["objectID"].ToString();
                Assert.Equal("success", page.Call(print, "Print", JsonConvert.Deserialize<JsonObject>("{\"printer_name\":\"SilentPrint\"}"),
                    JsonConvert.Deserialize<JsonObject>("{\"rows\":[{\"text\":\"Receipt\"},{\"text\":\"4601234567890\",\"type\":\"barcode\"}]}")).ToString());
                for (int i = 0; i < 100 && new FileInfo(file).Length == 0; i++)
                    System.Threading.Thread.Sleep(200);
                Assert.Contains("%!PS", File.ReadAllText(file));
            }
        }

        [Fact]
        public void CheckClosedWithNoneOpenAnswersTheRegistersError()
        {
            using (var page = new Page())
            {
                JsonObject answer = Run(page, Kkm(page), "VikiPrint", "\"kkm_command\":\"CloseCheck\",\"com_port\":1,\"paymentMethod\":0,\"cash\":200,\"sum\":130,\"discount\":0,\"discountType\":0,\"addInfo\":[]");
                Assert.Equal("error", answer["result"].ToString());
                Assert.Equal("Функция невыполнима при данном статусе ККТ", Uri.UnescapeDataString(answer["error_description"].ToString()));
            }
        }
    }
}
