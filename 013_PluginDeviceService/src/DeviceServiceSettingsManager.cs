using Json;
using Plugin.DeviceService.DevicesImpl;
using Plugin.DeviceService.DevicesImpl.BarcodeScanner;
using Plugin.DeviceService.DevicesImpl.Kkm;
using Plugin.DeviceService.DevicesImpl.KeyboardScanner;
using Plugin.DeviceService.DevicesImpl.RS232Scanner;

namespace Plugin.DeviceService
{
    /// <summary>
    /// Single process-wide holder of settings; every device loads and saves through the same
    /// instance.
    /// </summary>
    internal static class DeviceServiceSettingsManager
    {
        /// <summary>
        /// Метод получения настроек всех устройств плагина.
        /// </summary>
        /// <returns></returns>
        public static DeviceServiceSettings GetDeviceServiceSettings()
        {
            // Returns the live shared object, not a copy, so callers' changes are what Save
            // writes.
            return _deviceServiceSettingsManagerImpl.deviceServiceSettings;
        }

        #region Methods

        /// <summary>
        /// Метод загрузки настроек всех устройств.
        /// </summary>
        public static void Load()
        {
            _deviceServiceSettingsManagerImpl.Load();
        }

        /// <summary>
        /// Метод сохранения настроек всех устройств.
        /// </summary>
        public static void Save()
        {
            _deviceServiceSettingsManagerImpl.Save();
        }

        #endregion


        #region Properties

        private static DeviceServiceSettingsManagerImpl
            _deviceServiceSettingsManagerImpl = new DeviceServiceSettingsManagerImpl();

        #endregion
    }

    //============================================================
    /// <summary>
    /// Класс настроек плагина.
    /// </summary>
    public class DeviceServiceSettings
    {
        //при добавлении нового устройства в конструкторе необходимо проинициализировать структуру его настроек ДАЖЕ ЕСЛИ ОНО СТАТИЧНО
        /// <summary>
        /// Конструктор класса настроек плагина.
        /// </summary>
        public DeviceServiceSettings()
        {
            // Every device's settings must be created here even if unused, so getters never return
            // null before a file is loaded.
            KkmSettings = new KkmInitDriversSettings();
            BarcodeSettings = new BarcodeScannerSettings();
            KeyboardSettings = new KeyboardScannerSettings();
            RS232ScannersSettings = new RS232ScannersSettings();
        }
        /// <summary>
        /// Настройки KKM
        /// </summary>
        public KkmInitDriversSettings KkmSettings { get; set; }

        /// <summary>
        /// Настройки BarcodeScanner
        /// </summary>
        public BarcodeScannerSettings BarcodeSettings { get; set; }

        /// <summary>
        /// Настройки KeyboardScanner
        /// </summary>
        public KeyboardScannerSettings KeyboardSettings { get; set; }

        public RS232ScannersSettings RS232ScannersSettings { get; set; }
    }

}
