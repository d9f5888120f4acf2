namespace Plugin.DeviceService.DevicesImpl.MightyHID
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Lists the HID devices attached to the machine; not there yet.
    /// </summary>
    public static class HIDBrowse
    {
        public static List<HIDInfo> Browse()
        {
            throw new NotImplementedException("HIDBrowse.Browse");
        }
    }
}
