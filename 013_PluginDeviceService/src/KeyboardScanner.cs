using Json;
using Plugin.DeviceService.DevicesImpl.KeyboardScanner;
using System;
using System.Collections.Generic;
using Lib;
using Plugin.DeviceService.WindowsInput;
using Plugin.DeviceService.DevicesImpl;

namespace Plugin.DeviceService
{
    /// <summary>
    /// Класс работы с клавиатурным сканером.
    /// </summary>
    internal class KeyboardScanner : ISBISObject
    {

        #region Properties
        //событие отправки параметра в браузер
        public event ToBrowserEventHandler ToBrowserEvent;

        //управляющий объект работы с устройством "Клавиатурный сканер"
        private KeyboardScannerImpl _keyboardScannerImpl;

        //настройки устройства "Клавиатурный сканер"
        private KeyboardScannerSettings _keyboardScannerSettings = new KeyboardScannerSettings();

        #endregion


        #region Constructor

        /// <summary>
        /// Конструктор класса работы с клавиатурным сканером.
        /// </summary>
        public KeyboardScanner()
        {
            //создаём объект работы с устройством "Клавиатурный сканер"
            _keyboardScannerImpl = new KeyboardScannerImpl();
            //загрузка настроек из файла настроек
            LoadSettings();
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

            //получение настроек устройства "Клавиатурный сканер" из менеджера настроек
            DeviceServiceSettings device_service_settings = DeviceServiceSettingsManager.GetDeviceServiceSettings();
            // The settings object is shared by reference with the manager, so later edits to its
            // fields are what SaveSettings persists.
            _keyboardScannerSettings = device_service_settings.KeyboardSettings;
            //установка настроек в объект работы с устройством
            //префикс
            _keyboardScannerImpl.SetPrefix(_keyboardScannerSettings.prefix);
            //суффикс
            _keyboardScannerImpl.SetSuffix(_keyboardScannerSettings.suffix);
            //таймаут
            _keyboardScannerImpl.SetSymbolTimeout(_keyboardScannerSettings.timeout);
           
        }

        /// <summary>
        /// Метод сохранения настроек.
        /// </summary>
        protected void SaveSettings()
        {
            //сохранение настроек устройства "Клавиатурный сканер" в менеджер настроек
            DeviceServiceSettings device_service_settings = DeviceServiceSettingsManager.GetDeviceServiceSettings();
            // Reassigns the same shared object back; needed if the manager's settings were
            // replaced by a later Load.
            device_service_settings.KeyboardSettings = _keyboardScannerSettings;
            //сохранение настроек
            DeviceServiceSettingsManager.Save();
        }

