using System;
using System.Diagnostics;
using System.IO;
using Json;
using Xunit;

namespace Tests
{
    /// <summary>
    /// DeviceService's scanners and card reader through the launcher, each fed by its stand-in: keys
    /// typed into the launcher's X display for the keyboard scanner, a socat pty pair behind the
    /// SerialPort stand-in for the RS-232 scanner, a card file of the Z-reader stand-in.
    /// </summary>
    [Collection("Launcher")]
    public class DeviceScannersTests
    {
        private static string Sub(Page page, string name)
        {
            return ((JsonObject)page.Call(page.GetPlugin("DeviceService"), "GetSubPlugin", name))["objectID"].ToString();
        }

        private static bool Result(IJsonType answer)
        {
            return ((IJsonBoolean)((JsonObject)answer)["result"]).Value;
        }

        /// <summary>The data object of the next event of this name; null if none comes within ten seconds.</summary>
        private static JsonObject Event(Page page, string name)
        {
            JsonObject info = page.WaitEvent(name, "ChannelName", "pluginsCallbackEvents", 10000);
            if (info == null)
                return null;
            JsonObject call = new JsonParser(new StringReader(Page.Field(info, "Answer")), false).ParseObject();
            return (JsonObject)((JsonArray)((JsonObject)((JsonObject)call["data"])["data"])["array"])[0];
        }

        /// <summary>The card number of the next card event of this name.</summary>
        private static string Card(Page page, string name)
        {
            JsonObject info = page.WaitEvent(name, "ChannelName", "pluginsCallbackEvents", 10000);
            Assert.NotNull(info);
            JsonObject call = new JsonParser(new StringReader(Page.Field(info, "Answer")), false).ParseObject();
            return ((JsonArray)((JsonObject)((JsonObject)call["data"])["data"])["array"])[1].ToString();
        }

        [Fact]
        public void KeyboardScannerSendsTheCodeTypedAfterItsPrefix()
        {
            using (var page = new Page())
            {
                string scanner = Sub(page, "KeyboardScanner");
                Assert.True(Result(page.Call(scanner, "AddDevice", JsonConvert.Deserialize<JsonObject>("{\"prefix\":[113],\"suffix\":[13],\"timeout\":1000}"))));
                Assert.True(Result(page.Call(scanner, "StartAll")));
                try
                {
                    StandIns.Run("sh", "-c \"xdotool key F2; xdotool type Ab-123; xdotool key Return\"");
                    Assert.Equal("Ab-123", Event(page, "onBarcodeScan")["barcode"].ToString());
                }
                finally
                {
                    page.Call(scanner, "RemoveAll");
                }
            }
        }
    
        [Fact]
        public void RS232ScannerSendsTheLineItsPortReceives()
        {
            string folder = "/tmp/serial";
            Directory.CreateDirectory(folder);
            using (Process socat = Process.Start("socat", "pty,raw,echo=0,link=" + folder + "/COM13 pty,raw,echo=0,link=" + folder + "/scanner13"))
            using (var page = new Page())
            {
                try
                {
                    for (int i = 0; i < 50 && !File.Exists(folder + "/scanner13"); i++)
                        System.Threading.Thread.Sleep(100);
                    string scanner = Sub(page, "RS232Scanner");
                    Assert.True(Result(page.Call(scanner, "AddDevice", JsonConvert.Deserialize<JsonObject>("{\"com_port\":\"COM13\"}"))));
                    File.WriteAllText(folder + "/scanner13", "4601234567890\r\n");
                    JsonObject scan = Event(page, "onBarcodeScan");
                    Assert.Equal("4601234567890", scan["barcode"].ToString());
                    Assert.Equal("COM13", scan["com_port"].ToString());
                    page.Call(scanner, "RemoveDevice", JsonConvert.Deserialize<JsonObject>("{\"com_port\":\"COM13\"}"));
                }
                finally
                {
                    socat.Kill();
                }
            }
        }

        [Fact]
        public void CardOnAndOffTheReaderComesAsInsertedAndRemoved()
        {
            string reader = "/tmp/zreader/COM13";
            Directory.CreateDirectory(reader);
            using (var page = new Page())
            {
                string prox = Sub(page, "ProxReader");
                Assert.Equal("success", ((JsonObject)page.Call(prox, "Subscribe", "COM13"))["result"].ToString());
                File.WriteAllText(reader + "/card", "7,12345");
                Assert.Equal("007,12345", Card(page, "onCardInserted"));
                File.Delete(reader + "/card");
                Assert.Equal("007,12345", Card(page, "onCardRemoved"));
                // A port with no reader fails, a second time too; the first port then opens again.
                Assert.NotEqual("success", ((JsonObject)page.Call(prox, "Subscribe", "COM99"))["result"].ToString());
                Assert.NotEqual("success", ((JsonObject)page.Call(prox, "Subscribe", "COM99"))["result"].ToString());
                Assert.Equal("success", ((JsonObject)page.Call(prox, "Subscribe", "COM13"))["result"].ToString());
                File.WriteAllText(reader + "/card", "7,12345");
                Assert.Equal("007,12345", Card(page, "onCardInserted"));
                File.Delete(reader + "/card");
            }
        }

        [Fact]
        public void HidScannerSendsTheCodeOfItsReport()
        {
            // The device's path is a plain file here: its one report is read, then the end of the
            // file stops the reader, as a device gone would.
            string device = "/tmp/hid/0c2e_0b61";
            Directory.CreateDirectory(device);
            byte[] report = new byte[64];
            System.Text.Encoding.ASCII.GetBytes("\0\0]E04601234567890").CopyTo(report, 0);
            File.WriteAllBytes(device + "/report", report);
            try
            {
                using (var page = new Page())
                {
                    string scanner = Sub(page, "BarcodeScanner");
                    JsonObject ids = JsonConvert.Deserialize<JsonObject>("{\"vid\":3118,\"pid\":2913}");
                    Assert.True(Result(page.Call(scanner, "AddDevice", ids)));
                    Assert.Equal("4601234567890", Event(page, "onBarcodeScan")["barcode"].ToString());
                    Assert.True(Result(page.Call(scanner, "RemoveDevice", ids)));
                }
            }
            finally
            {
                Directory.Delete(device, true);
            }
        }

        [Fact]
        public void HidScannerPulledOutClosesItsDevice()
        {
            // The device's path is one end of a pty pair: socat ending takes the other end away, and
            // the read fails as it does on a device pulled out.
            string device = "/tmp/hid/0c2e_0b62";
            Directory.CreateDirectory(device);
            try
            {
                using (Process socat = Process.Start("socat", "pty,raw,echo=0,link=" + device + "/report pty,raw,echo=0,link=" + device + "/scanner"))
                using (var page = new Page())
                {
                    for (int i = 0; i < 50 && !File.Exists(device + "/scanner"); i++)
                        System.Threading.Thread.Sleep(100);
                    string scanner = Sub(page, "BarcodeScanner");
                    JsonObject ids = JsonConvert.Deserialize<JsonObject>("{\"vid\":3118,\"pid\":2914}");
                    Assert.True(Result(page.Call(scanner, "AddDevice", ids)));
                    System.Threading.Thread.Sleep(1000);
                    socat.Kill();
                    JsonObject closed = Event(page, "onDeviceClosed");
                    Assert.Equal("2914", ((JsonObject)closed["device_info"])["pid"].ToString());
                    page.Call(scanner, "RemoveDevice", ids);
                }
            }
            finally
            {
                Directory.Delete(device, true);
            }
        }
    }
}
