/*
 * Drives a card reader on a COM port through the native ZRIntf calls and turns its insert and
 * remove notifications into CardEvent raises that carry a card type name and a formatted number.
 * Subscribe, SetPort and FindReader each take padLock and follow one pattern: close the current
 * reader with Finally, store the new port, then open it again with InitializeReader.
 * InitializeReader runs initialize, open, find card and set notification in that order, and stops
 * at the first negative code. Results go back as a JsonObject holding "result" and, on failure,
 * "error_description". The finalizer also calls Finally.
 */
using System;
using System.Runtime.InteropServices;
using Plugin.DeviceService.ZREADER;
using Plugin.DeviceService.ZPort;
using Lib;
using Json;

namespace Plugin.DeviceService.DevicesImpl
{
    public class ProxReaderImpl
    {
        /// <summary>
        /// Payload of CardEvent: EventType is "onCardInserted" or "onCardRemoved", Type is a name
        /// from CardTypeStrs, and Number is the text built by CardNumToStr.
        /// </summary>
        public class CardEventArgs
        {
            public CardEventArgs(string eventType, string type, string number)
            {
                this.EventType = eventType;
                this.Type = type;
                this.Number = number;
            }
            public string EventType { get; private set; }
            public string Type { get; private set; }
            public string Number { get; private set; }
        }

        public delegate void CardEventHandler(object sender, CardEventArgs args);
        public event CardEventHandler CardEvent;

        private const ZP_PORT_TYPE RdPortType = ZP_PORT_TYPE.ZP_PORT_COM;
        /// <summary>
        /// Notification codes matched in RdNotifyProc; every other code is ignored.
        /// </summary>
        private const uint RdMsgCardInserted = 100;
        private const uint RdMsgCardRemoved = 101;
        private string rdPortName;
        private int nRdCount;
        /// <summary>
        /// Native reader handle. IntPtr.Zero means no reader is open; ZR_Rd_Open fills it, and
        /// Finally sets it back to zero only after a successful close.
        /// </summary>
        private IntPtr hRd;
        private ZR_RD_INFO rRdInf;
        private ZR_RD_OPEN_PARAMS rOpen;
        private ZR_CARD_TYPE nCdType;
        /// <summary>
        /// Keeps the notification settings passed to ZR_Rd_SetNotification, which carry the
        /// RdNotifyProc delegate.
        /// </summary>
        private ZR_RD_NOTIFY_SETTINGS rNS;
        /// <summary>
        /// Serializes Subscribe, SetPort and FindReader. GetPort and the RdPortName property do not
        /// take it.
        /// </summary>
        private readonly object padLock;
        public ProxReaderImpl()
        {
            this.rdPortName = String.Empty;
            // A default IntPtr equals IntPtr.Zero, so the object starts with no reader open.
            this.hRd = new IntPtr();
            this.padLock = new object();
        }
        /// <summary>
        /// Finally closes the handle if one is held, then calls ZR_Finalyze even when no handle was
        /// ever opened.
        /// </summary>
        ~ProxReaderImpl()
        {
            Finally();
        }

        public string RdPortName
        {
            get { return this.rdPortName; }
            set { this.rdPortName = value; }
        }

        /// <summary>
        /// Reopens the reader only when the port changes or no handle is held. For example, with
        /// "COM3" stored and a handle open, Subscribe("COM3") makes no native call and returns
        /// success. A null or empty port returns the error "Порт не задан".
        /// </summary>
        public JsonObject Subscribe(string port)
        {
            string retStatus;
            lock (this.padLock)
            {
                // Успешно по умолчанию, будем опровергать.
                retStatus = "success";
                if (!String.IsNullOrEmpty(port))
                {
                    // If the port is the same as now and a reader handle is held, the reader is
                    // not reopened and the reply is success.
                    if (port != this.RdPortName || this.hRd == IntPtr.Zero)
                    {
                        // The first subscribe has no stored port, so it skips closing; after that,
                        // the result of Finally is not checked.
                        if (this.RdPortName != String.Empty)
                        {
                            Finally();
                        }
                        this.RdPortName = port;
                        // InitializeReader returns "success" or an error text, and that text
                        // becomes error_description.
                        retStatus = InitializeReader();
                    }
                }
                else
                    retStatus = "Порт не задан";
                var jsonObject = new JsonObject();
                if (retStatus != "success")
                {
                    jsonObject.Add("result", "error");
                    jsonObject.Add("error_description", retStatus);
                }
                else
                {
                    jsonObject.Add("result", "success");
                }
                return jsonObject;
            }
        }
        /// <summary>
        /// Returns success without closing the handle or removing the notification callback.
        /// </summary>
        public JsonObject Unsubscribe()
        {
            return new JsonObject {{"result", "success"}};
        }