        /// <summary>
        /// Метод добавления устройства в клавиатурный сканер
        /// </summary>
        /// <param name="settings">settings - параметры</param>
        /// <returns></returns>
        public JsonObject AddDevice(JsonObject settings)
        {
            // Any failure below, including a bad cast of an array element, ends up as result false
            // with the exception message.
            bool result = false;
            string error_message = null;
            try
            {
                //префикс
                JsonArray prefix;
                //суффикс
                JsonArray suffix;
                //таймаут
                Int32 timeout = -1;
                // Wraps extraction errors so the browser gets one message naming the
                // keyboard-scanner fields; a missing key or wrong JSON type lands here.
                try
                {
                    //извлекаем параметры
                    //префикс
                    prefix = (JsonArray)settings["prefix"];
                    //суффикс
                    suffix = (JsonArray)settings["suffix"];
                    //таймаут
                    timeout = (Int32)(JsonNumber)settings["timeout"];
                }
                catch (Exception e)
                {
                    throw new Exception(String.Format("Неверные поля или их значения при добавлении устройства, работающего как клавиатурный сканер ({0})", e.Message));
                }

                List<VirtualKeyCode> prefix_list = new List<VirtualKeyCode>();
                List<VirtualKeyCode> suffix_list = new List<VirtualKeyCode>();

                foreach (JsonNumber prefix_key in prefix)
                {
                    // The number goes Int32 to UInt16 to key code; values outside 0..65535 wrap
                    // silently in an unchecked context, e.g. 65549 becomes 13.
                    prefix_list.Add((VirtualKeyCode)((UInt16)((Int32)prefix_key)));
                }

                foreach (JsonNumber suffix_key in suffix)
                {
                    suffix_list.Add((VirtualKeyCode)((UInt16)((Int32)suffix_key)));
                }

                // Remember whether the scanner was running so it is restarted only if it was,
                // after the new settings are applied.
                bool impl_is_run = _keyboardScannerImpl.IsRun();

                if (impl_is_run)
                {
                    _keyboardScannerImpl.Stop();
                }

                // All three setters run before the check, so a failed one can leave the others
                // already applied to the running impl.
                bool timeout_result = _keyboardScannerImpl.SetSymbolTimeout(timeout);
                bool prefix_result = _keyboardScannerImpl.SetPrefix(prefix_list);
                bool suffix_result = _keyboardScannerImpl.SetSuffix(suffix_list);
                if (!prefix_result || !suffix_result || !timeout_result)
                {
                    throw new Exception("Не удалось установить префикс, суффикс или таймаут.");
                }

                // The stored settings change only after every setter succeeded; on failure the
                // saved file keeps the previous values.
                _keyboardScannerSettings.prefix = prefix_list;
                _keyboardScannerSettings.suffix = suffix_list;
                _keyboardScannerSettings.timeout = timeout;

                // If the check above throws, the scanner stays stopped even though it was running
                // before.
                if (impl_is_run)
                {
                    _keyboardScannerImpl.Start();
                }
                //сохраняем настройки
                SaveSettings();
                //устанавливаем флаг об успешном выполнении операции
                result = true;
            }
            catch (Exception ex)
            {
                //устанавливаем флаг об ошибке
                result = false;
                //выставляем сообщение об ошибке
                error_message = ex.Message;
            }

            return new JsonObject
            {
                { "result", result },
                { "error_message", error_message }
            };
        }

        /// <summary>
        /// Метод удаления устройства
        /// </summary>
        /// <param name="settings">settings - параметры</param>
        /// <returns></returns>
        public JsonObject RemoveDevice(JsonObject settings)
        {
            bool result = false;
            string error_message = null;
            try
            {
                if (_keyboardScannerImpl.IsRun())
                {
                    _keyboardScannerImpl.Stop();
                }
                // Empty prefix and suffix mark the device as absent; GetDevicesInfo reports a
                // keyboard device only when the prefix is non-empty. The timeout is left as it
                // was.
                List<VirtualKeyCode> prefix = new List<VirtualKeyCode>();
                List<VirtualKeyCode> suffix = new List<VirtualKeyCode>();
                // Setter results are ignored here, unlike in AddDevice.
                _keyboardScannerImpl.SetPrefix(prefix);
                _keyboardScannerImpl.SetSuffix(suffix);
                _keyboardScannerSettings.prefix = prefix;
                _keyboardScannerSettings.suffix = suffix;

                //сохраняем настройки
                SaveSettings();
                //устанавливаем флаг об успешном выполнении операции
                result = true;
            }
            catch (Exception ex)
            {
                //выставляем сообщение об ошибке
                error_message = ex.Message;
            }

            return new JsonObject
            {
                { "result", result },
                { "error_message", error_message }
            };
        }

        /// <summary>
        /// Метод удаления всех устройств
        /// </summary>
        /// <returns></returns>
        public JsonObject RemoveAll()
        {
            // Same effect as RemoveDevice, since there is only one keyboard scanner.
            string error_message = null;
            bool result = false;
            try
            {
                if (_keyboardScannerImpl.IsRun())
                {
                    _keyboardScannerImpl.Stop();
                }
                //префикс
                List<VirtualKeyCode> prefix = new List<VirtualKeyCode>();
                //суффикс
                List<VirtualKeyCode> suffix = new List<VirtualKeyCode>();
                _keyboardScannerImpl.SetPrefix(prefix);
                _keyboardScannerImpl.SetSuffix(suffix);
                _keyboardScannerSettings.prefix = prefix;
                _keyboardScannerSettings.suffix = suffix;

                //сохраняем настройки
                SaveSettings();
                result = true;
            }
            catch (Exception ex)
            {
                error_message = ex.Message;
                result = false;
            }
            return new JsonObject
            {
                { "result", result },
                { "error_message", error_message }
            };
        }

