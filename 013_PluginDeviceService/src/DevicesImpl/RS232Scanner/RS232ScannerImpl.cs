using System;
using System.Collections.Generic;
using System.IO.Ports;

namespace Plugin.DeviceService.DevicesImpl.RS232Scanner
{
    public class RS232ScannersSettings
    {
        public List<RS232ScannerSettings> scanners_settings = new List<RS232ScannerSettings>();
        public RS232ScannersSettings()
        {
        }
    }

    public class RS232ScannerSettings
    {
        public string com_port;
        public RS232ScannerSettings()
        {
        }
    }

    public class RS232CodeInfo
    {
        public string code;
        public string com_port;
        public RS232CodeInfo()
        {
        }
    }

    /// <summary>
    /// Wraps one serial port that delivers barcodes as text ended by CR or LF. The port opens only
    /// after SetComPort has succeeded and Run is called.
    /// </summary>
    class RS232ScannerImpl
    {
        // событие возникает, когда с подсоединённого COM порта что-то пришло
        public delegate void RS232CodeDelegate(object sender, RS232CodeInfo code_info);
        public event RS232CodeDelegate CodeReceivedEvent;

        // событие для ошибки порта
        public delegate void RS232PortErrorDelegate(object sender);
        public event RS232PortErrorDelegate RS232ErrorEvent;

        const string ComPortNamePrefix = "COM";

        // номер COM-порта
        private int _comPortNumber = -1;

        // признак, запущено ли устройство
        bool _isRun;

        // объект для синхронизации доступа к последовательному порту
        object _lockScannerSerial = new object();

        // порт, с которым работает объект
        SerialPort _scannerSerial;

        internal RS232ScannerImpl()
        {
            // Handlers are attached once here, so later Close and Open cycles in Run and Stop
            // reuse the same subscriptions.
            lock (_lockScannerSerial)
            {
                // создаём объект последовательного порта
                _scannerSerial = new SerialPort();
                _scannerSerial.ErrorReceived += SerialErrorReceivedHandler;
                _scannerSerial.DataReceived += SerialDataReceivedHandler;
            }

            // порт не установлен
            _comPortNumber = -1;
        }

        // деструктор
        ~RS232ScannerImpl()
        {
            lock (_lockScannerSerial)
            {
                // отписываемся от событий последовательного порта
                _scannerSerial.ErrorReceived -= SerialErrorReceivedHandler;
                _scannerSerial.DataReceived -= SerialDataReceivedHandler;
            }
        }

