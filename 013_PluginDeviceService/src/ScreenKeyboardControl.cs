namespace Plugin.DeviceService
{
    /// <summary>
    /// The service's on-screen keyboard object; created and registered by DeviceService, with no
    /// methods of its own yet.
    /// </summary>
    internal class ScreenKeyboardControl : ISBISObject
    {
    }
}