        /// <summary>
        /// Метод старта всех устройств
        /// </summary>
        /// <returns></returns>
        public JsonObject StartAll()
        {
            // No try/catch: an exception from Start reaches the caller instead of a result object.
            bool result = _keyboardScannerImpl.Start();
            return new JsonObject
            {
                { "result", result }
            };
        }

        /// <summary>
        /// Метод остановки всех устройств
        /// </summary>
        /// <returns></returns>
        public JsonObject StopAll()
        {
            bool result = _keyboardScannerImpl.Stop();
            return new JsonObject
            {
                { "result", result }
            };
        }

        /// <summary>
        /// Метод получения информации об устройстве клавиатурного сканера.
        /// </summary>
        /// <returns>информация об устройстве Объект (Информация об устройстве)</returns>
        public JsonObject GetDevicesInfo()
        {
            JsonObject result = new JsonObject();
            JsonArray keyboard_array = new JsonArray();
            // A non-empty prefix is the only sign that a keyboard scanner is configured; the array
            // holds at most one element.
            List<VirtualKeyCode> prefix = _keyboardScannerSettings.prefix;
            //если префикс клавиатурного сканера не пуст, значит подключено клав. сканнер
            if (prefix.Count != 0)
            {
                JsonObject new_element = new JsonObject();
                bool is_run = _keyboardScannerImpl.IsRun();
                new_element.Add("is_run", is_run);
                keyboard_array.Add(new_element);
            }
            result.Add("keyboard_devices_info", keyboard_array);

            return result;
        }


        #region Events hadlers

        /// <summary>
        /// Метод задания обработчиков на реализации.
        /// </summary>
        protected void SetEventsHandlers()
        {
            //задаём обработчик строкового кода с клавиатурного сканера
            _keyboardScannerImpl.KeyboardScannerStringCodeEvent += KeyboardScannerEventHandler;
        }

        /// <summary>
        /// Метод отмены обработчиков на реализации устройства клавиатурного считывателя.
        /// </summary>
        protected void UnsetEventsHandlers()
        {
            //отменяем обработчик строкового кода с клавиатурного сканера
            _keyboardScannerImpl.KeyboardScannerStringCodeEvent -= KeyboardScannerEventHandler;
        }

        #endregion


        //инит устройства в плагине
        internal void Init()
        {
            //задаём обработчики событий реализации устройства
            SetEventsHandlers();
        }

        //выключение устройства в плагине
        internal void Shutdown()
        {
            //отменяем обработчики событий реализации устройства
            UnsetEventsHandlers();
            //останавливаем устройство
            _keyboardScannerImpl.Stop();
        }

        #endregion


        #region Event Handlers

        /// <summary>
        /// Обработчик возникновения событиия получения строкового кода с устройства 
        /// </summary>
        /// <param name="sender">объект-отправитель</param>
        /// <param name="code">код</param>
        private void KeyboardScannerEventHandler(object sender, String code)
        {
            // Written to the console as well as the log.
            Console.WriteLine("code = {0}", code);
            Log.WriteInfo(String.Format("С устройства KeyboardScanner прочитан код: {0}", code));
            // The code is still logged when no browser subscriber is attached, but then nothing is
            // sent.
            if (ToBrowserEvent != null)
            {
                JsonObject result = new JsonObject();
                //код устройства
                result.Add("barcode", code);

                // Same channel and event name as the HID barcode scanner, so the page handles both
                // sources alike, but this payload has only "barcode".
                ToBrowserEventArgs args = new ToBrowserEventArgs("pluginsCallbackEvents", "onBarcodeScan", new Object[] { result });
                ToBrowserEvent(this, args);
                Log.WriteDebug(String.Format("С устройства KeyboardScanner отправлен код в браузер: {0}", code));
            }
        }

        #endregion
    }
}
