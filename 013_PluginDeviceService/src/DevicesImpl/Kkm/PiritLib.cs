using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using Json;

namespace Plugin.DeviceService.DevicesImpl.Kkm
{
    /// <summary>
    /// Static wrapper over PiritLib.dll. Every public method returns the driver's error code, which
    /// callers compare against DriverErrorCode.SUCCESS. Text is sent as code page 866 bytes. Money
    /// is sent as an integer count of hundredths of the decimal amount, so 12.34 becomes 1234.
    /// </summary>
    class PiritLib
    {
        /// <summary>
        /// Separator between fields in response payloads, the ASCII file separator 0x1C.
        /// </summary>
        private const char SPLITER = '\u001C';
        /// <summary>
        /// Count of header characters at the start of the data buffer that come before the payload.
        /// </summary>
        private const int DATA_OFFSET = 6;
        /// <summary>
        /// Used both for BaudRate.DefaultRate and for any unlisted rate.
        /// </summary>
        private const int DefaultSpeed = 57600;

        //описание ошибки загрузки библиотеки
        private static string DllNotFoundErrorDesc = "";

        //Структура, которая возвращается некоторыми функциями DLL
        //Значения полей обновляются выполнением любой команды
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct MData
        {
            //Состояние последней выполненной исполняемой функции
            public Int32 errCode;


            //Состояние ККТ ERC_Status modificated
            [MarshalAs(UnmanagedType.U1)]
            public byte fatalStatus;
            [MarshalAs(UnmanagedType.U1)]
            public byte currentFlagsStatus;


            //Состояние принтера OCR
            [MarshalAs(UnmanagedType.U1)]
            public byte printerFlagsStatus;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 11)]
            public string printerFlags;
            [MarshalAs(UnmanagedType.U1)]
            public byte documentStatus;
            [MarshalAs(UnmanagedType.U1)]
            public byte errCodeEx;
            [MarshalAs(UnmanagedType.U1)]
            public byte enImagesKKT;
            [MarshalAs(UnmanagedType.U1)]
            public byte enImagesFwKkt;
            [MarshalAs(UnmanagedType.U1)]
            public byte enImagesController;
            [MarshalAs(UnmanagedType.U1)]
            public byte enImagesFwP;
            /// <summary>
            /// Field order and sizes must match the native struct exactly; reordering or resizing
            /// any field shifts every field after it. dataLength counts the payload characters
            /// after the header.
            /// </summary>
            public Int32 dataLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 300)]
            public char[] data;

        };
        /// <summary>
        /// Blittable counterpart of MData, used as the return type of the native query calls. A
        /// struct holding a string and a marshaled array cannot be returned by value from a
        /// P/Invoke call. The fixed 300-byte buffer keeps this one blittable, and
        /// StringFromMDataHelper then reads its bytes through MData's layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private unsafe struct MDataHelper
        {
            public Int32 errCode;
            [MarshalAs(UnmanagedType.U1)]
            public byte fatalStatus;
            [MarshalAs(UnmanagedType.U1)]
            public byte currentFlagsStatus;
            [MarshalAs(UnmanagedType.U1)]
            public byte documentStatus;
            [MarshalAs(UnmanagedType.U1)]
            public byte errCodeEx;
            public Int32 dataLength;
            public fixed byte data[300];

        };
        //структура для дат: 2 символа день, 2 месяц, 2 год
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct MPiritDate
        {
            /// <summary>
            /// Sequential layout: a 4-byte year followed by two single bytes. The order must match
            /// the native struct.
            /// </summary>
            public Int32 year;
            [MarshalAs(UnmanagedType.U1)]
            public byte month;
            [MarshalAs(UnmanagedType.U1)]
            public byte day;
        };


        //структура для времени: 2 символа час, 2  минута , 2 секунды
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct MPiritTime
        {
            /// <summary>
            /// Three single bytes in hour, minute, second order, matching the native struct.
            /// </summary>
            [MarshalAs(UnmanagedType.U1)]
            public byte hour;
            [MarshalAs(UnmanagedType.U1)]
            public byte minute;
            [MarshalAs(UnmanagedType.U1)]
            public byte second;
        };



        //Отменить открытый документ 
        [DllImport("PiritLib.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        public static extern int libCancelDocument();

        //отмена либо прошлая операция, либо подготовка до -отмена оплаты или печати
        //Выполнить обрезку чековой ленты 
        [DllImport("PiritLib.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        public static extern int libCutDocument();

        //Подача ленты библиотечной функцией до отрезания
        [DllImport("PiritLib.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        public static extern int scrollPaper();


        //Итог чека в Простом режиме
        //уплата уже подготовленного чека, но не подведя результат в ККТ
        //Команда позволяет подвести итог суммы предыдущих начислений, 
        //вывести итог на индикатор ККТ, распечатать и, если указана команда на запоминание, запомнить даннуюю сумму, 
        //как общую сумму к оплате по данному документу.
        //Рассчитывает сумму чека
        [DllImport("PiritLib.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        public static extern int libSubTotal();

        //Сравнить сумму чека. 
        //Проверяет полную накопленную сумму 
        //Команда сравнивает введеную сумму и сумму промежуточного итога. 
        //Возвращает код ошибки равный нулю в случае если сумма полностью или частично внесена
        [DllImport("PiritLib.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        public static extern int libCompareSum(int sum);


        //Открыть денежный ящик
        [DllImport("PiritLib.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        public static extern int libOpenCashDrawer(int pulseDuration = 150);

        //Звуковой сигнал
        [DllImport("PiritLib.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        public static extern int libBeep(int duration = 500);

        //Открыть соединение с com-портом
        [DllImport("PiritLib.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern int openPort([MarshalAs(UnmanagedType.LPStr)]string portName, int speed);

        //Закрыть соединение с com-портом
        [DllImport("PiritLib.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern int closePort();

        //Начало работ с кассой перед началом операций
        [DllImport("PiritLib.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern int commandStart();

        //Запрос статуса ККТ
        [DllImport("PiritLib.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern int getStatusFlags(out int fatalStatus, out int currentFlagsStatus, out int documentStatus);

        //Закрыть чек с печатью или без
        [DllImport("PiritLib.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern MDataHelper libCloseDocument(byte cutPaper);

        //Печать Х-отчета
        [DllImport("PiritLib.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern int libPrintXReport(byte[] nameCashier);

        //Печать Z-отчета

        [DllImport("PiritLib.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern int libPrintZReport(byte[] nameCashier, Int32 options);

        //Открыть чек
        [DllImport("PiritLib.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern int libOpenDocument(byte type, sbyte numDepart, byte[] nameCashier);

        //Печать строки
        [DllImport("PiritLib.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern int libPrintString(byte[] textStr, byte attribute);


        //Печать штриходова
        [DllImport("PiritLib.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern int libPrintBarCode(
            byte posText,
            byte widthBarCode,
            byte heightBarCode,
            byte typeBarCode,
            byte[] barCode);

        //Регистрация позиции в простом режиме
        [DllImport("PiritLib.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern int libAddPosition(
            byte[] goodsName,
                       byte[] barcode,
                       Int32 quantity,
                       Int32 price,
                       sbyte taxNumber,
                       Int32 numGoodsPos,
                       sbyte numDepart);

        //Регистрация скидки или наценки в простом режиме
        [DllImport("PiritLib.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern int libAddDiscount(byte typeDiscount, byte[] nameDiscount, Int32 sum);
        //typeDiscount: 0x00 - скидка процентом
        //                      0x01 - скидка в рублях на чек
        //                      0x02, 0x03 - аналог значений 0x00, 0x01 соответственно
        //                       
        //name – описание скидки (до 32 символов)
        //value - размер скидки: для скидки процентом передавать в тысячных долях процента (150 = 15,0%)
        //    для скидки в рублях на чек передавать в копейках

        //Регистрация скидки или наценки в простом режиме
        [DllImport("PiritLib.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern int libAddMargin(byte typeMargin, byte[] nameMargin, Int32 sum);
        // - наценка процентом
        //     0x01 - наценка в рублях на чек
        //     0x02, 0x03 - аналог значений 0x00, 0x01 соответственно
        // name – описание наценки (до 32 символов)
        // value - размер наценки: для наценки процентом передавать в тысячных долях процента (150 = 15,0%)
        //     для наценки в рублях на чек передавать в копейках без учета положения переключателя налоговых ставок


        //Регистрация оплаты
        [DllImport("PiritLib.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern int libAddPayment(byte typePayment, Int32 sum, byte[] infoStr);

        //Внесение/изъятие денег денег
        [DllImport("PiritLib.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern int libCashInOut(byte[] infoStr, Int32 sum);

        //Установка скорости com-порта
        [DllImport("PiritLib.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern int libSetSpeed(byte numSpeed);

        [DllImport("PiritLib.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern MDataHelper libGetPiritDateTime();

        [DllImport("PiritLib.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern int libSetPiritDateTime(MPiritDate date, MPiritTime time);

        //Запрос данных ККМ
        [DllImport("PiritLib.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern MDataHelper libGetCountersAndRegisters(byte numRequest);

        //Запрос общих данных ККМ
        [DllImport("PiritLib.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern MDataHelper libGetKKTInfo(byte numRequest);

        //Запрос данных последнего чека
        [DllImport("PiritLib.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern MDataHelper libGetReceiptData(byte numRequest);

        //Запрос информации об ошибке
        [DllImport("PiritLib.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern MDataHelper libGetExErrorInfo(byte numRequest);

        //Запрос информации о EKT
        [DllImport("PiritLib.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern MDataHelper libGetInfoFromECT(byte number, Int32 dataL1, Int32 dataL2);

        //Запрос таблиц ККТ
        [DllImport("PiritLib.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern MDataHelper libReadSettingsTable(byte number, Int32 index);

        //Запись таблиц ККТ
        [DllImport("PiritLib.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern Int32 libWriteSettingsTable(byte number, Int32 index, byte[] value);

        /// <summary>
        /// Проверка фатального статуса на включения конкретного значения
        /// </summary>
        /// <param name="fs">Общий фатальный статус</param>
        /// <param name="statusToCheck">флаг для проверки</param>
        /// <returns></returns>
        public static bool CheckFatalStatus(FatalStatus fs, FatalStatus statusToCheck)
        {
            // True only when every bit of statusToCheck is set in fs. A statusToCheck of 0 always
            // returns true.
            return ((fs & statusToCheck) == statusToCheck);
        }
        /// <summary>
        /// Расшифровка Фатально сосятояния
        /// </summary>
        /// <param name="fs">флаг для расшифровки</param>
        /// <returns></returns>
        public static string FatalStatusDescription(FatalStatus fs)
        {
            // Matches exact values only. A value with more than one flag set gets the default
            // text, so test and describe flags one at a time.
            switch (fs)
            {
                case FatalStatus.NVRIncorrectCheckSum: { return "Неверная контрольная сумма NVR"; }
                case FatalStatus.ConfigIncorrectCheckSum: { return "Неверная контрольная сумма в конфигурации"; }
                case FatalStatus.FM_InteraceError: { return "Ошибка интерфейса с ФП"; }
                case FatalStatus.FM_IncorrectCheckSum: { return "Неверная контрольная сумма фискальной памяти"; }
                case FatalStatus.FM_WriteError: { return "Ошибка записи в фискальную память"; }
                case FatalStatus.FiscalModuleNotAuth: { return "Фискальный модуль не авторизован"; }
                case FatalStatus.ECTP_FatalError: { return "Фатальная ошибка ЭКЛЗ"; }
                case FatalStatus.ECTP_FM_Contradiction: { return "Расхождение данных ФП и ЭКЛЗ"; }
                default: { return "Неизвестный статус фатального состояния"; }
            }
        }

        /// <summary>
        /// Проверка текущего статуса на включения конкретного значения
        /// </summary>
        /// <param name="cs">Общий текущий статус</param>
        /// <param name="statusToCheck">флаг для проверки</param>
        /// <returns></returns>
        public static bool CheckCurrentStatus(CurrentStatus cs, CurrentStatus statusToCheck)
        {
            // True only when every bit of statusToCheck is set in cs. A statusToCheck of 0 always
            // returns true.
            return ((cs & statusToCheck) == statusToCheck);
        }

        /// <summary>
        /// Проверка статуса документа на включения конкретного значения
        /// </summary>
        /// <param name="dt">Общий текущий статус</param>
        /// <param name="statusToCheck">флаг для проверки(берется из первых 4 бит)</param>
        /// <returns></returns>
        public static bool CheckDocumentType(DocumentType dt, int statusToCheck)
        {
            // Only the low four bits of statusToCheck are compared. For example, 0x21 is masked to
            // 1 and matches a DocumentType with value 1.
            int statusToCheckChanged = statusToCheck & 15;
            return ((byte)dt == statusToCheckChanged);
        }

        /// <summary>
        /// Расшифровка текущего состояния
        /// </summary>
        /// <param name="cs">флаг для расшифровки</param>
        /// <returns></returns>
        public static string CurrentStatusDescription(CurrentStatus cs)
        {
            // Matches exact values only. A combined flag value gets the default text.
            switch (cs)
            {
                case CurrentStatus.BeginnigOfWorkNotCalled: { return "Не была вызвана функция 'Начало работы'"; }
                case CurrentStatus.NonFiscalMode: { return "Нефискальный режим"; }
                case CurrentStatus.SessionIsOpen: { return "Смена открыта"; }
                case CurrentStatus.SessionIsOutOf24: { return "Смена больше 24 часов"; }
                case CurrentStatus.ECTP_ArchiveClosed: { return "Архив ЭКЛЗ закрыт"; }
                case CurrentStatus.ECTP_IsNotActivated: { return "ЭКЛЗ не активирована"; }
                case CurrentStatus.NoFM_ToCloseSession: { return "Нет памяти для закрытия смены в ФП"; }
                case CurrentStatus.IncorrectPasswordToFM: { return "Был введен неверный пароль доступа к ФП"; }
                case CurrentStatus.NotClosedSessionNeedToRepeat: { return "Не было завершено закрытие смены, необходимо повторить операцию"; }
                default: { return "Неизвестный текущий статус"; }
            }
        }

        /// <summary>
        /// Описание ошибки выполнения
        /// </summary>
        /// <param name="errCode"></param>
        /// <returns></returns>
        public static string DriverErrorDescription(int errCode)
        {
            switch (errCode)
            {
                // Returns the message stored by the last caught DllNotFoundException.
                case (int)DriverErrorCode.E_NOT_PIRIT_DLL: { return DllNotFoundErrorDesc; }//E_NOT_PIRIT_DLL
                case (int)DriverErrorCode.DLL_NOT_FOUND: { return "Не найдены некоторые библиотеки для работы с ККМ"; }  //DLL_NOT_FOUND
                case (int)DriverErrorCode.SUCCESS: { return "Команда выполнена без ошибок"; }   //SUCCESS 
                case (int)DriverErrorCode.DENIED_AT_THIS_MODE: { return "Функция невыполнима при данном статусе ККТ"; } //DENIED_AT_THIS_MODE
                case (int)DriverErrorCode.WRONG_FUNCTION_NUMBER: { return "В команде указан неверный номер функции"; }    //WRONG_FUNCTION_NUMBER
                case (int)DriverErrorCode.WRONG_COMAND_FORMAT: { return "Некорректный формат или параметр команды"; }   //WRONG_COMAND_FORMAT
                case (int)DriverErrorCode.OVERFLOW_COM_PORT_BUFFER: { return "Переполнение буфера коммуникационного порта"; }    //OVERFLOW_COM_PORT_BUFFER
                case (int)DriverErrorCode.TIMEOUT: { return "Таймаут при передаче байта информации"; } //TIMEOUT
                case (int)DriverErrorCode.WRONG_PASSWORD: { return "В протоколе указан неверный пароль"; }    //WRONG_PASSWORD
                case (int)DriverErrorCode.CRC_ERROR: { return "Ошибка контрольной суммы в команде"; } //CRC_ERROR
                case (int)DriverErrorCode.PAPER_END: { return "Конец бумаги"; } //PAPER_END
                case (int)DriverErrorCode.PRINTER_NOT_READY: { return "Принтер не готов"; }   //PRINTER_NOT_READY
                case (int)DriverErrorCode.OVER_24_HOURS_SESSION: { return "Текущая смена больше 24 часов. Установка даты времени больше чем на 24 часа"; }   //OVER_24_HOURS_SESSION
                case (int)DriverErrorCode.OVER_8_MIN_DIFFERENT: { return "Разница во времени, ККТ и указанной в команде начала работы, больше 8 минут"; }    //OVER_8_MIN_DIFFERENT
                case (int)DriverErrorCode.DATETIME_TRY_EARLY_THAN_DOCUMENT: { return "Вводимая дата более ранняя, чем дата последней фискальной операции"; } //DATETIME_TRY_EARLY_THAN_DOCUMENT
                case (int)DriverErrorCode.WRONG_PASSWROD_FM: { return "Неверный пароль доступа к ФП"; }   //WRONG_PASSWROD_FM
                case (int)DriverErrorCode.OUT_RESULT: { return "Отрицательный результат"; } //OUT_RESULT
                case (int)DriverErrorCode.NEED_CLOSE_SESSION: { return "Для выполнения команды необходимо закрыть смену"; }   //NEED_CLOSE_SESSION
                case (int)DriverErrorCode.FATAL_KKT_ERROR: { return "Фатальная ошибка ККТ. Причины возникновения данной ошибки можно уточнить в 'Статусе фатальных ошибок ККТ'"; } //FATAL_KKT_ERROR
                case (int)DriverErrorCode.NO_MEMORY_FOR_OPERATION: { return "Нет свободного места в фискальной памяти ККТ"; }  //NO_MEMORY_FOR_OPERATION
                case (int)DriverErrorCode.ECTP_FORMAT: { return "Некорректный  формат или параметр команды ЭКЛЗ"; }  //ECTP_FORMAT
                case (int)DriverErrorCode.ECTP_STATE: { return "Некорректное состояние ЭКЛЗ"; }  //ECTP_STATE
                case (int)DriverErrorCode.ECTP_CRASH: { return "Авария ЭКЛЗ"; } //ECTP_CRASH
                case (int)DriverErrorCode.CRIPTO_CRASH: { return "Авария КС (Криптографического сопроцессора) в составе ЭКЛЗ"; }   //CRIPTO_CRASH
                case (int)DriverErrorCode.NO_ECTP_RESOURCE: { return "Исчерпан временной ресурс использования ЭКЛЗ"; }   //NO_ECTP_RESOURCE
                case (int)DriverErrorCode.ECTP_FULL: { return "ЭКЛЗ переполнена"; } //ECTP_FULL
                case (int)DriverErrorCode.WRONG_TIME: { return "Неверные дата или время"; }  //WRONG_TIME
                case (int)DriverErrorCode.NO_DATA_REQUESTED: { return "Нет запрошенных данных"; }    //NO_DATA_REQUESTED
                case (int)DriverErrorCode.ANSWER_OVERLOAD: { return "Переполнение (отрицательный итог документа, слишком много отделов для клиента)"; }  //ANSWER_OVERLOAD
                case (int)DriverErrorCode.ECT_NO_ANSWER: { return "Нет ответа от ЭКЛЗ"; }    //ECT_NO_ANSWER
                case (int)DriverErrorCode.ERROR_ECT_TRANSFER: { return "Ошибка при обмене данными с ЭКЛЗ"; }    //ERROR_ECT_TRANSFER
                // Codes from 1001 up come from the library's own packet and file handling and are
                // matched as literals, not enum members.
                case 1001: { return "При приёме: первый байт не STX"; }
                case 1002: { return "При приёме: не совпадает ID пакета"; }
                case 1003: { return "При приёме: не совпадает номер команды 1-ый байт"; }
                case 1004: { return "При приёме: не совпадает номер команды 2-ой байт"; }
                case 1005: { return "При приёме: последний байт не ETX"; }
                case 1006: { return "При приёме: ошибка контрольной суммы CRC"; }
                case 1007: { return "При отправке данных данные отправились не полностью"; }
                case 1008: { return "При приёме: слишком короткий пакет"; }
                case 1100: { return "Ошибка открытия/создания файла"; }
                case 1101: { return "Ошибка чтения из файла"; }
                case 1102: { return "Ошибка записи в файл"; }
                case 2000: { return "Порт не открыт"; }
                default: { return "Неизвестная ошибка драйвера"; } //UNKNOWN
            }
           
        }

        /// <summary>
        /// Описание ошибки 01-ой ошибки на основе exErrCode
        /// </summary>
        /// <param name="exCode"></param>
        /// <returns></returns>
        public static string Ex_01h_ErrorDescription(int exCode)
        {
            switch (exCode)
            {
                case (int)Ex_01h_ErrorCode.DOESNT_EXIST: { return "Ошибок \"(01h)  Функция невыполнима при данном статусе ККТ\" не было."; }  //не было 01h
                case (int)Ex_01h_ErrorCode.NOT_CALLED_START: { return "Не была вызвана функция \"Начало работы\""; }   //Не была вызвана функция "Начало работы"
                case (int)Ex_01h_ErrorCode.NONFISCAL_MODE: { return "Нефискальный режим"; }  //'Нефискальный режим
                case (int)Ex_01h_ErrorCode.ARCHIVE_IS_CLOSED: { return "Архив ЭКЛЗ закрыт"; } //'Архив ЭКЛЗ закрыт
                case (int)Ex_01h_ErrorCode.ECTR_DISABLED: { return "ЭКЛЗ не активирована"; } //'ЭКЛЗ не активирована
                case (int)Ex_01h_ErrorCode.ECTR_ENABLED: { return "ЭКЛЗ активирована"; } //'ЭКЛЗ активирована
                case (int)Ex_01h_ErrorCode.NONERG_TOCLOSE_SESSION: { return "Нет памяти для закрытия смены в ФП"; } //'Нет памяти для закрытия смены в ФП
                case (int)Ex_01h_ErrorCode.WRONG_PASSWORD_TOFM: { return "Был введен неверный пароль доступа к ФП"; }    //'Был введен неверный пароль доступа к ФП
                case (int)Ex_01h_ErrorCode.DOCUMENT_IS_NOT_OPEN: { return "Документ не был открыт"; }    //'Документ не был открыт
                case (int)Ex_01h_ErrorCode.PREVIOUS_DOCUMENT_IS_NOT_CLOSED: { return "Предыдущий документ не закрыт"; } //'Предыдущий документ не закрыт
                case (int)Ex_01h_ErrorCode.REVERT_ON_COPY_OF_DOCUMENT: { return "Сторнирование на копии документа"; }
                case (int)Ex_01h_ErrorCode.DOC_STATUS_NOT_1: { return "Состояние документа не равно 1 (см. Состояние документа)"; }
                case (int)Ex_01h_ErrorCode.DOC_STATUS_NOT_1_OR_2: { return "Состояние документа не равно 1 или 2 (см. Состояние документа)"; }
                case (int)Ex_01h_ErrorCode.DOC_STATUS_NOT_1_OR_2_OR_3: { return "Состояние документа не равно 1 или 2 или 3 (см. Состояние документа)"; }
                case (int)Ex_01h_ErrorCode.DOC_STATUS_NOT_4: { return "Состояние документа не равно 4 (см. Состояние документа)"; }
                case (int)Ex_01h_ErrorCode.DOCUMENT_IS_CLOSED_IN_ECTP: { return "Документ закрыт в ЭКЛЗ"; }
                case (int)Ex_01h_ErrorCode.DOC_ISNT_SELL_OR_RETURN: { return "Документ не является продажей или возвратом"; }
                case (int)Ex_01h_ErrorCode.DOC_ISNT_IN_OR_OUT: { return "Документ не является внесением или изъятием"; }
                case (int)Ex_01h_ErrorCode.DOC_ISNT_SERVICE: { return "Документ не является сервисным"; }
                case (int)Ex_01h_ErrorCode.DOC_IS_SERVICE: { return "Документ является сервисным"; }
                case (int)Ex_01h_ErrorCode.WRONG_ACTIVATED_ECTP: { return "Установлена ЭКЛЗ, активированная в составе другой ККТ"; }
                case (int)Ex_01h_ErrorCode.FATAL_ECTP_ERROR: { return "Фатальная ошибка ЭКЛЗ"; }
                default: { return "Функция невыполнима при данном статусе ККТ, причина неизвестна"; } //UNKNOWN
            }
        }

        /// <summary>
        /// Описание статуса ЭКЛЗ с екАчетом бита блокировки
        /// </summary>
        /// <param name="exCode"></param>
        /// <returns></returns>
        public static string ECTP_LocksStatus(int exCode)
        {
            string result = string.Empty;
            // Zero means no lock bits are set and yields an empty string instead of a description.
            if (exCode == 0) return result;
            List<int> bits=new List<int>();
            Dictionary<int, string> bitDescriptions = new Dictionary<int, string>();
            bitDescriptions.Add(0, "Установлена ЭКЛЗ, активированная в составе другой ККТ");
            bitDescriptions.Add(1, "ЭКЛЗ не найдена");
            bitDescriptions.Add(2, "Не был закрыт архив ЭКЛЗ");
            bitDescriptions.Add(3, "Ошибка теста архива ЭКЛЗ");
            bitDescriptions.Add(4, "Ошибка связи с  ЭКЛЗ");
            bitDescriptions.Add(5, "Не завершена операция закрытия смены");
            bitDescriptions.Add(6, "Расхождение номеров смен ЭКЛЗ и ФП");
            //инициализация. посмотреть на какую позицию есть поставлена единица,(в каком бите),и внести в массив
            for (int i = 0; i < 7; i++)
            {
                // Only bits 0–6 are examined. A nonzero exCode whose set bits are all above bit 6
                // leaves bits empty, and bits[0] below then throws. Negative codes still read
                // their low seven bits, because >> keeps the low bits intact.
                if ((((exCode >> i) & 1) == 1))
                {
                    bits.Add(i);
                }
            }
            //если единица была другна, будет создана единственная строка 
            //если было несколько,то для каждой будет найдено значение в словаре
            //по значению бита и множество значений объединится на основе разделителя
            if (bits.Count == 1) return bitDescriptions[bits[0]];
            else
            {
                // The descriptions are joined in ascending bit order. For exCode 5 (bits 0 and 2)
                // the result is the bit 0 text, then ", ", then the bit 2 text.
                result = bitDescriptions[bits[0]];
                for (int i = 1; i < bits.Count; i++)
                    result = result + ", " + bitDescriptions[bits[i]];
            }
            return result;
            
        }

        /// <summary>
        /// Открыть com-порт
        /// </summary>
        /// <param name="port">номер порта 1-9</param>
        /// <param name="rate">скорость передачи данных порта, по умолчанию 57600</param>
        /// <returns>Код возврата:
        /// 0 – успешное завершения;
        /// другое значение – номер ошибки на стороне ККТ.</returns>
        public static int OpenPort(int port, BaudRate rate = BaudRate.DefaultRate)
        {
            try
            {
                int baudRate;
                // The BaudRate enum is mapped to a real speed before the native call. For example,
                // port 3 with the default rate opens "COM3" at 57600.
                Int32 status = GetSpeed(rate, out baudRate);
                if (status != (int)DriverErrorCode.SUCCESS) return status;
                return openPort(string.Format("COM{0}", port), baudRate);
            }
            catch (DllNotFoundException ex)
            {
                // The message is stored in a static field shared by all callers, so a later
                // failure overwrites an earlier one.
                DllNotFoundErrorDesc = ex.Message;
                return (int)DriverErrorCode.E_NOT_PIRIT_DLL;
            }
        }

        /// <summary>
        /// Закрыть com-порт
        /// </summary>
        /// <returns></returns>
        public static int ClosePort()
        {
            try
            {
                return closePort();
            }
            catch (DllNotFoundException ex)
            {
                DllNotFoundErrorDesc = ex.Message;
                return (int)DriverErrorCode.E_NOT_PIRIT_DLL;
            }
        }

        
        /// <summary>
        /// Работа с драйвером. Вызывать для:
        ///- открытия соединения с принтером и анализа ответа;
        /// – проверки флагов фатальной ошибки, если ранее было заявлено
        /// статусы фатальной ошибки или общей ошибке в текущем флаге состояния
        /// устройства.
        /// – анализа ошибки, если ранее было заявлено статус ошибки в текущем
        /// флаге состояния устройства, или биты вывода СО указывают на
        /// необходимость открыть СМЕНУ или ОТКРЫТЬ ЧЕК.
        /// – открытия СМЕНЫ и ОТКРЫТИЯ ЧЕКА
        /// – регистрации оплаты кассовой сумме СМЕНЫ и закрытия ЧЕКА
        /// </summary>
        /// <returns>
        /// 0 – успешное завершения;
        /// другое значение – код ошибки.
        /// </returns>
        public static int CommandStart()
        {
            try
            {
                return commandStart();
            }
            catch (DllNotFoundException ex)
            {
                DllNotFoundErrorDesc = ex.Message;
                return (int)DriverErrorCode.E_NOT_PIRIT_DLL;
            }
        }

        /// <summary>
        /// Запрос флагов ККТ
        /// </summary>
        /// <returns></returns>
        public static int GetStatusFlags(out StatusFlags flags)
        {
            // Unlike OpenPort, ClosePort and CommandStart, this does not catch
            // DllNotFoundException.
            int fatalStatus, currentFlagsStatus, documentStatus;
            int result = getStatusFlags(out fatalStatus, out currentFlagsStatus, out documentStatus);
            // flags is filled even when the call fails. Check the returned code before trusting
            // the flag values.
            flags = new StatusFlags();
            flags.Fatal = (FatalStatus)fatalStatus;
            flags.Current = (CurrentStatus)currentFlagsStatus;
            flags.DocumentStatus = documentStatus;
            return result;
        }

        /// <summary>
        /// Печать отчета без гашения
        /// </summary>
        /// <param name="nameCashier">Имя Кассира</param>
        /// <returns></returns>
        public static int PrintXReport(string nameCashier)
        {
            return libPrintXReport(Encoding.GetEncoding(866).GetBytes(nameCashier));
        }

        /// <summary>
        /// печать z-отчета
        /// </summary>
        /// <param name="nameCashier">имя кассира</param>
        /// <returns></returns>
        public static int PrintZReport(string nameCashier)
        {
            // Options are always 0.
            return libPrintZReport(Encoding.GetEncoding(866).GetBytes(nameCashier), 0);
        }

        /// <summary>
        /// Открыть чек в простом режиме
        /// </summary>
        /// <param name="nameCashier">Имя кассира</param>
        /// <param name="type">Тип чека (продажа, возврат)</param>
        /// <returns></returns>
        public static int OpenDocument(DocumentType type, string nameCashier)
        {
            // The department is always 1. type is sent as its byte value.
            return libOpenDocument((byte)type, 1, Encoding.GetEncoding(866).GetBytes(nameCashier));
            /*
            type: Тип чека
                (0x00 - продажа,
                0x01 - покупка,
                0x02 - возврат продажи,
                 0x03 - возврат покупки)
             */
        }

        /// <summary>
        /// Закрыть чек с печатью или без
        /// </summary>
        /// <returns></returns>
        public unsafe static int CloseDocument()
        {
            // The argument 0 is always passed, so the paper is never cut here.
            MDataHelper dataHelper2 = libCloseDocument(0);//Всегда закрытие с печатью
            
            // Same pointer reinterpretation as StringFromMDataHelper; only errCode is used.
            IntPtr dHPointer = new IntPtr(&dataHelper2);   
            MData dataHelper = ((MData)Marshal.PtrToStructure(dHPointer, typeof(MData)));
            return dataHelper.errCode;
        }



        /// <summary>
        /// Печать строки
        /// </summary>
        /// <param name="textStr">Текст для печати</param>
        /// <param name="attrs">Шрифт</param>
        /// <returns></returns>
        public static int PrintString(string textStr, FontAttrs attrs=FontAttrs.Font10x20Bold)
        {
            // The text is encoded as code page 866 bytes. Strings longer than 42 characters go
            // through PrintLongString.
            return  libPrintString(Encoding.GetEncoding(866).GetBytes(textStr), (byte)attrs);
            /*
            DWORD libPrintString(WCHAR* textStr, BYTE attribute);
            Печатает указанную строку.
            Входные параметры
            textStr - указатель на строку для печати (макс. 42 символа).
            attribute – описание см. ниже.:
            0x00 – шрифт 12x24
            0x01 – шрифт 12x24 жирный
            0x02 – шрифт 12x24 двойная ширина
            0x03 – шрифт 12x48
            0x04 – шрифт 12x48 жирный
            0x05 – шрифт 12x48 двойной интервал
            0x10 – журнал 10x20
            */
        }

        public static int PrintLongString(string textStr)
        {
            int result = (int)(DriverErrorCode.SUCCESS);
            // Splits the text into 42-character chunks, the per-line limit of libPrintString. A
            // 100-character text prints 42, 42 and 16 characters. Because the loop runs Length /
            // 42 + 1 times, an 84-character text runs three times with a final empty chunk, and an
            // empty text prints one empty line. textStr must not be null.
            for (int i = 0; i < (textStr.Length / 42) + 1; i++)
            {

                int length = Math.Min(textStr.Length - i * 42, 42);
                string substring1 = textStr.Substring(i * 42, length);
                result = PrintString(substring1, FontAttrs.Font10x20Bold);
                // Stops at the first chunk the device rejects and returns that code. Chunks
                // already printed stay printed.
                if (result != (int)(DriverErrorCode.SUCCESS)) return result;

            }
            return result;
        }
        /// <summary>
        /// Печать штриходова
        /// </summary>
        /// <param name="pos">Позиция номера штрихкода</param>
        /// <param name="width">Ширина</param>
        /// <param name="height">Высота</param>
        /// <param name="type">Тип штрихкода</param>
        /// <param name="barCode">Сам штрихкод</param>
        /// <returns></returns>
        public static int PrintBarCode(LinBarCodeTextPos pos, int width, int height, BarCodeType type, string barCode)
        {
            // Width and height are checked before the byte casts below, so out-of-range values are
            // rejected with distinct codes instead of wrapping. For example, width 300 would
            // otherwise become 44.
            if (width < 2 || width > 8) return 1000017;
            if (height < 1 || height > 255) return 1000018;
            return libPrintBarCode((byte)pos, (byte)width, (byte)height, (byte)type, Encoding.GetEncoding(866).GetBytes(barCode));
        }


        /// <summary>
        /// Регистрация позиции в простом режиме
        /// </summary>
        /// <param name="goodsName">Наименование</param>
        /// <param name="quantity">Количество</param>
        /// <param name="price">Цена</param>
        /// <returns></returns>
        public static int AddPosition(string goodsName, double quantity, decimal price)
        {

            return libAddPosition(Encoding.GetEncoding(866).GetBytes(goodsName),
              Encoding.Default.GetBytes(""),
                (int)(quantity * 1000),   //(100)-1 pc...
                (int)(price * 100),
                (sbyte)(1),
                (sbyte)(1),
                (sbyte)(1)
        );
            /*
            quantity – количество (в штуках или граммах с учетом запятых: 0020010 = 20,010 шт = 20,010 кг).
            taxNumber – номер налоговой ставки
            numGoodsPos- — номер позиции
            price – цена (в копейках)
            goodsName - имя товара
            */
        }

        /// <summary>
        /// Регистрация скидки в простом режиме
        /// </summary>
        /// <param name="typeDiscount">Вид</param>
        /// <param name="nameDiscount">Наименование</param>
        /// <param name="sum">Размер скидки. Для скидки процентом запоминать в тысячных долях процента (150 = 15,0%), иначе копейки</param>
        /// <returns></returns>
        public static int AddDiscount(int typeDiscount, string nameDiscount, decimal sum)
        {
            int i;
            // Types 0x00 and 0x02 are scaled by 1000: sum 12.5 gives 12500. Every other type
            // is scaled by 100: sum 12.34 gives 1234. Both casts truncate toward zero.
            if (typeDiscount == 0x00 || typeDiscount == 0x02)
                i = (int)(sum * 1000);
            else
                i = (int)(sum * 100);
            return libAddDiscount((byte)(typeDiscount), Encoding.GetEncoding(866).GetBytes(nameDiscount), i);
            //typeDiscount: 0x00 - скидка процентом
            //                      0x01 - скидка в рублях на чек
            //                      0x02, 0x03 - аналог значений 0x00, 0x01 соответственно
            //                       
            //name – описание скидки (до 32 символов)
            //value - размер скидки: для скидки процентом передавать в тысячных долях процента (150 = 15,0%)
            //    для скидки в рублях на чек передавать в копейках

        }

        /// <summary>
        /// Регистрация наценки в простом режиме
        /// </summary>
        /// <param name="typeMargin">Вид</param>
        /// <param name="nameMargin">Имя</param>
        /// <param name="sum">Размер наценки. Для наценки процентом запоминать в тысячных долях процента (150 = 15,0%), иначе копейки</param>
        /// <returns></returns>
        public static int AddMargin(int typeMargin, string nameMargin, decimal sum)
        {
            int i;
            // Same scaling as AddDiscount: types 0x00 and 0x02 give sum × 1000, and any other type gives
            // sum × 100, truncated.
            if (typeMargin == 0x00 || typeMargin == 0x02)
                i = (int)(sum * 1000);
            else
                i = (int)(sum * 100);

            return libAddMargin((byte)(typeMargin), Encoding.GetEncoding(866).GetBytes(nameMargin), i);
            // - наценка процентом
            //     0x01 - наценка в рублях на чек
            //     0x02, 0x03 - аналог значений 0x00, 0x01 соответственно
            // name – описание наценки (до 32 символов)
            // value - размер наценки: для наценки процентом передавать в тысячных долях процента (150 = 15,0%)
            //     для наценки в рублях на чек передавать в копейках без учета положения переключателя налоговых ставок

        }

        /// <summary>
        /// Регистрация оплаты
        /// </summary>
        /// <param name="typePayment">1 - наличными</param>
        /// <param name="sum">Сумма</param>
        /// <param name="infoStr">Данные о банке</param>
        /// <returns></returns>
        public static int AddPayment(int typePayment, decimal sum, string infoStr)
        {
            // typePayment is cast to byte, so values above 255 wrap. The sum is sent in
            // hundredths, truncated.
            return libAddPayment((byte)typePayment, (int)(sum * 100), Encoding.GetEncoding(866).GetBytes(infoStr));

        }

        /// <summary>
        /// Сравнить сумму
        /// </summary>
        /// <param name="sum">Сумма</param>
        /// <returns></returns>
        public static int CompareSum(decimal sum)
        {
            // Sent in hundredths, truncated, so 99.999 is compared as 9999.
            return libCompareSum((int)(sum * 100));
        }

        /// <summary>
        /// Работа с деньгами
        /// </summary>
        /// <param name="infoStr">Описание</param>
        /// <param name="sum">Сумма. Положительное значение – внесение денег, отрицательное – выемка</param>
        /// <returns></returns>
        public static int CashInOut(string infoStr, decimal sum)
        {
            // The sign is kept through the scaling, so -50.00 is sent as -5000 and 50.00 as 5000.
            // Fractions below a hundredth are truncated toward zero.
            return libCashInOut(Encoding.GetEncoding(866).GetBytes(infoStr), (int)(sum * 100));
        }

        /// <summary>
        /// Convert Index to BaudRate
        /// </summary>
        /// <param name="rate">BaudRate's Index</param>
        /// <param name="baudRate">Return baudRate to settings pot</param>
        /// <returns></returns>
        public static int GetSpeed(BaudRate rate, out int baudRate)
        {
            switch (rate)
            {
                case (BaudRate.Rate_4800): baudRate = 4800; break;
                case (BaudRate.Rate_9600): baudRate = 9600; break;
                case (BaudRate.Rate_19200): baudRate = 19200; break;
                case (BaudRate.Rate_38400): baudRate = 38400; break;
                case (BaudRate.DefaultRate): baudRate = DefaultSpeed; break;
                case (BaudRate.Rate_115200): baudRate = 115200; break;
                // Any rate not listed falls back to 57600, and the method always reports SUCCESS.
                default: baudRate = DefaultSpeed; break;
            }
            return (int)(DriverErrorCode.SUCCESS);
        }

        /// <summary>
        /// Convert BaudRate to Index, and send it to driver
        /// </summary>
        /// <param name="baudRate">Setting COM-port for driver</param>
        /// <returns></returns>
        public static int SetSpeed(int baudRate)
        {
            BaudRate rate;
            switch (baudRate)
            {
                case (4800): rate = BaudRate.Rate_4800; break;
                case (9600): rate = BaudRate.Rate_9600; break;
                case (19200): rate = BaudRate.Rate_19200; break;
                case (38400): rate = BaudRate.Rate_38400; break;
                case (DefaultSpeed): rate = BaudRate.DefaultRate; break;
                case (115200): rate = BaudRate.Rate_115200; break;
                // An unlisted speed, for example 14400, is sent as the default-rate index instead
                // of failing.
                default: rate = BaudRate.DefaultRate; break;
            }
            // The enum's byte value is sent as the speed index, not the speed itself.
            return libSetSpeed((byte)rate);
        }

        /// <summary>
        /// Возвращает дату и время
        /// </summary>
        /// <param name="dt">форматированное datetime</param>
        /// <returns></returns>
        public static int GetPiritDateTime(out DateTime dt)
        {
            string strtResult;
            int result = libGetPiritDateTime(out strtResult);
            if (result != (int)DriverErrorCode.SUCCESS)
            {
                // On failure dt is set to the local clock, not a device value. Callers must check
                // the returned code before using dt.
                dt = DateTime.Now;
                return result;
            }
            // Parses day, month, two-digit year, hour, minute and second. A null provider means
            // the current culture, which decides the century of the two-digit year. Any text not
            // in this exact 12-digit shape throws FormatException, because no exception is caught
            // here.
            dt = DateTime.ParseExact(strtResult, "ddMMyyHHmmss", null);
            return result;
            /*
            0 – успешно
            1 – не найден pirit.dll
            2000 – порт не открыт
            */



        }

        /// <summary>
        /// Each part except the year is cast to byte, so values above 255 wrap, and no range check
        /// is done before sending. The year is passed as a full Int32.
        /// </summary>
        public static int libSetPiritDateTime(int day, int month, int year, int hour, int min, int sec)
        {
            MPiritDate date = new MPiritDate();
            MPiritTime time = new MPiritTime();

            date.year = year;
            date.month = (byte)month;
            date.day = (byte)day;

            time.hour = (byte)hour;
            time.minute = (byte)min;
            time.second = (byte)sec;
            return libSetPiritDateTime(date, time);

            /*
                year – год (2 шестнадцатеричных символа);
                month - месяц (2 шестнадцатеричных символа);
                day – день (2 шестнадцатеричных символа);
                hour - час (2 шестнадцатеричных символа);
                minute - минута (2 шестнадцатеричных символа);
                second - секунда (2 шестнадцатеричных символа);
            */
        }
        public static int GetSessionNumber(out int sessionNumber)
        {
            string raw;
            // Request 1 of the counters. The session number is the second field of the response. A
            // parse failure yields 0 while the returned code stays SUCCESS.
            int result = libGetCountersAndRegisters(1, out raw);
            if (result != (int)DriverErrorCode.SUCCESS)
            {
                sessionNumber = 0;
                return result;
            }
            string str = GetOneStringFromRaw(raw);
            try
            {
                sessionNumber = Int32.Parse(str);
            }
            catch (Exception)
            {
                // Callers cannot tell a parse failure from a real session number 0 by the returned
                // code alone.
                sessionNumber = 0;
            }
            return result;

        }
        public static int GetNextDocNumber(out int nextDocNumber)
        {
            string raw;
            // GetKKTInfo has already extracted a single field, so raw is parsed as is.
            int result = GetKKTInfo(8, out raw);
            if (result != (int)DriverErrorCode.SUCCESS)
            {
                nextDocNumber = 0;
                return result;
            }
            try
            {
                nextDocNumber = Int32.Parse(raw);
            }
            catch (Exception)
            {
                // A parse failure yields 1 here, unlike the other parsers in this class, which
                // yield 0. The returned code still stays SUCCESS.
                nextDocNumber = 1;
            }
            return result;

        }

        public static int GetKKTInfo(int numRequest, out string value)
        {
            string raw;
            int res = libGetKKTInfo((byte)numRequest, out raw);
            if (res != (int)DriverErrorCode.SUCCESS)
            {
                value = "";
                return res;
            }

            // Returns the second field of the response, trimmed.
            value = GetOneStringFromRaw(raw);
            return res;
        }

        public static int GetExDescriptionOf_01h(out string description)
        {
            int code;
            // Request 1 returns the extended code that Ex_01h_ErrorDescription decodes.
            int res = GetExErrorInfo(1, out code);
            if (res != (int)DriverErrorCode.SUCCESS)
            {
                description = "";
                return res;
            }
            description = Ex_01h_ErrorDescription(code);
            return res;
        }
        public static int GetECTP_LocksStatus(out string status)
        {
            int code;
            // Request 2 returns the lock bit mask that ECTP_LocksStatus decodes.
            int res = GetExErrorInfo(2, out code);
            if (res != (int)DriverErrorCode.SUCCESS)
            {
                status = "";
                return res;
            }
            status = ECTP_LocksStatus(code);
            return res;
        }
        public static int GetExErrorInfo(int numRequest, out int value)
        {
            string raw;
            int res = libGetExErrorInfo((byte)numRequest, out raw);
            if (res != (int)DriverErrorCode.SUCCESS)
            {
                value = 0;
                return res;
            }



            // The code is the second field of the response. Non-numeric text yields 0, which
            // ECTP_LocksStatus treats as "no locks".
            string str = GetOneStringFromRaw(raw);
            try
            {
                value = Int32.Parse(str);
            }
            catch (Exception)
            {
                value = 0;
            }
            return res;
        }

        public static int GetECTP_Number(out string ECTP)
        {
            string raw;
            // Both extra data arguments are always 0 for this query.
            int res = libGetInfoFromECT(1, 0, 0, out raw);
            if (res != (int)DriverErrorCode.SUCCESS)
            {
                ECTP = "";
                return res;
            }

            ECTP = GetOneStringFromRaw(raw);
            return res;
        }
        public static int ReadSettingsTable(int number, int index, out string value)
        {
            string raw;
            int res = libReadSettingsTable(number, index, out raw);
            if (res != (int)DriverErrorCode.SUCCESS)
            {
                value = "";
                return res;
            }

            // The native data was marshaled as ANSI chars. Turning the string back into bytes with
            // Encoding.Default recovers the device's original bytes, which are then decoded as
            // code page 866. Doing the two steps in this order is what makes Cyrillic text read
            // correctly.
            byte[] toEncoding = Encoding.Default.GetBytes(raw);
            raw = Encoding.GetEncoding(866).GetString(toEncoding);
            // Unlike GetOneStringFromRaw, this takes the text before the first separator, not the
            // second field. raw must contain SPLITER, otherwise IndexOf returns -1 and Substring
            // throws.
            int itemShift = raw.IndexOf(SPLITER);
            value = raw.Substring(0, itemShift).Trim();
            return res;

        }
        public static int WriteSettingsTable(int number, int index, string value)
        {
            // The value is encoded as code page 866, the same code page ReadSettingsTable decodes.
            return libWriteSettingsTable((byte)number, index, Encoding.GetEncoding(866).GetBytes(value));
        }

        /// <summary>
        /// получить лог-номер ккм
        /// </summary>
        /// <param name="logicNum"></param>
        /// <returns></returns>
        public static int GetLogicNumber(out int logicNum)
        {
            string str;
            // Table 10, index 0. The value is the text before the first separator, re-decoded from
            // code page 866.
            int result = ReadSettingsTable(10, 0, out str);
            if (result != (int)DriverErrorCode.SUCCESS)
            {
                logicNum = 0; return result;
            }
            try
            {
                logicNum = Int32.Parse(str);
                
            }
            catch (Exception)
            {
                // A parse failure yields 0 while the returned code stays SUCCESS.
                logicNum = 0;
            }
            return result;
        }
        public static int GetSum(out decimal sum)
        {
            string raw;
            int res = GetKKTInfo(7, out raw);
            if (res != (int)DriverErrorCode.SUCCESS)
            {
                sum = 0.0M;
                return res;
            }
            try
            {
                // The invariant culture makes '.' the decimal separator, whatever the machine's
                // locale.
                var cult = System.Globalization.CultureInfo.InvariantCulture;
                sum = decimal.Parse(raw, cult);
            }
            catch (Exception)
            {
                // A parse failure yields 0 while the returned code stays SUCCESS, so a 0 sum does
                // not prove the query failed.
                sum = 0.0M;
            }
            return res;
        }

        /// <summary>
        /// получить параметры ПД
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static int GetParamsOfPD(out int value)
        {

            string str;
            // This calls the private raw reader directly. The whole payload is parsed, with no
            // code page 866 re-decoding and no field split, unlike ReadSettingsTable. A parse
            // failure yields 0.
            int result = libReadSettingsTable(1, 0, out str);
            if (result != (int)DriverErrorCode.SUCCESS)
            {
                value = 0; return result;
            }
            try
            {
                value = Int32.Parse(str);
            }
            catch (Exception)
            {
                value = 0;
            }
            return result;


        }



        /// <summary>
        /// Счетчики текущего документа.
        /// </summary>
        /// <param name="counters">
        /// ВЫХОДНЫЕ ДАННЫЕ:
        /// в значение counters передается JSON, который содержит:
        /// sum_receipt - Сумма всех итогов чека (результат умножения на количество) мелкий
        /// discount_sum_receipt - Общая сумма скидок за документ мелкий
        /// margin_receipt - Общая сумма надбавок за документ мелкий
        /// </param>
        /// <returns>
        /// код завершения
        /// </returns>
        public static int CountersOfCurrentDoc(out JsonObject counters)
        {
            string raw;
            // Request 1 returns the current document's counters, in the order of the fields array
            // below.
            int res = libGetReceiptData(1, out raw);
            if (res != (int)DriverErrorCode.SUCCESS)
            {
                // On failure an empty object is returned, not null, so callers can read it without
                // a null check.
                counters = new JsonObject();
                return res;
            }

            string[] fields = new string[] { 
	            "sum_receipt", // Сумма всех итогов чека (результат умножения на количество) мелкий
	            "discount_sum_receipt", // Общая сумма скидок за документ мелкий
	            "margin_receipt", // Общая сумма надбавок за документ мелкий
            };

            counters = Counters(fields, raw);

            return res;
        }

        /// <summary>
        /// состояние последнего закрытого документа
        /// </summary>
        /// <param name="counters">
        /// ВЫХОДНЫЕ ДАННЫЕ:
        /// в значение counters передается JSON, который содержит:
        /// receipt_type - Тип документа
        /// current_oper_count - Текущий номер операции внутри документа
        /// receipt_number - Номер документа за смену
        /// document_number - Общий номер документа
        /// sum_receipt - Сумма по чеку
        /// discount_sum_receipt - Сумма скидки на чек
        /// margin_receipt - Сумма надбавки на чек
        /// cvc_string - ЦВК код последнего документа
        /// </param>
        /// <returns>
        /// код завершения
        /// </returns>
        public static int DataOfLastClosedDoc(out JsonObject counters)
        {
            string raw;
            // Request 2 returns the last closed document's data, in the order of the fields array
            // below.
            int res = libGetReceiptData(2, out raw);
            if (res != (int)DriverErrorCode.SUCCESS)
            {
                counters = new JsonObject();
                return res;
            }

            string[] fields = new string[] { 
	            "receipt_type", // Тип документ
	            "current_oper_count", // Текущий номер операции внутри документа
	            "receipt_number", // Номер документа за смену
	            "document_number", // Общий номер документа
	            "sum_receipt", // Сумма по чеку
	            "discount_sum_receipt", // Сумма скидки на чек
	            "margin_receipt", // Сумма надбавки на чек
	            "cvc_string", // ЦВК код последнего документа
            };

            counters = Counters(fields, raw);

            return res;
        }

        /// <summary>
        /// Builds a JSON object from response fields by position, with every value kept as a
        /// string.
        /// </summary>
        private static JsonObject Counters(string[] fields, string raw)
        {
            // Field 0 of the split response is skipped, so raw must contain at least fields.Length
            // + 1 items. Otherwise items[i + 1] throws IndexOutOfRangeException. Extra trailing
            // items are ignored.
            string[] items = raw.Split(SPLITER);
            JsonObject json = new JsonObject();
            for (int i = 0; i < fields.Length; i++)
            {
                // fields[i] maps to items[i + 1] by position, so the order of the names in the
                // caller's array must match the device's response order.
                json.Add(fields[i], items[i + 1]); //+1, потому что индекс 0 - код возврата
            }
            return json;
        }



        /// <summary>
        /// Turns the raw struct returned by a native query into the error code plus the payload
        /// text. Every private lib* query helper below goes through here.
        /// </summary>
        private unsafe static int StringFromMDataHelper(MDataHelper dH, out string raw)
        {
           
            // dH is a by-value local on the stack, so taking its address needs no pinning. The
            // pointer is only valid until this method returns.
            IntPtr dHPointer = new IntPtr(&dH);
            // PtrToStructure copies the bytes into a new MData laid out by MData's field order.
            // errCode is the first Int32 in both structs, so it reads the same in either layout.
            MData mData = ((MData)Marshal.PtrToStructure(dHPointer, typeof(MData)));
            raw = StringFromMData(mData);
            return mData.errCode;
        }
        private static string StringFromMData(MData d)
        {
            // The string is built from the whole 300-element array, including any trailing NUL
            // characters. Only the Substring below limits what the caller sees.
            string t = new string(d.data);

            // Skips the DATA_OFFSET header characters and keeps dataLength characters. DATA_OFFSET
            // plus dataLength must not exceed the 300-character array, or Substring throws. For
            // example, dataLength 20 returns characters 6 to 25.
            return t.Substring(DATA_OFFSET, d.dataLength); //пропускаем заголовок
        }

        /// <summary>
        /// получить строку, которая содержит искомый элемент. 
        /// <para>! В случае ошибки, результат может быть неопределенный !</para>
        /// </summary>
        /// <param name="raw"></param>
        /// <returns></returns>
        private static string GetOneStringFromRaw(string raw)
        {
            int itemShift = raw.IndexOf(SPLITER);
            int nextItemShift = raw.IndexOf(SPLITER, itemShift + 1);
            string res = raw.Substring(itemShift + 1, nextItemShift - (itemShift + 1));
            return res.Trim();
        }

        private static int libGetPiritDateTime(out string raw)
        {
            MDataHelper dH = libGetPiritDateTime();
            string str;
            int res = StringFromMDataHelper(dH, out str);
            if (res != (int)DriverErrorCode.SUCCESS)
            {

                // On failure a placeholder of twelve '0' characters is returned. GetPiritDateTime
                // returns before parsing whenever the code is not SUCCESS, so the placeholder is
                // never parsed.
                raw = new string('0', 12);
                return res;
            }

            // Keeps characters 0–5 and 7–12 and drops the single character at index 6 between the
            // two six-character groups. The result is the 12-digit "ddMMyyHHmmss" string that
            // GetPiritDateTime parses. The payload must be at least 13 characters long.
            raw = str.Substring(0, 6) + str.Substring(7, 6);
            return res;
        }

        private static int libReadSettingsTable(int number, int index, out string raw)
        {
            MDataHelper dH = libReadSettingsTable((byte)number, index);
            return StringFromMDataHelper(dH, out raw);
        }

        private static int libGetKKTInfo(int numRequest, out string raw)
        {
            MDataHelper dH = libGetKKTInfo((byte)numRequest);
            return StringFromMDataHelper(dH, out raw);
        }

        private static int libGetReceiptData(int numRequest, out string raw)
        {
            MDataHelper dH = libGetReceiptData((byte)numRequest);
            return StringFromMDataHelper(dH, out raw);
        }

        private static int libGetExErrorInfo(byte numRequest, out string raw)
        {
            MDataHelper dH = libGetExErrorInfo(numRequest);
            return StringFromMDataHelper(dH, out raw);
        }

        private static int libGetInfoFromECT(int number, int dataL1, int dataL2, out string raw)
        {
            MDataHelper dH = libGetInfoFromECT((byte)number, dataL1, dataL2);
            return StringFromMDataHelper(dH, out raw);
        }

        private static int libGetCountersAndRegisters(int numRequest, out string raw)
        {
            MDataHelper dH = libGetCountersAndRegisters((byte)numRequest);
            return StringFromMDataHelper(dH, out raw);
        }
    }
}
