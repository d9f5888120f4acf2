using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace QuadeBex
{
    /// <summary>
    /// Named shared memory (Win32 file mappings) through which the disk client tells the overlay
    /// handlers the sync folders and the states of their files.
    /// </summary>
    public static class SharedMemoryHelper
    {
        /// <summary>
        /// The lock that guards the common map and the file with the sync folders.
        /// </summary>
        public const string MainLockKey = "TORVOVIADiskMainLock";

        /// <summary>
        /// The map of ";syncPath|userFileMapName;" entries, as a zero-terminated UTF-16 string.
        /// </summary>
        public const string CommonFileMapName = "TORVOVIADiskCommonFileMap";

        /// <summary>
        /// The map of one account's file states; {0} is the MD5 of the account ID.
        /// </summary>
        public const string UserFileMapNameTemplate = "TORVOVIADiskFileMap_{0}";

        /// <summary>
        /// The size a map is created with, the capacity the disk client gives the common map, so
        /// that later and longer writes through the same handle fit.
        /// </summary>
        private const uint Capacity = 10485760;

        private const uint PAGE_READWRITE = 0x04;
        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CreateFileMappingW")]
        private static extern IntPtr CreateFileMapping(IntPtr hFile, IntPtr attributes, uint protect, uint maximumSizeHigh, uint maximumSizeLow, string name);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "OpenFileMappingW")]
        private static extern IntPtr OpenFileMapping(FileMapAccess access, bool inheritHandle, string name);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr MapViewOfFile(IntPtr fileMapping, FileMapAccess access, uint offsetHigh, uint offsetLow, UIntPtr numberOfBytes);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool UnmapViewOfFile(IntPtr baseAddress);

        [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "CloseHandle")]
        private static extern bool CloseHandleNative(IntPtr handle);

        /// <summary>
        /// Writes the bytes at the start of the named map, creating the map on first use. The
        /// handle stays open, so the map lives on for the readers until CloseHandle.
        /// </summary>
        public static void WriteBytesOfSharedMemoryAtOnce(string name, byte[] bytes, ref IntPtr fileHandler)
        {
            if (fileHandler == IntPtr.Zero)
            {
                fileHandler = CreateFileMapping(INVALID_HANDLE_VALUE, IntPtr.Zero, PAGE_READWRITE, 0, Capacity, name);
                if (fileHandler == IntPtr.Zero)
                    throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            IntPtr view = MapViewOfFile(fileHandler, FileMapAccess.FileMapWrite, 0, 0, (UIntPtr)(uint)bytes.Length);
            if (view == IntPtr.Zero)
                throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                Marshal.Copy(bytes, 0, view, bytes.Length);
            }
            finally
            {
                UnmapViewOfFile(view);
            }
        }

        /// <summary>
        /// Reads a map written by the disk client; null when there is no such map.
        /// </summary>
        /// <param name="read">Reads the data from the start of the map's view.</param>
        public static T ReadSharedMemory<T>(string name, System.Func<IntPtr, T> read) where T : class
        {
            IntPtr handle = OpenFileMapping(FileMapAccess.FileMapRead, false, name);
            if (handle == IntPtr.Zero)
                return null;
            try
            {
                IntPtr view = MapViewOfFile(handle, FileMapAccess.FileMapRead, 0, 0, UIntPtr.Zero);
                if (view == IntPtr.Zero)
                    return null;
                try
                {
                    return read(view);
                }
                finally
                {
                    UnmapViewOfFile(view);
                }
            }
            finally
            {
                CloseHandleNative(handle);
            }
        }

        public static void CloseHandle(IntPtr fileHandler)
        {
            if (fileHandler != IntPtr.Zero)
                CloseHandleNative(fileHandler);
        }
    }
}
