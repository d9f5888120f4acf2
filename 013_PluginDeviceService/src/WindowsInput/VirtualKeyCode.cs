namespace Plugin.DeviceService.WindowsInput
{
    /// <summary>
    /// Windows virtual-key codes (VK_*), as the keyboard scanner's prefix and suffix keys are
    /// stored; only the codes the code names are listed, any other code is a plain cast.
    /// </summary>
    public enum VirtualKeyCode : ushort
    {
        LSHIFT = 0xA0,
        RSHIFT = 0xA1,
    }
}
