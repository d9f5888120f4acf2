/*
 * Declares COM interop types for the Windows shell. These are the icon overlay identifier
 * interface plus enums mirroring Win32 constants for copy hook operations and replies, file
 * mapping access, overlay info flags and HRESULT codes.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
namespace QuadeBex
{
    [ComVisible(false), ComImport,
       InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
       Guid("0C6C4200-C589-11D0-999A-00C04FD655E1")]
    public interface IShellIconOverlayIdentifier
    {
        /// <summary>
        /// PreserveSig returns the raw HRESULT: S_OK means the overlay applies to the path, and
        /// S_FALSE means it does not.
        /// </summary>
        [PreserveSig]
        int IsMemberOf([MarshalAs(UnmanagedType.LPWStr)] string path, uint attributes);
        [PreserveSig]
        int GetOverlayInfo(IntPtr iconFileBuffer, int iconFileBufferSize, out int iconIndex, out uint flags);
        [PreserveSig]
        int GetPriority(out int priority);
    }




    public enum PFSTATUS
    {
        SYNCING = 0,
        OK,
        LOCKED,
        UNLOCKED,
        CLOUD,
        SHORTCUT,
        NULL
    }


    public enum ProcessorArchitecture
    {
        X86 = 0,
        /// <summary>
        /// X86, X64 and Itanium match the processor architecture codes that Windows reports in
        /// SYSTEM_INFO.
        /// </summary>
        X64 = 9,
        Arm = -1,
        Itanium = 6,
        Unknown = UInt16.MaxValue
    }

    public enum CopyHook_OPERATIONS : uint
    {
        FO_MOVE = 0x0001,
        FO_COPY = 0x0002,
        FO_DELETE = 0x0003,
        FO_RENAME = 0x0004
    }

    public enum CopyHook_ReturnValue : uint
    {
        /// <summary>
        /// A copy hook returns IDYES to allow the operation, IDNO to skip it, or IDCANCEL to stop
        /// the whole operation.
        /// </summary>
        IDCANCEL = 2,
        IDYES = 6,
        IDNO = 7
    }

    [Flags]
    public enum FileMapAccess : uint
    {
        FileMapCopy = 0x0001,
        FileMapWrite = 0x0002,
        FileMapRead = 0x0004,
        /// <summary>
        /// This value combines Write and Read: 0x2 | 0x4 = 0x6.
        /// </summary>
        FileMapReadWrite = 0x0006,
        FileMapAllAccess = 0x001f,
        FileMapExecute = 0x0020
    }

    [Flags]
    public enum HFLAGS : uint
    {
        ISIOI_ICONFILE = 0x00000001, // path returned in iconFileBuffer is an icon file.
        ISIOI_ICONINDEX = 0x00000002, // iconIndex returned is a valid index
    }

    [Flags]
    public enum HRESULT : uint
    {
        S_OK = 0x00000000,
        S_FALSE = 0x00000001,
        E_ABORT = 0x80004004,
        E_ACCESSDENIED = 0x80070005,
        E_FAIL = 0x80004005,
        E_HANDLE = 0x80070006,
        E_INVALIDARG = 0x80070057,
        E_NOINTERFACE = 0x80004002,
        E_OUTOFMEMORY = 0x8007000E,
        E_POINTER = 0x80004003,
        E_UNEXPECTED = 0x8000FFFF,
    }

    /// <summary>
    /// Because they are declared in QuadeBex, these take precedence over System.Action and
    /// System.Func&lt;T&gt; inside this namespace.
    /// </summary>
    public delegate void Action();
    public delegate T Func<T>();
}
