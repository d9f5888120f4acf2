/*
 * Keeps the list of RS232 barcode scanners, one implementation object per COM port, and persists
 * their port names through DeviceServiceSettingsManager. The constructor rebuilds the list from
 * saved settings without starting anything. Init enables browser events and runs the scanners, and
 * Shutdown disables events and stops them. AddDevice, RemoveDevice and RemoveAll change the list
 * and save it at once. Codes and port errors come back through handlers attached when a scanner
 * enters the list, and are forwarded through ToBrowserEvent while forwarding is enabled.
 */
using System;
using System.Collections.Generic;

using Lib;
using Json;

namespace Plugin.DeviceService
{
    internal class RS232Scanner : ISBISObject
    {
        //Список устройств (сканеров)
        private List<DevicesImpl.RS232Scanner.RS232ScannerImpl> _ScannersImpl = new List<DevicesImpl.RS232Scanner.RS232ScannerImpl>();

        /// <summary>
        /// True only between Init and Shutdown; outside that window handlers stay attached, but
        /// their events are dropped.
        /// </summary>
        private Boolean _SendBrowserEvents;

        private event ToBrowserEventHandler _ToBrowserEvent;
        /// <summary>
        /// Explicit accessors over a private event let the handlers null-check and invoke it
        /// directly.
        /// </summary>
        public event ToBrowserEventHandler ToBrowserEvent
        {
            add { _ToBrowserEvent += value; }
            remove { _ToBrowserEvent -= value; }
        }


        public RS232Scanner()
        {
            // Saved scanners are registered here but started only by Init.
            LoadSettings();
        }

        //Запуск имплементации сканера
        public void RunAll()
        {
            // Run results are ignored; a scanner that fails to start stays in the list as stopped.
            foreach (DevicesImpl.RS232Scanner.RS232ScannerImpl s in _ScannersImpl)
            {
                s.Run();
            }
        }

        //Добавление и включение устройства
        public JsonObject AddDevice(JsonObject json_params)
        {
            Boolean is_correct = true;
            String com_port_name = null;
            Boolean result = false;

            try
            {
                // Any exception here, such as a missing key or a value that is not a string, makes
                // the result false and skips saving.
                com_port_name = (String)((JsonString)json_params["com_port"]);
            }
            catch
            {
                is_correct = false;
            }
            
            if (is_correct)
            {
                // Scanners are matched by port number rather than by name string.
                Int32 port_number = DevicesImpl.RS232Scanner.RS232ScannerImpl.ComPortNameToInt(com_port_name);

                DevicesImpl.RS232Scanner.RS232ScannerImpl scanner_im = new DevicesImpl.RS232Scanner.RS232ScannerImpl();

                // The port result matters only when no scanner exists for the port; otherwise this
                // new instance is discarded.
                Boolean is_set_port = scanner_im.SetComPort(com_port_name);

                // ищем уже работающий сканер на порту com_port_name 
                DevicesImpl.RS232Scanner.RS232ScannerImpl running_scanner_im = FindScannerImpl(port_number);

                // если не нашли, то пробуем запустить, если все ок - добавляем в список работающих,
                if (running_scanner_im == null)
                {
                    // A new scanner joins the list only if its port was set and it started, so
                    // failed ports are never saved.
                    if (is_set_port && scanner_im.Run())
                    {
                        AddScannerImpl(scanner_im);
                        result = true;
                    }
                }
                // если нашли и он в работе, то успех
                else
                {
                    // An existing stopped scanner is restarted in place; an already running one
                    // counts as success.
                    if (!running_scanner_im.IsRun())
                    {
                        if (running_scanner_im.Run())
                        {
                            result = true;
                        }
                    }
                    else
                    {
                        result = true;
                    }
                }

                if (result == false)
                {
                    scanner_im = null;
                }

                //Сохраняем настройки в файл
                SaveSettings();
            }
            
            //Возвращаем результат выполнения функции
            JsonObject ret_val = new JsonObject{{ "result", result }};
            // The response has the form {"result": true} or {"result": false}.
            return ret_val;
        }

