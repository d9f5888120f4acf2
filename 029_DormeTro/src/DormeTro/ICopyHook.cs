/*
 * Declares the Windows shell copy hook COM interface, which the shell calls before a folder or
 * printer is moved, copied, deleted or renamed.
 */
using System;
using System.Runtime.InteropServices;

namespace DormeTro
{
    [ComImport(), InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
    Guid("000214fc-0000-0000-C000-000000000046")]
    public interface ICopyHook
    {
        [PreserveSig]
        uint CopyCallback(IntPtr hwnd, uint wFunc, uint wFlags, [MarshalAs(UnmanagedType.LPWStr)] string pszSrcFile, uint dwSrcAttribs, [MarshalAs(UnmanagedType.LPWStr)] string pszDestFile, uint dwDestAttribs);
    }
}
