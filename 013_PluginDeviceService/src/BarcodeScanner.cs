using System;
using System.Collections.Generic;
using Json;
using Lib;
using Log = Lib.Log;
using Plugin.DeviceService.DevicesImpl;
using Plugin.DeviceService.DevicesImpl.BarcodeScanner;
using Plugin.DeviceService.DevicesImpl.MightyHID;

namespace Plugin.DeviceService
{
    /// <summary>
    /// Класс работы со сканером штрих-кодов.
    /// </summary>
    internal class BarcodeScanner : ISBISObject, IDisposable
    {
        #region Properties

        //событие отправки параметра в браузер
        public event ToBrowserEventHandler ToBrowserEvent;
        //управляющий объект работы со сканером штрих-кодов по HID
        private BarcodeScannerImpl _barcodeScannerImpl;
        
        //настройки устройства
        private BarcodeScannerSettings _barcodeScannerSettings;
        /// <summary>
        /// Guards against running disposal twice when Dispose is called more than once.
        /// </summary>
        private bool disposed = false;

        #endregion



        #region Constructor

        /// <summary>
        /// Конструктор класса работы со сканером штрих-кодов.
        /// </summary>
        public BarcodeScanner()
        {
            //создаём объект работы баркод-сканером через HID
            _barcodeScannerImpl = new BarcodeScannerImpl();
            //загрузка настроек из файла настроек
            LoadSettings();
        }

        #endregion



        #region Destructor

        ~BarcodeScanner()
        {
            // From the finalizer only the flag is set; the impl is not touched because it may
            // already be finalized.
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            // After explicit disposal the finalizer is no longer needed.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;

            if (disposing)
            {
                try
                {
                    // Errors are logged and swallowed so disposal always completes and sets the
                    // flag.
                    _barcodeScannerImpl.Dispose();
                }
                catch (Exception e)
                {
                    Log.WriteError($"BarcodeScannerImpl.Dispose error {e}");
                }
            }

            disposed = true;
        }

        #endregion



        #region Methods

        /// <summary>
        /// Метод загрузки настроек.
        /// </summary>
        protected void LoadSettings()
        {
            //загрузка настроек
            DeviceServiceSettingsManager.Load();

            //получение настроек устройства "Сканер штрих-кодов" из менеджера настроек
            DeviceServiceSettings device_service_settings = 
                DeviceServiceSettingsManager.GetDeviceServiceSettings();
            // Shared reference with the manager, same as for the keyboard scanner.
            _barcodeScannerSettings = device_service_settings.BarcodeSettings;
            
            //установка настроек в объект работы с устройством

            //добавляем поддержу сканеров штрих-кодом, указанных в настройках
            foreach (SupportedDeviceInfo info in _barcodeScannerSettings.supportedDevicesList)
            {
                // Registers each saved VID/PID before opening, so saved scanners open at startup.
                _barcodeScannerImpl.AddBarcodeDeviceSupport(info.Vid, info.Pid);
            }
            _barcodeScannerImpl.OpenAllSupportedDevices();
        }

        /// <summary>
        /// Метод сохранения настроек.
        /// </summary>
        protected void SaveSettings()
        {
            DeviceServiceSettings device_service_settings = DeviceServiceSettingsManager.GetDeviceServiceSettings();
            // The saved list is rebuilt from the impl, so the impl, not this class's field, is the
            // source of truth.
            device_service_settings.BarcodeSettings.supportedDevicesList = _barcodeScannerImpl.GetAllSupportedDevices();

            //сохранение настроек
            DeviceServiceSettingsManager.Save();
        }

        #region Control methods

        #region Methods for plugin-service interaction

        /// <summary>
        /// Метод добавления устройства в сканер штрих-кодов
        /// </summary>
        /// <param name="device_info">Параметр - информация об устройстве (содержит VID и PID)</param>
        /// <returns></returns>
        public JsonObject AddDevice(JsonObject device_info)
        {
            // Missing or non-numeric "vid"/"pid" throws straight to the caller; there is no error
            // wrapper here.
            Int32 vid = (Int32)(JsonNumber)device_info["vid"];
            Int32 pid = (Int32)(JsonNumber)device_info["pid"];

            // Devices are reopened only if the VID/PID was newly accepted; settings are saved
            // either way.
            bool result = _barcodeScannerImpl.AddBarcodeDeviceSupport(vid, pid);
            if (result)
            {
                _barcodeScannerImpl.OpenAllSupportedDevices();
            }

            //сохраняем настройки
            SaveSettings();

            //возвращаем результат
            return new JsonObject
            {
                { "result", result }
            };
        }

