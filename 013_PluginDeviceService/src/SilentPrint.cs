/*
 * Exposes SilentPrintImpl as an ISBISObject: Print passes its arguments straight through and
 * returns the same status string, and each read of PrintersOfThisWP lists the installed printers
 * again.
 */
namespace Plugin.DeviceService
{
    using Json;
    using Plugin.DeviceService.DevicesImpl;

    internal class SilentPrint : ISBISObject
    {
        private SilentPrintImpl _silentPrintImpl;

        public SilentPrint()
        {
            this._silentPrintImpl = new SilentPrintImpl();
        }

        public string Print(JsonObject Settings, JsonObject Params)
        {
            return this._silentPrintImpl.Print(Settings, Params);
        }

        public string[] PrintersOfThisWP
        {
            get
            {
                return this._silentPrintImpl.PrintersOfThisWP();
            }
            set
            {
            }
        }
    }
}
