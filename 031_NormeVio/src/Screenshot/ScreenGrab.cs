using System;

namespace NormeVio.Screenshot
{
    /// <summary>
    /// Enumeration of the different screen types
    /// </summary>
    [Flags]
    public enum ScreenTypes
    {
        /// <summary>
        /// Flags attribute with FullScreen at 0 and None at -1; FullScreen cannot be tested with
        /// HasFlag, and None has every bit set.
        /// </summary>
        None = -1,
        FullScreen = 0,
        AreaScreen = 1,
        ActiveWindows = 2
    }

    /// <summary>
    /// Describes which modifier keys to use to set off a hotkey
    /// </summary>
    [Flags]
    public enum ModifierKeys : uint
    {
        /// <summary>
        /// Single-bit values, so keys combine with OR, for example Control | Shift gives 6.
        /// </summary>
        None = 0,
        Alt = 1,
        Control = 2,
        Shift = 4,
        Win = 8
    }
}