        /// <summary>
        /// Метод закрытия устройства сканера штрих-кодов
        /// </summary>
        /// <param name="device_info">Параметр - информация об устройстве (содержит VID и PID)</param>
        /// <returns></returns>
        public JsonObject RemoveDevice(JsonObject device_info)
        {
            Int32 vid = (Int32)(JsonNumber)device_info["vid"];
            Int32 pid = (Int32)(JsonNumber)device_info["pid"];

            // The device is closed even when removing support failed.
            bool result = _barcodeScannerImpl.RemoveBarcodeDeviceSupport(vid, pid);
            //закрываем ранее открытый сканер штриих кода
            _barcodeScannerImpl.CloseBarcodeDeviceRead(vid, pid);

            JsonObject res = new JsonObject();
            res.Add("result", result);
            
            //сохраняем настройки
            SaveSettings();

            return res;
        }

        public JsonObject RemoveAll()
        {
            string error_msg = null;
            bool result = false;

            try
            {

                // Only the supported list is cleared here; open devices are not explicitly closed
                // in this method.
                _barcodeScannerImpl.RemoveAllSupportedDevices();

                //сохраняем настройки
                SaveSettings();
                
               result = true;
            }
            catch (Exception e)
            {
                error_msg = e.Message;
                result = false;
            }

            return new JsonObject
            {
                { "result", result },
                { "error_message", error_msg }
            };
        }

        #region Controlling methods

        /// <summary>
        /// VID and PID are cut to 16 bits so they appear as 0..65535 in JSON.
        /// </summary>
        private JsonObject HidDeviceInfoToJson(HIDInfo device_info)
        {
            return new JsonObject {
                { "vid", (UInt16)device_info.Vid },
                { "pid", (UInt16)device_info.Pid },
                { "manufacturer", device_info.Manufacturer },
                { "path", device_info.Path },
                { "product", device_info.Product },
                { "serial_number", device_info.SerialNumber }
            };
        }

        private JsonObject SupportedDeviceInfoToJson(SupportedDeviceInfo device_info)
        {
            // Here the stored values are sent as they are, without the 16-bit cast used for HID
            // info.
            return new JsonObject{
                {"vid", device_info.Vid },
                {"pid", device_info.Pid }
            };
        }

        /// <summary>
        /// Метод получения списка всех устройств.
        /// </summary>
        /// <returns></returns>
        public JsonObject GetAllAvailableDevices()
        {
            //получаем список всех устройств с поддержкой протокола HID
            List< HIDInfo> available_devices_list = _barcodeScannerImpl.GetAllHidDevices();

            //подготовка возвращаемых данных
            JsonObject result = new JsonObject();
            JsonArray result_list = new JsonArray();

            foreach (HIDInfo device_info in available_devices_list)
            {
                //преобразуем данные об устройстве в формат json
                JsonObject device_info_Json = HidDeviceInfoToJson(device_info);

                result_list.Add(device_info_Json);
            }

            result.Add("available_devices", result_list);

            return result;
        }

        /// <summary>
        /// Метод получения списка поддерживаемых устройств.
        /// </summary>
        /// <returns></returns>
        public JsonObject GetAllSupportedDevices()
        {
            //получаем список поддерживаемых устройств
            List<SupportedDeviceInfo> supported_devices_list = _barcodeScannerImpl.GetAllSupportedDevices();

            //подготовка возвращаемых данных
            JsonObject result = new JsonObject();
            JsonArray result_list = new JsonArray();

            foreach (SupportedDeviceInfo device_info in supported_devices_list)
            {
                //преобразуем данные об устройстве в формат json
                JsonObject device_info_Json = SupportedDeviceInfoToJson(device_info);

                result_list.Add(device_info_Json);
            }

            result.Add("supported_devices", result_list);

            return result;
        }

        /// <summary>
        /// Метод получения списка всех открытых устройств.
        /// </summary>
        /// <returns></returns>
        public JsonObject GetOpenedDevices()
        {
            //получаем список всех открытых устройств
            List<HIDInfo> opened_devices_list = _barcodeScannerImpl.GetOpenedHidDevices();

            //подготовка возвращаемых данных
            JsonObject result = new JsonObject();
            JsonArray result_list = new JsonArray();

            foreach (HIDInfo device_info in opened_devices_list)
            {
                //преобразуем данные об устройстве в формат json
                JsonObject device_info_Json = HidDeviceInfoToJson(device_info);

                result_list.Add(device_info_Json);
            }

            result.Add("opened_devices", result_list);

            return result;
        }

        #endregion

        #endregion

        #region Depricated methods

        /// <summary>
        /// Метод добавления устройства "Сканер штрих-кодов" в управление плагином (добавление в список и открытие).
        /// Параметром является информация об устройстве ({ VID, PID }).
        /// </summary>
        /// <param name="added_device_info">Параметр - информация об устройстве (содержит VID и PID)</param>
        /// <returns></returns>
        public JsonObject AddBarcodeDevice(JsonObject added_device_info)
        {
            // Kept for older callers; same behaviour as AddDevice.
            return AddDevice(added_device_info);
        }