        public string GetPort()
        {
            return (this.RdPortName);
        }

        /// <summary>
        /// Unlike Subscribe, this always closes and reopens, even for the same port. A null or
        /// empty port is ignored, and the results of both calls are discarded.
        /// </summary>
        public void SetPort(string port)
        {
            lock (this.padLock)
            {
                if (!String.IsNullOrEmpty(port))
                {
                    this.RdPortName = port;
                    Finally();
                    InitializeReader();
                }
            }
        }

        /// <summary>
        /// For the stored port, this only checks that a reader shows up there, and the open handle
        /// is kept. For any other port it closes and reopens, as Subscribe does. Every failure
        /// gives the same description naming the port, whatever the native error was.
        /// </summary>
        public JsonObject FindReader(string port)
        {
            lock (this.padLock)
            {
                // Необходимо искать устройство на хосте для определения его правильного порта. 
                // Без этого обращения к устройству работать не будут.
                string retFind;
                if (this.RdPortName == port)
                {
                    if (FindReaderOnPort(port))
                        retFind = "success";
                    else retFind = "error";
                }
                else 
                {
                    if (this.RdPortName != String.Empty)
                    {
                        Finally();
                    }
                    this.RdPortName = port;
                    retFind = InitializeReader();
                }

                var jsonObject = new JsonObject();
                if (retFind == "success")
                {
                    jsonObject.Add("result", "success");
                }
                else
                {
                    jsonObject.Add("result", "error");
                    jsonObject.Add("error_description", "Считыватель не найден на порту " + port);
                }
                return jsonObject;
            }
        }

        /// <summary>
        /// Enumerates readers with ZR_EnumReaders. The result is true when a reader of defined type
        /// reports a friendly port name equal to the argument. nRdCount ends up holding the number
        /// of callback calls.
        /// </summary>
        private bool FindReaderOnPort(string port)
        {
            nRdCount = 0;
            bool retVal = false;

            var settingsStructure = new ZP_WAIT_SETTINGS(1000,
                                                         1,
                                                         IntPtr.Zero,
                                                         700,
                                                         0
                ); 
            // The callback counts each reader and returns true for each one. It writes to retVal
            // through the closure.
            ZR_ENUMRDSPROC callbackStructure = delegate(ZR_RD_INFO pInfo, ref ZP_PORT_INFO pPort, IntPtr pUserData)
                                               {
                                                   nRdCount++;
                                                   if ((pInfo.nType != ZR_RD_TYPE.ZR_RD_UNDEF) && 
                                                       (pPort.szFriendly == port))
                                                   {
                                                       retVal = true;
                                                   }
                                                   return true;
                                               };

            int nRet = ZRIntf.ZR_EnumReaders(null, 0, callbackStructure, IntPtr.Zero,
                                              settingsStructure, 1);

            // A negative code is logged with its text and reported as not found.
            if (nRet < 0)
            {
                PostfixedLog("Ошибка ZR_EnumReadersEx (" + ErrorMsg(nRet) + ").");
                return false;
            }
            return retVal;
        }

