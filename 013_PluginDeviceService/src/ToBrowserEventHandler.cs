namespace Plugin.DeviceService
{
    /// <summary>
    /// Event of a device object that carries data to the page (see ToBrowserEventArgs).
    /// </summary>
    public delegate void ToBrowserEventHandler(object sender, ToBrowserEventArgs args);
}
