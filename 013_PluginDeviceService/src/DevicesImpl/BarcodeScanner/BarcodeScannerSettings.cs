/*
 * Holds the supported scanner ID list as a public field, which starts empty so it is not null
 * after construction.
 */
namespace Plugin.DeviceService.DevicesImpl.BarcodeScanner
{
    using System.Collections.Generic;

    public class BarcodeScannerSettings
    {
        public BarcodeScannerSettings()
        {
            this.supportedDevicesList = new List<SupportedDeviceInfo>();
        }

        public List<SupportedDeviceInfo> supportedDevicesList;
    }
}