        /// <summary>
        /// Returns "success", the ErrorMsg text of the first failing native call, or an exception
        /// message. The name of the failing step goes only to the log.
        /// </summary>
        private string InitializeReader()
        {
            try
            {
                PostfixedLog("Вызов ZRIntf.ZR_Initialize().");
                // All native calls here treat a negative return as failure.
                int nRet = ZRIntf.ZR_Initialize(1);

                if (nRet < 0)
                {
                    var errorResult = "Ошибка ZR_Initialize (" + ErrorMsg(nRet) + ").";
                    PostfixedLog(errorResult);
                    return ErrorMsg(nRet);
                }

                rRdInf = new ZR_RD_INFO();
                rOpen = new ZR_RD_OPEN_PARAMS(
                    ZP_PORT_TYPE.ZP_PORT_COM,
                    this.RdPortName,   //   szPort
                    (IntPtr)0,          //   szAddress
                    ZR_RD_TYPE.ZR_RD_UNDEF,   //nType
                    (IntPtr)0,            //   SocketRole
                    2,                  //   nID
                    0x00000000          //   Flags
                    );

                PostfixedLog(
                    String.Format("Открытие считывателя ({0})... ", this.RdPortName) +
                    "Вызов ZRIntf.ZR_Rd_Open(hRd=" + this.hRd.ToString() +
                    ", rOpen=" + rOpen.ToString() +
                    ", rRdInf=" + rRdInf.ToString() + ")."
                    );
                // hRd is passed by ref, and the opened handle is written into it.
                nRet = ZRIntf.ZR_Rd_Open(ref this.hRd, ref rOpen, rRdInf);

                if (nRet < 0)
                {
                    var errorResult = "Ошибка ZR_Rd_Open (" + ErrorMsg(nRet) + ").";
                    PostfixedLog(errorResult);
                    return ErrorMsg(nRet);
                }

                // The card type and the 16-byte number filled in here are not read afterwards;
                // only a negative return matters, and it stops initialization before notifications
                // are set.
                nCdType = ZR_CARD_TYPE.ZR_CD_UNDEF;
                Byte[] aNum = new Byte[16];

                PostfixedLog("Вызов ZRIntf.ZR_Rd_FindCard(hRd=" + hRd.ToString() +
                    ", nCdType=" + nCdType.ToString() +
                    ", nCdNum=" + aNum.ToString() + ").");
                nRet = ZRIntf.ZR_Rd_FindCard(this.hRd, ref nCdType, aNum);

                if (nRet < 0)
                {
                    var errorResult = "Ошибка ZR_Rd_FindCard (" + ErrorMsg(nRet) + ").";
                    PostfixedLog(errorResult);
                    return ErrorMsg(nRet);
                }

                // Registers RdNotifyProc as the callback that raises CardEvent.
                rNS = new ZR_RD_NOTIFY_SETTINGS(0x00000001, new ZP_NOTIFYPROC(RdNotifyProc), (IntPtr)0, 0, 0);
                nRet = ZRIntf.ZR_Rd_SetNotification(this.hRd, rNS);

                if (nRet < 0)
                {
                    var errorResult = "Ошибка ZR_Rd_SetNotification (" + ErrorMsg(nRet) + ").";
                    PostfixedLog(errorResult);
                    return ErrorMsg(nRet);
                }
            }
            catch (Exception err)
            {
                PostfixedLog(err.Message);
                return err.Message;
            }
            return "success";
        }

        /// <summary>
        /// Returns "success", an ErrorMsg text or an exception message. Here any non-zero code
        /// counts as failure. A failed close returns early, which skips ZR_Finalyze and leaves hRd
        /// unchanged.
        /// </summary>
        private string Finally()
        {
            var rtVal = 0;

            try
            {
                if (this.hRd != IntPtr.Zero)
                {
                    PostfixedLog("Вызов ZRIntf.ZR_CloseHandle(hRd=" + hRd.ToString() + ").");
                    rtVal = ZRIntf.ZR_CloseHandle(this.hRd);

                    if (rtVal != 0)
                    {
                        PostfixedLog(ErrorMsg(rtVal));
                        return ErrorMsg(rtVal);
                    }
                    this.hRd = IntPtr.Zero;
                }

                PostfixedLog("ZRIntf.ZR_Finalyze()");
                rtVal = ZRIntf.ZR_Finalyze();

                if (rtVal != 0)
                {
                    PostfixedLog(ErrorMsg(rtVal));
                    return ErrorMsg(rtVal);
                }
            }
            catch (Exception er)
            {
                PostfixedLog(er.Message);
                return er.Message;
            }
            return "success";
        }

        /// <summary>
        /// Adds the " DEVICE_SERVICE" suffix to every log line written by this class.
        /// </summary>
        public static void PostfixedLog(string mess)
        {
            Log.WriteInfo(mess + " DEVICE_SERVICE");
        }

