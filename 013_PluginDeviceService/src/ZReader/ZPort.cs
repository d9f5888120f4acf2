using System;
using System.Runtime.InteropServices;

namespace Plugin.DeviceService.ZPort
{
    /// <summary>
    /// Port types of the Z-reader library (ZPort); ProxReaderImpl opens its reader on a COM port.
    /// </summary>
    public enum ZP_PORT_TYPE
    {
        ZP_PORT_COM = 1,
    }

    /// <summary>
    /// How long the library waits for a reader's answer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ZP_WAIT_SETTINGS
    {
        public int nReplyTimeout;
        public int nMaxTries;
        public IntPtr hAbortEvent;
        public int nReplyTimeout0;
        public int nCheckPeriod;

        public ZP_WAIT_SETTINGS(int replyTimeout, int maxTries, IntPtr abortEvent, int replyTimeout0, int checkPeriod)
        {
            nReplyTimeout = replyTimeout;
            nMaxTries = maxTries;
            hAbortEvent = abortEvent;
            nReplyTimeout0 = replyTimeout0;
            nCheckPeriod = checkPeriod;
        }
    }

    /// <summary>
    /// A port the reader enumeration found.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct ZP_PORT_INFO
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szFriendly;
    }

    /// <summary>
    /// Notification callback: message code, its parameter and the user data.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate bool ZP_NOTIFYPROC(uint nMsg, IntPtr nMsgParam, IntPtr pUserData);
}
