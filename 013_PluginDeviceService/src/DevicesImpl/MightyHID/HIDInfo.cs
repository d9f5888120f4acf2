/*
 * Holds the identity of one HID device: path, vendor and product ids, and the product,
 * manufacturer and serial strings. All are set once in the constructor, and the private setters
 * stop outside code from changing them.
 */
using System.Windows.Forms;

namespace Plugin.DeviceService.DevicesImpl.MightyHID
{
    /// <summary>
    /// Class to hold information about a HID device
    /// </summary>
    public class HIDInfo
    {
        public string Path { get; private set; }
        public short Vid { get; private set; }
        public short Pid { get; private set; }
        public string Product { get; private set; }
        public string Manufacturer { get; private set; }
        public string SerialNumber { get; private set; }

        /// <summary>
        /// The parameter order (product, serial, manufacturer, path, vid, pid) differs from the
        /// property order, so callers must pass arguments in this order.
        /// </summary>
        public HIDInfo(string product, string serial, string manufacturer, string path, short vid, short pid)
        {
            Product = product;
            SerialNumber = serial;
            Manufacturer = manufacturer;
            Path = path;
            Vid = vid;
            Pid = pid;
        }
    }
}