        //Удаление устройства
        public JsonObject RemoveDevice(JsonObject device_json)
        {
            Boolean result = false;

            Boolean is_correct = true;
            String com_port_name = null;
            
            try
            {
                com_port_name = (String)((JsonString)device_json["com_port"]);
            }
            catch
            {
                is_correct = false;
            }

            if (is_correct)
            {
                Int32 port_number = DevicesImpl.RS232Scanner.RS232ScannerImpl.ComPortNameToInt(com_port_name);

                var kbd_im = FindScannerImpl(port_number);

                // Removing a port with no scanner still reports success and saves.
                if (kbd_im != null)
                {
                    RemoveScannerImpl(kbd_im);
                }

                result = true;

                //Сохраняем настройки в файл только если все ок
                SaveSettings();
            }

            //Возвращаем результат выполнения функции
            JsonObject ret_val = new JsonObject{{ "result", result }};
            return ret_val;
        }

        //Удаление всех работающих сканеров в имплементации
        public void RemoveAll()
        {
            // Iterates over a copy because RemoveScannerImpl removes from _ScannersImpl, and
            // changing a list inside its own foreach throws.
            List<DevicesImpl.RS232Scanner.RS232ScannerImpl> scanners = new List<DevicesImpl.RS232Scanner.RS232ScannerImpl>(_ScannersImpl);

            foreach (DevicesImpl.RS232Scanner.RS232ScannerImpl scanner in scanners)
            {
                RemoveScannerImpl(scanner);
            }

            //Сохраняем настройки в файл
            SaveSettings();
        }

        //запрос информации об устройствах, для обновления списка на сервере
        public JsonObject GetDevicesInfo()
        {
            // Every listed scanner is reported, stopped ones included, each as an object with
            // "com_port" and "is_run" inside the "rs232_devices_info" array.
            JsonObject ret_val = new JsonObject();
            JsonArray devices = new JsonArray();

            foreach (DevicesImpl.RS232Scanner.RS232ScannerImpl scanner_im in _ScannersImpl)
            {
                JsonObject device = new JsonObject();

                device.Add("com_port", scanner_im.GetComPortName());
                device.Add("is_run", scanner_im.IsRun());

                devices.Add(device);
            }
            
            ret_val.Add("rs232_devices_info", devices);
            return ret_val;
        }

        //Обработчик прочитанного штрихкода
        private void ScannerCodeReceivedHandler(object sender, DevicesImpl.RS232Scanner.RS232CodeInfo code_info)
        {
            // Every code is logged, even while browser forwarding is off.
            Log.WriteInfo(String.Format("С устройства RS232Scanner прочитан код: {0} ({1})", code_info.code, code_info.com_port));

            //Посылка события в браузер через сервер
            if (_SendBrowserEvents && _ToBrowserEvent != null)
            {
                JsonObject res = new JsonObject();
                res.Add("barcode", code_info.code);
                res.Add("com_port", code_info.com_port);

                // The browser receives an "onBarcodeScan" call under "pluginsCallbackEvents" with
                // one object holding "barcode" and "com_port".
                ToBrowserEventArgs toBrowserArgs = new ToBrowserEventArgs("pluginsCallbackEvents", "onBarcodeScan", new object[] { res });

                _ToBrowserEvent(this, toBrowserArgs);

                Log.WriteDebug(String.Format("С устройства RS232Scanner отправлен код в браузер: {0} ({1})", code_info.code, code_info.com_port));
            }
        }

        //Обработчик истечения таймаута в RS232 порту - рассинхронизация комп-порта по приему
        private void RS232ErrorHandler(object sender)
        {
            //Посылка события в браузер через сервер
            if (_SendBrowserEvents && _ToBrowserEvent != null)
            {
                // Port errors are forwarded with an empty argument list.
                ToBrowserEventArgs toBrowserArgs = new ToBrowserEventArgs("pluginsCallbackEvents", "onRS232Error", new object[] { });

                _ToBrowserEvent(this, toBrowserArgs);
            }
        }

        //Добавление имплементации
        private void AddScannerImpl(DevicesImpl.RS232Scanner.RS232ScannerImpl impl)
        {
            //Регистрируем события
            impl.CodeReceivedEvent += new DevicesImpl.RS232Scanner.RS232ScannerImpl.RS232CodeDelegate(ScannerCodeReceivedHandler);
            // Handlers are attached when a scanner is added and detached in RemoveScannerImpl, so
            // only listed scanners report here.
            impl.RS232ErrorEvent += new DevicesImpl.RS232Scanner.RS232ScannerImpl.RS232PortErrorDelegate(RS232ErrorHandler);
            _ScannersImpl.Add(impl);
        }