        /// <summary>
        /// For code 100, reads a ZR_CARD_INFO from nMsgParam and raises "onCardInserted". For code
        /// 101, it does the same only when the pointer is non-zero and raises "onCardRemoved"; only
        /// insertion is logged. It returns true for every message.
        /// </summary>
        private bool RdNotifyProc(uint nMsg, IntPtr nMsgParam, IntPtr pUserData)
        {
            switch (nMsg)
            {
                case RdMsgCardInserted:
                    {
                        ZR_CARD_INFO cardInfo = (ZR_CARD_INFO)Marshal.PtrToStructure(nMsgParam, typeof(ZR_CARD_INFO));
                        // The card type value indexes CardTypeStrs, which has 18 names for values
                        // 0 to 17.
                        string cardType = CardTypeStrs[(int)cardInfo.nType];
                        string cardNumber = CardNumToStr(cardInfo.nNum, cardInfo.nType);
                        PostfixedLog("Произошло считывание карты с type = " + cardType + ", number = " + cardNumber);
                        if (CardEvent != null)
                        {
                            CardEvent(this, new CardEventArgs("onCardInserted", cardType, cardNumber));
                        }
                    }
                    break;
                case RdMsgCardRemoved:
                    if (nMsgParam != IntPtr.Zero)
                    {
                        ZR_CARD_INFO cardInfo = (ZR_CARD_INFO)Marshal.PtrToStructure(nMsgParam, typeof(ZR_CARD_INFO));
                        string cardType = CardTypeStrs[(int)cardInfo.nType];
                        string cardNumber = CardNumToStr(cardInfo.nNum, cardInfo.nType);
                        if (CardEvent != null)
                        {
                            CardEvent(this, new CardEventArgs("onCardRemoved", cardType, cardNumber));
                        }
                    }
                    break;
                default:
                    return true;
            }
            return true;
        }
        
        /// <summary>
        /// aNum[0] holds the length, and the data bytes follow it.
        /// </summary>
        private static string CardNumToStr(Byte[] aNum, ZR_CARD_TYPE nType)
        {
            string str;

            switch (nType)
            {
                case ZR_CARD_TYPE.ZR_CD_EM:
                    // EM: aNum[3] gives the three-digit part, and aNum[1] plus aNum[2] shifted by
                    // 8 gives the five-digit part. For example, bytes 0x39, 0x30 and 7 make 0x3039
                    // = 12345, giving "007,12345".
                    str = String.Format("{0:D3},{1:D5}", aNum[3], (int)aNum[1] + ((int)aNum[2] << 8));
                    break;
                case ZR_CARD_TYPE.ZR_CD_HID:
                    // HID: up to four facility bytes start at aNum[3] and are read low byte first,
                    // then printed as hex with two digits per byte. For example, aNum[0]=3 gives
                    // nLen 1; with aNum[3]=0x2A, aNum[1]=0x10 and aNum[2]=0 the text is "[2A] 16".
                    int nLen = Math.Min(aNum[0] - 2, 4);
                    int nFacilityCode = 0;

                    for (int i = 0, shift = 0; i < nLen; ++i, shift += 8)
                        nFacilityCode += (int)aNum[3 + i] << shift;

                    str = String.Format("[{0}] {1}",
                        nFacilityCode.ToString(String.Format("X{0}", nLen * 2)),
                        (int)aNum[1] + ((int)aNum[2] << 8));
                    break;
                default:
                    str = "";

                    // Other types: bytes from aNum[aNum[0]] down to aNum[1] are printed as hex in
                    // reverse order. For example, length 3 with 0xAA, 0xBB and 0xCC gives
                    // "CCBBAA"; a length of 0 gives an empty string.
                    for (int i = aNum[0]; i > 0; --i)
                    {
                        str += aNum[i].ToString("X2");
                    }
                    break;
            }
            return str;
        }
        
        private static string[] PortTypeStrs = new String[] { "Неизвестно", "COM", "FT", "IP", "IPS" };
        private static string[] ReaderTypeStrs = new String[] { "Неизвестно", "Z-2 USB", "Matrix III Rd-All",
			"Z-2 USB MF", "Matrix III Net", "CP-Z-2MF", "Z-2 EHR", "Z-2 Base", "Matrix V" };
        private static string[] CardTypeStrs = new String[] { "Неизвестно", "EM", "HID",
			"IC", "UL", "1K", "4K", "DF", "PX", "Cod433 Fix", "Cod433", "Dallas", "CAME", "Plus", "Plus 1K",
			"Plus 2K", "Plus 4K", "Mini" };

