/*
 * Carries one scanned barcode to BarcodeEvent subscribers: its type and number as strings, plus
 * the HID info of the scanner that read it, all set once at construction.
 */
namespace Plugin.DeviceService.DevicesImpl.BarcodeScanner
{
    using Plugin.DeviceService.DevicesImpl.MightyHID;

    public class BarcodeEventArgs
    {
        public BarcodeEventArgs(string barcodeType, string barcodeNumber, HIDInfo scannerInfo)
        {
            this.BarcodeType = barcodeType;
            this.BarcodeNumber = barcodeNumber;
            this.ScannerInfo = scannerInfo;
        }

        public string BarcodeType { get; private set; }

        public string BarcodeNumber { get; private set; }

        public HIDInfo ScannerInfo { get; private set; }
    }
}
