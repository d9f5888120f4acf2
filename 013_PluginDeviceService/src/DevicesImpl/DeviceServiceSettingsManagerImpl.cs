/*
 * Loads and saves DeviceServiceSettings through the plugin base class under a key that is this
 * assembly's name. Load swallows every error and falls back to defaults, so the field is set after
 * any call. Save writes whatever the field holds.
 */
namespace Plugin.DeviceService.DevicesImpl
{
    using System.Reflection;

    internal class DeviceServiceSettingsManagerImpl : ISBISPlugin
    {
        internal DeviceServiceSettings deviceServiceSettings = new DeviceServiceSettings();
        protected string ModuleName = Assembly.GetExecutingAssembly().GetName().Name.ToString();

        internal void Load()
        {
            try
            {
                this.deviceServiceSettings = base.GetSettings<DeviceServiceSettings>(this.ModuleName);
            }
            catch
            {
                this.deviceServiceSettings = new DeviceServiceSettings();
            }
        }

        internal void Save()
        {
            base.SetSettings(this.ModuleName, this.deviceServiceSettings);
        }
    }
}
