using Plugin.DeviceService.WindowsInput;

namespace Plugin.DeviceService.DevicesImpl.KeyboardScanner
{
    /// <summary>
    /// Keyboard messages that a key action records.
    /// </summary>
    public enum KeyActions
    {
        WM_KEYDOWN = 0x0100,
        WM_SYSKEYDOWN = 0x0104,
    }

    /// <summary>
    /// One key going down or up, as the keyboard proxy caught it.
    /// </summary>
    public class KeyboardKeyAction
    {
        public VirtualKeyCode Code;
        public KeyActions Action;
    }
}
