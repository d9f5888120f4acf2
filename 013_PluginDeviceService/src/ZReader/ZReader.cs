using System;
using System.Runtime.InteropServices;
using Plugin.DeviceService.ZPort;

namespace Plugin.DeviceService.ZREADER
{
    /// <summary>
    /// Reader models; ZR_RD_UNDEF is a port with no known reader.
    /// </summary>
    public enum ZR_RD_TYPE
    {
        ZR_RD_UNDEF = 0,
    }

    /// <summary>
    /// Card types, in the order of ProxReaderImpl.CardTypeStrs.
    /// </summary>
    public enum ZR_CARD_TYPE
    {
        ZR_CD_UNDEF = 0,
        ZR_CD_EM = 1,
        ZR_CD_HID = 2,
    }

    /// <summary>
    /// Result codes of the Z-reader library: 0 is success, errors are negative.
    /// </summary>
    public enum E
    {
        ZP_S_NOTFOUND = 1,
        ZR_S_CD_CMD_INTERRUPTED = 2,
        ZR_S_PROGRESS = 3,
        ZP_E_SUCCESS = 0,
        ZP_E_FAIL = -1,
        ZP_E_INVALID_ARG = -2,
        ZP_E_UNSUPPORTED = -3,
        ZP_E_OUTOFMEMORY = -4,
        ZP_E_ABORT = -5,
        ZP_E_STOPPED = -6,
        ZP_E_NOT_EXISTS = -7,
        ZP_E_ALREADY_OPENED = -8,
        ZP_E_CANT_OPEN = -9,
        ZP_E_COMM_BREAK_DETECTED = -10,
        ZP_E_CANT_SETUP = -11,
        ZP_E_NO_FTD2XX_DLL = -12,
        ZP_E_WSA_STARTUP = -13,
        ZP_E_CONN_CLOSED = -14,
        ZP_E_NOT_INITIALIZED = -15,
        ZP_E_BUF_TOO_SMALL = -16,
        ZP_E_NO_ANSWER = -17,
        ZP_E_BAD_ANSWER = -18,
        ZR_E_NO_SELECTED_CARD = -19,
        ZR_E_NO_CARD = -20,
        ZR_E_BAD_ZPORT_DLL = -21,
        ZR_E_CMN = -22,
        ZR_E_CD_BAD_ACCESS = -23,
        ZR_E_CD_BLOCKED = -24,
        ZR_E_CD_NOT_TEMIC = -25,
        ZR_E_CD_CANT_WRITE = -26,
        ZR_E_NOT_SUITABLE_MODEL = -27,
        ZR_E_INVALID_FW_DATA = -28,
        ZR_E_OVERFLOW = -29,
        ZR_E_NO_APPROPRIATE_KEYS = -30,
        ZR_E_NO_AUTH = -31,
        ZR_E_NO_RESOURCES = -32,
    }

    /// <summary>
    /// What the library tells about an opened or enumerated reader.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class ZR_RD_INFO
    {
        public ZR_RD_TYPE nType;
    }

    /// <summary>
    /// Where and how ZR_Rd_Open opens a reader.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct ZR_RD_OPEN_PARAMS
    {
        public ZP_PORT_TYPE nType;
        public string szName;
        public IntPtr pAddress;
        public ZR_RD_TYPE nRdType;
        public IntPtr pSocketRole;
        public int nId;
        public uint nFlags;

        public ZR_RD_OPEN_PARAMS(ZP_PORT_TYPE type, string name, IntPtr address, ZR_RD_TYPE rdType, IntPtr socketRole, int id, uint flags)
        {
            nType = type;
            szName = name;
            pAddress = address;
            nRdType = rdType;
            pSocketRole = socketRole;
            nId = id;
            nFlags = flags;
        }
    }

    /// <summary>
    /// Which reader events call back, and to what.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class ZR_RD_NOTIFY_SETTINGS
    {
        public uint nNMask;
        public ZP_NOTIFYPROC pfnCallback;
        public IntPtr pUserData;
        public uint nCheckCardPeriod;
        public uint nCheckInputPeriod;

        public ZR_RD_NOTIFY_SETTINGS(uint mask, ZP_NOTIFYPROC callback, IntPtr userData, uint checkCardPeriod, uint checkInputPeriod)
        {
            nNMask = mask;
            pfnCallback = callback;
            pUserData = userData;
            nCheckCardPeriod = checkCardPeriod;
            nCheckInputPeriod = checkInputPeriod;
        }
    }

    /// <summary>
    /// A card the reader saw: its type and number (byte 0 is the count of number bytes).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ZR_CARD_INFO
    {
        public ZR_CARD_TYPE nType;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] nNum;
    }

    /// <summary>
    /// Enumeration callback: one reader and its port; true goes on enumerating.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate bool ZR_ENUMRDSPROC(ZR_RD_INFO pInfo, ref ZP_PORT_INFO pPort, IntPtr pUserData);

    /// <summary>
    /// Entry points of the Z-reader library (ZReader.dll).
    /// </summary>
    public static class ZRIntf
    {
        private const string ZrDll = "ZReader.dll";

        [DllImport(ZrDll)]
        public static extern int ZR_Initialize(uint flags);

        [DllImport(ZrDll)]
        public static extern int ZR_Finalyze();

        [DllImport(ZrDll)]
        public static extern int ZR_EnumReaders(ZP_PORT_TYPE[] types, int count, ZR_ENUMRDSPROC enumProc, IntPtr userData, ZP_WAIT_SETTINGS wait, uint flags);

        [DllImport(ZrDll)]
        public static extern int ZR_Rd_Open(ref IntPtr handle, ref ZR_RD_OPEN_PARAMS open, [Out] ZR_RD_INFO info);

        [DllImport(ZrDll)]
        public static extern int ZR_Rd_FindCard(IntPtr handle, ref ZR_CARD_TYPE type, [Out] byte[] number);

        [DllImport(ZrDll)]
        public static extern int ZR_Rd_SetNotification(IntPtr handle, ZR_RD_NOTIFY_SETTINGS settings);

        [DllImport(ZrDll)]
        public static extern int ZR_CloseHandle(IntPtr handle);
    }
}