        /// <summary>
        /// The checks run in order, and the first matching E code decides the text; each text ends
        /// with a space. Any code not listed, including every positive code other than the success
        /// value, gives "Неизвестная ошибка. ".
        /// </summary>
        private string ErrorMsg(int code)
        {

            if (code == (int)E.ZP_E_SUCCESS) return "Операция выполнена успешно. ";
            if (code == (int)E.ZP_E_FAIL) return "Другая ошибка ";
            if (code == (int)E.ZP_E_INVALID_ARG) return "Неправильные параметры. ";
            if (code == (int)E.ZP_E_UNSUPPORTED) return "Функция не поддерживается. ";
            if (code == (int)E.ZP_E_OUTOFMEMORY) return "Недостаточно памяти для обработки команды. ";
            if (code == (int)E.ZP_E_ABORT) return "Функция прервана (см. ZP_WAIT_SETTINGS). ";
            if (code == (int)E.ZP_E_STOPPED) return "Отменено пользователем. ";
            if (code == (int)E.ZP_S_NOTFOUND) return "Не найден (для функций поиска) ";
            if (code == (int)E.ZP_E_NOT_EXISTS) return "Порт не существует. ";
            if (code == (int)E.ZP_E_ALREADY_OPENED) return "Порт занят другой программой. ";
            if (code == (int)E.ZP_E_CANT_OPEN) return "Другая ошибка открытия порта. ";
            if (code == (int)E.ZP_E_COMM_BREAK_DETECTED) return "Ошибка порта (Конвертор отключен от USB?). ";
            if (code == (int)E.ZP_E_CANT_SETUP) return "Ошибка настройки порта. ";
            if (code == (int)E.ZP_E_NO_FTD2XX_DLL) return "Не удалось загрузить Ftd2xx.dll. ";
            if (code == (int)E.ZP_E_WSA_STARTUP) return "Не удалось инициализировать сокеты. ";
            if (code == (int)E.ZP_E_CONN_CLOSED) return "Дескриптор закрыт со стороны сервера. ";
            if (code == (int)E.ZP_E_NOT_INITIALIZED) return "Не проинициализировано с помощью ZR_Initialize. ";
            if (code == (int)E.ZP_E_BUF_TOO_SMALL) return "Размер буфера слишком мал. ";
            if (code == (int)E.ZP_E_NO_ANSWER) return "Нет ответа. ";
            if (code == (int)E.ZP_E_BAD_ANSWER) return "Нераспознанный ответ. ";
            if (code == (int)E.ZR_E_NO_SELECTED_CARD) return "Карта не выбрана с помощью функции ZR_Rd_SelectCard. ";
            if (code == (int)E.ZR_E_NO_CARD) return "Карта не обнаружена. ";
            if (code == (int)E.ZR_E_BAD_ZPORT_DLL) return "Не правильная версия ZPort.dll. ";
            if (code == (int)E.ZR_E_CMN) return "Неизвестная ошибка считывателя. ";
            if (code == (int)E.ZR_E_CD_BAD_ACCESS) return "Нет доступа к карте. ";
            if (code == (int)E.ZR_E_CD_BLOCKED) return "Страница заблокирована. ";
            if (code == (int)E.ZR_E_CD_NOT_TEMIC) return "Карта не типа Temic (T5557). ";
            if (code == (int)E.ZR_E_CD_CANT_WRITE) return "Не удалось записать на Temic (T5557). ";
            if (code == (int)E.ZR_E_NOT_SUITABLE_MODEL) return "Несоответствие модели (при прошивке). ";
            if (code == (int)E.ZR_E_INVALID_FW_DATA) return "Некорректные данные прошивки. ";
            if (code == (int)E.ZR_E_OVERFLOW) return "Буфер переполнен. ";
            if (code == (int)E.ZR_E_NO_APPROPRIATE_KEYS) return "Подходящий ключ не найден. ";
            if (code == (int)E.ZR_E_NO_AUTH) return "Ошибка авторизации карты. ";
            if (code == (int)E.ZR_S_CD_CMD_INTERRUPTED) return "Карта отказала в исполнении команды. ";
            if (code == (int)E.ZR_E_NO_RESOURCES) return "Ресурсы устройства исчерпаны. ";
            if (code == (int)E.ZR_S_PROGRESS) return "Предыдущая команда не завершена. ";
            else return "Неизвестная ошибка. ";
        }
    }
}