        /// <summary>
        /// Устанавливает COM порт, на котором должно работать устройство
        /// </summary>
        /// <param name="ComPortName"> COM порт</param>
        /// <returns> false - устройство уже запущено или имя порта некорректно</returns>
        internal bool SetComPort(string ComPortName)
        {
            bool result = false;

            // The port cannot change while the device runs. In that case this returns false and
            // keeps the current port.
            if (!_isRun)
            {
                // преобразовываем строку номер порта в номер порта
                int comPortNumber = ComPortNameToInt(ComPortName);

                if (comPortNumber >= 0)
                {
                    _comPortNumber = comPortNumber;

                    lock (_lockScannerSerial)
                    {
                        // Built from the parsed number, so "com3" is stored as "COM3".
                        _scannerSerial.PortName = ComPortNamePrefix + _comPortNumber;
                    }

                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Запуск считывателя штрих-кода
        /// </summary>
        /// <returns>true - запуск выполнен успешно, false - не получилось запустить из-за ошибки</returns>
        internal bool Run()
        {
            bool isRunSuccess = false;

            // если устройство не запущено и порт задан, то открываем порт
            if (!_isRun && _comPortNumber >= 0)
            {
                try
                {
                    lock (_lockScannerSerial)
                    {
                        // SerialPort.Open throws if the port is already open, so an open port is
                        // closed first.
                        if (_scannerSerial.IsOpen)
                        {
                            _scannerSerial.Close();
                        }                     

                        _scannerSerial.Open();
                    }

                    isRunSuccess = true;

                    _isRun = true;
                }
                catch (Exception)
                {
                    isRunSuccess = false;
                    lock (_lockScannerSerial)
                    {
                        // Any failure to open leaves the port closed and the device stopped, so
                        // Run can be called again.
                        _scannerSerial.Close();
                    }
                    _isRun = false;
                }
            }

            return isRunSuccess;
        }

        /// <summary>
        /// Останов устройства
        /// </summary>
        internal bool Stop()
        {
            bool result = false;

            // On a stopped device this returns false and does nothing.
            if (_isRun)
            {
                _isRun = false;

                lock (_lockScannerSerial)
                {
                    _scannerSerial.Close();
                }

                result = true;
            }

            return result;
        }

        /// <summary>
        /// Работает ли устройства
        /// </summary>
        internal bool IsRun()
        {
            return _isRun;
        }

        /// <summary>
        /// Возвращает номер COM-порта, с которым устройство должно работать
        /// </summary>
        /// <returns>номер COM-порта; если не заполнен, то -1</returns>
        internal int GetComPortNumber()
        {
            return _comPortNumber;
        }

        /// <summary>
        /// Возвращает имя COM-порта, с которым устройство должно работать
        /// </summary>
        /// <returns>имя COM-порта; если не заполнен, то null</returns>
        internal string GetComPortName()
        {
            string result = null;

            // Example: number 3 gives "COM3".
            if (_comPortNumber > 0)
            {
                result = String.Format("COM{0}", _comPortNumber);
            }

            return result;
        }

        /// <summary>
        /// Возвращает номер com-порта
        /// </summary>
        /// <param name="ComPortName"> имя com-порта</param>
        /// <returns>номер com-порта</returns>
        static internal int ComPortNameToInt(string ComPortName)
        {
            int comPortNumber = -1;

            try{

            // The name must be longer than the prefix, so null, "" and "COM" give -1. The prefix
            // match ignores case: "com7" gives 7 and "LPT1" gives -1.
            if (!String.IsNullOrEmpty(ComPortName) && (ComPortName.Length > ComPortNamePrefix.Length))
            {
                string str = ComPortName.Substring(0, ComPortNamePrefix.Length);
                str = str.ToUpper();
                if (str == ComPortNamePrefix)
                {
                    string strComPortNumber = ComPortName.Substring(ComPortNamePrefix.Length);
                    try
                    {
                        // Int32.Parse accepts a sign, so "COM-1" yields -1, which callers treat as
                        // unset. A non-numeric tail such as "COMx" also gives -1.
                        comPortNumber = Int32.Parse(strComPortNumber);
                    }
                    catch
                    {
                        comPortNumber = -1;
                    }
                }
            }
            }
            catch (Exception e)
            {
                Lib.Log.WriteError(String.Format("RS232ScannerImpl. Не удалось преобразовать строку с названием COM порта ({0}) в номер COM порта ({1})", ComPortName, e.ToString()));
            }

            return comPortNumber;
        }

        /// <summary>
        /// Последовательный порт обнаружил ошибку
        /// </summary>
        void SerialErrorReceivedHandler(object sender, SerialErrorReceivedEventArgs e)
        {
            // Listeners get only the sender. The error kind in e is not passed on.
            Lib.Log.WriteError(string.Format("Ошибка COM порта, используемого в RS232ScannerImpl. ", new object[] { }));
            Console.WriteLine("Error com port");

            if (this.RS232ErrorEvent != null)
            {
                this.RS232ErrorEvent(this);
            }
        }


        /// <summary>
        /// Keeps text from earlier reads until a line break arrives, because one DataReceived event
        /// may carry only part of a code.
        /// </summary>
        string CodeBuffer = "";

        /// <summary>
        /// Последовательный порт содержит полученные данные
        /// </summary>
        void SerialDataReceivedHandler(object sender, SerialDataReceivedEventArgs e)
        {
            SerialPort serialPort;
            string s;
            string portName;

            // SerialPort raises this on a worker thread. The lock keeps the read from overlapping
            // Open or Close in Run and Stop.
            lock (_lockScannerSerial)
            {
                serialPort = (SerialPort)sender;

                if (!serialPort.IsOpen)
                {
                    return;
                }

                s = serialPort.ReadExisting();

                portName = serialPort.PortName;
            }

            CodeBuffer += s;

            //если пришли последний символ строки, то формируем событие
            int lineEnd;
            while ((lineEnd = CodeBuffer.IndexOfAny(new char[] { '\r', '\n' })) >= 0)
            {
                // The text before the first line break is taken and TrimEnd drops trailing spaces,
                // e.g. "12345\r\n" gives "12345". The rest stays in the buffer for the next pass.
                string code = CodeBuffer.Substring(0, lineEnd).TrimEnd();
                CodeBuffer = CodeBuffer.Substring(lineEnd + 1);

                // A bare line break only resets the buffer and raises no event.
                if (code != "")
                {
                    // пришло сообщение со сканированным штрих-кодом
                    if (this.CodeReceivedEvent != null)
                    {
                        RS232CodeInfo rs232codeInfo = new RS232CodeInfo();
                        rs232codeInfo.code = code;
                        rs232codeInfo.com_port = portName;
                        this.CodeReceivedEvent(this, rs232codeInfo);
                    }

                    // The code is printed even when no listener is subscribed.
                    Console.WriteLine(String.Format("com scanner data: {0} ({1})", code, portName));
                }
            }
        }
    }
}