        /// <summary>
        /// Метод закрытия устройства "Сканер штрих-кодов".
        /// Параметром является информация об устройстве ({ VID, PID }).
        /// </summary>
        /// <param name="closed_deive_info">Параметр - информация об устройстве (содержит VID и PID)</param>
        /// <returns></returns>
        public JsonObject CloseBarcodeDevice(JsonObject closed_deive_info)
        {
            return RemoveDevice(closed_deive_info);
        }

        /// <summary>
        /// Метод закрытия всех устройств "Сканер штрих-кодов".
        /// </summary>
        public void CloseAllBarcodeDevices()
        {
            // The result object is discarded, so failures are invisible to callers.
            RemoveAll();
        }

        #endregion

        //инит устройства в плагине
        internal void Init()
        {
            //задаём обработчики событий реализации устройства
            SetEventsHandlers();
            //открываем все поддерживаемые устройства
            _barcodeScannerImpl.OpenAllSupportedDevices();
        }

        //выключение устройства в плагине
        internal void Shutdown()
        {
            //отменяем обработчики событий реализации устройства
            UnsetEventsHandlers();
            //закрываем все устройства, если что-то осталось не закрытым до сих пор
            _barcodeScannerImpl.StopAllSupportedDevices();
        }

        #region Events hadlers

        /// <summary>
        /// Метод задания обработчиков на реализации. 
        /// </summary>
        protected void SetEventsHandlers()
        {
            //задаём обработчик получения ШК по HID
            _barcodeScannerImpl.BarcodeEvent += BarcodeEventHandler;
            // Disconnect and device-change events are forwarded to the page along with scans.
            _barcodeScannerImpl.DeviceDisconnectedEvent += DeviceDisconnectedHandler;
            _barcodeScannerImpl.DevicesChangedEvent += DevicesChangedHandler;
        }

        /// <summary>
        /// Метод отмены обработчиков на реализации устройства "Сканер штрих-кодов"
        /// </summary>
        protected void UnsetEventsHandlers()
        {
            _barcodeScannerImpl.BarcodeEvent -= BarcodeEventHandler;
            _barcodeScannerImpl.DeviceDisconnectedEvent -= DeviceDisconnectedHandler;
            _barcodeScannerImpl.DevicesChangedEvent -= DevicesChangedHandler;
        }

        #endregion

        #endregion

        #endregion



        #region Event Handlers

        /// <summary>
        /// Обработчик возникновения событиия получения штрих-кода с устройства по HID
        /// </summary>
        /// <param name="sender">объект-отправитель</param>
        /// <param name="args">тип штрих-кода, штрих-код и информация о сканере</param>
        private void BarcodeEventHandler(object sender, BarcodeEventArgs args)
        {
            string log_str = $"С устройства BarcodeScanner прочитан код: {args.BarcodeNumber}";
            Log.WriteInfo(log_str);
            if (ToBrowserEvent != null)
            {
                JsonObject new_object = new JsonObject();
                // Carries the barcode type and scanner info, which the keyboard scanner event does
                // not.
                new_object.Add("barcode_type", args.BarcodeType);
                new_object.Add("barcode", args.BarcodeNumber);
                new_object.Add("scanner_info", HidDeviceInfoToJson(args.ScannerInfo));
                ToBrowserEventArgs to_web_args = 
                    new ToBrowserEventArgs("pluginsCallbackEvents", "onBarcodeScan", new object[] { new_object });
                ToBrowserEvent(this, to_web_args);
                string log_str1 = $"С устройства BarcodeScanner отправлен код в браузер: {args.BarcodeNumber}";
                Log.WriteDebug(log_str1);
            }
        }

        /// <summary>
        /// Обработчик отключения устройства по HID
        /// </summary>
        /// <param name="sender">объект-отправитель</param>
        /// <param name="args">информация об отключенном устройстве</param>
        private void DeviceDisconnectedHandler(object sender, DeviceDisconnectedEventArgs args)
        {
            if (ToBrowserEvent != null)
            {
                JsonObject json = new JsonObject();
                json.Add("device_info", HidDeviceInfoToJson(args.ScannerInfo));
                // Tells the page which device closed, with the same fields as the device lists.
                ToBrowserEventArgs to_web_args = new ToBrowserEventArgs("pluginsCallbackEvents", "onDeviceClosed", new object[] { json });
                ToBrowserEvent(this, to_web_args);
            }
        }

        private void DevicesChangedHandler(object sender)
        {
            if (ToBrowserEvent != null)
            {
                // Sent with no data; the page is expected to request the lists again.
                ToBrowserEventArgs to_web_args = new ToBrowserEventArgs("pluginsCallbackEvents", "onDevicesChanged", new object[] { });
                ToBrowserEvent(this, to_web_args);
            }
        }

        #endregion
    }
}