        //Удаление имплементации списка работающих сканеров
        private void RemoveScannerImpl(DevicesImpl.RS232Scanner.RS232ScannerImpl impl)
        {
            //Отрегистрируем события
            impl.CodeReceivedEvent -= new DevicesImpl.RS232Scanner.RS232ScannerImpl.RS232CodeDelegate(ScannerCodeReceivedHandler);
            // A new delegate with the same target and method equals the attached one, so removal
            // works without the original instance. The scanner is stopped before it leaves the
            // list.
            impl.RS232ErrorEvent -= new DevicesImpl.RS232Scanner.RS232ScannerImpl.RS232PortErrorDelegate(RS232ErrorHandler);
            impl.Stop();
            _ScannersImpl.Remove(impl);
        }

        internal void Init()
        {
            // Forwarding is switched on before the scanners start, so codes read right after start
            // are not dropped.
            SetEventsHandlers();

            //Автозапуск сканеров
            RunAll();
        }

        internal void Shutdown()
        {
            // Forwarding is switched off first. StopAll keeps the scanners in the list and does
            // not save, so the next Init starts them again.
            UnsetEventsHandlers();

            //Отрубаем все
            StopAll();
        }


        //Загрузка настроек
        protected void LoadSettings()
        {
            // Load runs first so the returned settings reflect the file.
            DeviceServiceSettingsManager.Load();
            DeviceServiceSettings deviceSettings = DeviceServiceSettingsManager.GetDeviceServiceSettings();

            //Настройки имплементации
            DevicesImpl.RS232Scanner.RS232ScannersSettings impl_settings = deviceSettings.RS232ScannersSettings;

            //Создаем имплементацию и добавляем в список работающих сканеров
            foreach (DevicesImpl.RS232Scanner.RS232ScannerSettings sc_settings in impl_settings.scanners_settings)
            {
                DevicesImpl.RS232Scanner.RS232ScannerImpl impl = new DevicesImpl.RS232Scanner.RS232ScannerImpl();

                String com_port_name = sc_settings.com_port;
                // A saved entry with an empty port still gets a scanner in the list, just without
                // a port set.
                if (!String.IsNullOrEmpty(com_port_name))
                {
                    impl.SetComPort(com_port_name);
                }

                AddScannerImpl(impl);
            }
        }

        //Сохранение настроек
        protected void SaveSettings()
        {
            DeviceServiceSettings deviceSettings = DeviceServiceSettingsManager.GetDeviceServiceSettings();

            DevicesImpl.RS232Scanner.RS232ScannersSettings impl_settings = deviceSettings.RS232ScannersSettings;
            // The saved list is rebuilt from scratch to mirror _ScannersImpl, stopped scanners
            // included.
            impl_settings.scanners_settings.Clear();

            //Записываем настройки
            foreach (DevicesImpl.RS232Scanner.RS232ScannerImpl impl in _ScannersImpl)
            {
                DevicesImpl.RS232Scanner.RS232ScannerSettings sc_settings = new DevicesImpl.RS232Scanner.RS232ScannerSettings();
                sc_settings.com_port = impl.GetComPortName();

                impl_settings.scanners_settings.Add(sc_settings);
            }

            DeviceServiceSettingsManager.Save();
        }

        protected void SetEventsHandlers()
        {
            _SendBrowserEvents = true;
        }

        protected void UnsetEventsHandlers()
        {
            _SendBrowserEvents = false;
        }

        //остановка всех имплементаций
        protected void StopAll()
        {
            foreach (DevicesImpl.RS232Scanner.RS232ScannerImpl s in _ScannersImpl)
            {
                s.Stop();
            }
        }

        //Поиск имплементации
        protected DevicesImpl.RS232Scanner.RS232ScannerImpl FindScannerImpl(Int32 com_port_number)
        {
            // Returns the first scanner on that port number, or null.
            DevicesImpl.RS232Scanner.RS232ScannerImpl found_impl = null;
            foreach (DevicesImpl.RS232Scanner.RS232ScannerImpl scanner in _ScannersImpl)
            {
                if (scanner.GetComPortNumber() == com_port_number)
                {
                    found_impl = scanner;
                    break;
                }
            }

            return found_impl;
        }
    }
}
