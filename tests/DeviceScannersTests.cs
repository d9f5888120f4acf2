using System;
using System.Diagnostics;
using System.IO;
using Json;
using Xunit;

namespace Tests
{
    /// <summary>
    /// DeviceService's scanners and card reader through the launcher, each fed by its stand-in: keys
    /// typed into the launcher's X display for the keyboard scanner.
    /// </summary>
    [Collection("Launcher")]
    public class DeviceScannersTests
    {
        private static string Sub(EventPage page, string name)
        {
            return ((JsonObject)page.Call(page.GetPlugin("DeviceService"), "GetSubPlugin", name))["objectID"].ToString();
        }

        private static bool Result(IJsonType answer)
        {
            return ((IJsonBoolean)((JsonObject)answer)["result"]).Value;
        }

        /// <summary>The data object of the next event of this name; null if none comes within ten seconds.</summary>
        private static JsonObject Event(EventPage page, string name)
        {
            JsonObject info = page.WaitEvent(name, "ChannelName", "pluginsCallbackEvents", 10000);
            if (info == null)
                return null;
            JsonObject call = new JsonParser(new StringReader(EventPage.Field(info, "Answer")), false).ParseObject();
            return (JsonObject)((JsonArray)((JsonObject)((JsonObject)call["data"])["data"])["array"])[0];
        }

        private static void Shell(string command)
        {
            using (Process process = Process.Start(new ProcessStartInfo("sh", "-c \"" + command + "\"") { UseShellExecute = false }))
            {
                process.WaitForExit();
            }
        }

        [Fact]
        public void KeyboardScannerSendsTheCodeTypedAfterItsPrefix()
        {
            using (var page = new EventPage())
            {
                string scanner = Sub(page, "KeyboardScanner");
                Assert.True(Result(page.Call(scanner, "AddDevice", JsonConvert.Deserialize<JsonObject>("{\"prefix\":[113],\"suffix\":[13],\"timeout\":1000}"))));
                Assert.True(Result(page.Call(scanner, "StartAll")));
                try
                {
                    Shell("xdotool key F2; xdotool type Ab-123; xdotool key Return");
                    Assert.Equal("Ab-123", Event(page, "onBarcodeScan")["barcode"].ToString());
                }
                finally
                {
                    page.Call(scanner, "RemoveAll");
                }
            }
        }
    }
}
