namespace Plugin.DeviceService.DevicesImpl.MightyHID
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;

    /// <summary>
    /// Lists the HID devices attached to the machine. Off Windows these are the folders under
    /// $HID_DIR (default /tmp/hid), each named VVVV_PPPP by the device's hex vendor and product
    /// ids, whose "report" file (a FIFO) is the device path the reports are read from.
    /// </summary>
    public static class HIDBrowse
    {
        public static List<HIDInfo> Browse()
        {
            List<HIDInfo> list = new List<HIDInfo>();
            string root = Environment.GetEnvironmentVariable("HID_DIR") ?? "/tmp/hid";
            if (!Directory.Exists(root))
            {
                return list;
            }
            foreach (string folder in Directory.GetDirectories(root))
            {
                string name = Path.GetFileName(folder);
                string[] ids = name.Split('_');
                short vid = (short)ushort.Parse(ids[0], NumberStyles.HexNumber);
                short pid = (short)ushort.Parse(ids[1], NumberStyles.HexNumber);
                list.Add(new HIDInfo(name, "", "", Path.Combine(folder, "report"), vid, pid));
            }
            return list;
        }
    }
}
