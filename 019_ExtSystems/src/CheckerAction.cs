using System;
using Json;

namespace ExtSystems
{
    /// <summary>
    /// The numeric values are sent to clients as ActionTypeID, so existing numbers must not change.
    /// </summary>
    public enum ActionType
    {
        Unknown = 0,
        ShowOnTopOnce = 1,
        ShowOnTopAlways = 2,
        PressESC = 3,
        PressButton = 4
    }

    [Flags]
    public enum SetWindowPosFlags : uint
    {
        SWP_ASYNCWINDOWPOS = 0x4000,
        SWP_DEFERERASE = 0x2000,
        SWP_DRAWFRAME = 0x0020,
        /// <summary>
        /// SWP_DRAWFRAME and SWP_FRAMECHANGED share 0x0020, as do SWP_NOOWNERZORDER and
        /// SWP_NOREPOSITION at 0x0200, so ToString shows only one name for each value.
        /// </summary>
        SWP_FRAMECHANGED = 0x0020,
        SWP_HIDEWINDOW = 0x0080,
        SWP_NOACTIVATE = 0x0010,
        SWP_NOCOPYBITS = 0x0100,
        SWP_NOMOVE = 0x0002,
        SWP_NOOWNERZORDER = 0x0200,
        SWP_NOREDRAW = 0x0008,
        SWP_NOREPOSITION = 0x0200,
        SWP_NOSENDCHANGING = 0x0400,
        SWP_NOSIZE = 0x0001,
        SWP_NOZORDER = 0x0004,
        SWP_SHOWWINDOW = 0x0040
    }

    public enum SpecialWindowHandles
    {
        /// <summary>
        /// These are the special insert-after handles for SetWindowPos; HWND_TOPMOST and
        /// HWND_NOTOPMOST are negative, so they need a signed conversion to IntPtr.
        /// </summary>
        HWND_TOP = 0,
        HWND_BOTTOM = 1,
        HWND_TOPMOST = -1,
        HWND_NOTOPMOST = -2
    }

    [Flags]
    enum SendMessageTimeoutFlags : uint
    {
        SMTO_NORMAL = 0x0,
        SMTO_BLOCK = 0x1,
        SMTO_ABORTIFHUNG = 0x2,
        SMTO_NOTIMEOUTIFNOTHUNG = 0x8,
        SMTO_ERRORONEXIT = 0x20
    }        
}
