/*
 * Holds one scanner vendor and product ID pair, 0/0 by default. No equality is defined, so callers
 * compare the Vid and Pid fields.
 */
namespace Plugin.DeviceService.DevicesImpl.BarcodeScanner
{
    public class SupportedDeviceInfo
    {
        public SupportedDeviceInfo()
        {
            this.Vid = 0;
            this.Pid = 0;
        }

        public SupportedDeviceInfo(ushort vid, ushort pid)
        {
            this.Vid = vid;
            this.Pid = pid;
        }

        public ushort Pid { get; set; }

        public ushort Vid { get; set; }
    }
}
