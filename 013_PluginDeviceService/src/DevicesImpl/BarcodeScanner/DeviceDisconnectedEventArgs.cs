/*
 * Carries the HID info of a scanner whose reader stopped because its device disconnected, for
 * DeviceDisconnectedEvent subscribers.
 */
namespace Plugin.DeviceService.DevicesImpl.BarcodeScanner
{
    using Plugin.DeviceService.DevicesImpl.MightyHID;

    public class DeviceDisconnectedEventArgs
    {
        public DeviceDisconnectedEventArgs(HIDInfo scannerInfo)
        {
            this.ScannerInfo = scannerInfo;
        }

        public HIDInfo ScannerInfo { get; private set; }
    }
}
