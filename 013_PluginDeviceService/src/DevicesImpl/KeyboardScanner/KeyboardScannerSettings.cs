/*
 * Holds keyboard scanner settings: prefix and suffix key sequences and the symbol timeout.
 */
using System.Collections.Generic;

using Plugin.DeviceService.WindowsInput;

namespace Plugin.DeviceService.DevicesImpl.KeyboardScanner
{
    //Настройки сканера
    public class KeyboardScannerSettings
    {
        public List<VirtualKeyCode> prefix;
        public List<VirtualKeyCode> suffix;
        public int timeout; // in milliseconds

        public KeyboardScannerSettings()
        {
            prefix = new List<VirtualKeyCode>();
            suffix = new List<VirtualKeyCode>();
            // Defaults: empty prefix and suffix, 300 ms timeout.
            timeout = 300;
        }
    }
}
