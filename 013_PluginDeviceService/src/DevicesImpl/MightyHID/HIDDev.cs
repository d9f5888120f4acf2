/*
 * Opens a HID device path with CreateFile, wraps the handle in an asynchronous FileStream, and
 * reads and writes raw reports through that stream. Open must succeed before Write, Read or
 * ReadAnyLength, which use the stream directly. Close and Dispose release the stream first and the
 * native handle second, and reset both fields, so repeated calls do nothing.
 */
namespace Plugin.DeviceService.DevicesImpl.MightyHID
{
    using Lib;
    using Microsoft.Win32.SafeHandles;
    using System;
    using System.IO;

    public class HIDDev : IDisposable
    {
        private FileStream _fileStream;
        /// <summary>
        /// Raw handle from CreateFile. The stream does not own it, so it is closed separately.
        /// </summary>
        private IntPtr handle = Native.INVALID_HANDLE_VALUE;

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Only an explicit Dispose releases anything, since no finalizer is defined. Errors
            // while closing are logged, not thrown.
            if (disposing)
            {
                try
                {
                    if (this._fileStream != null)
                    {
                        this._fileStream.Close();
                        this._fileStream = null;
                    }
                    if (this.handle != Native.INVALID_HANDLE_VALUE)
                    {
                        Native.CloseHandle(this.handle);
                        this.handle = Native.INVALID_HANDLE_VALUE;
                    }
                }
                catch (Exception exception)
                {
                    Log.WriteError(string.Format("Error {0}", exception));
                }
            }
        }

        public bool Open(HIDInfo dev)
        {
            try
            {
                // Asks for read and write access, shared reading and writing, opening an existing
                // device only, and overlapped I/O. A device that cannot be opened makes Open
                // return false.
                this.handle = Native.CreateFile(dev.Path, 0xc0000000, 3, IntPtr.Zero, 3, 0x40000000, IntPtr.Zero);
                if (this.handle == Native.INVALID_HANDLE_VALUE)
                {
                    return false;
                }
                // ownsHandle is false, so closing the stream leaves the handle open; Close and
                // Dispose then close it with CloseHandle.
                SafeFileHandle handle = new SafeFileHandle(this.handle, false);
                // A 0x20-byte buffer with isAsync true, matching the overlapped flag passed to
                // CreateFile. Mono builds no stream over a handle it didn't open, so off Windows the
                // stream opens the device path itself.
                this._fileStream = Environment.OSVersion.Platform == PlatformID.Win32NT
                    ? new FileStream(handle, FileAccess.ReadWrite, 0x20, true)
                    : new FileStream(dev.Path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 0x20, true);
            }
            catch
            {
                // A failure while building the stream releases the opened handle, so a false
                // return leaves it closed.
                if (this.handle != Native.INVALID_HANDLE_VALUE)
                {
                    Native.CloseHandle(this.handle);
                    this.handle = Native.INVALID_HANDLE_VALUE;
                    this._fileStream = null;
                }
                return false;
            }
            return true;
        }

        public void Close()
        {
            if (this._fileStream != null)
            {
                this._fileStream.Close();
                this._fileStream = null;
            }
            if (this.handle != Native.INVALID_HANDLE_VALUE)
            {
                Native.CloseHandle(this.handle);
                this.handle = Native.INVALID_HANDLE_VALUE;
            }
        }

        public void Write(byte[] data)
        {
            // Flush forces any buffered bytes out before Write returns.
            this._fileStream.Write(data, 0, data.Length);
            this._fileStream.Flush();
        }

        /// <summary>
        /// Blocks until the whole buffer is filled. A read that returns 0 means no more data can
        /// arrive, so an EndOfStreamException is thrown instead of waiting.
        /// </summary>
        public void Read(byte[] data)
        {
            int offset = 0;
            int length = data.Length;
            while (offset != length)
            {
                // A read may return fewer bytes than asked for: a 64-byte buffer filled by reads
                // of 32 and 32 goes round the loop twice.
                int count = this._fileStream.Read(data, offset, length - offset);
                if (count == 0)
                {
                    throw new EndOfStreamException();
                }
                offset += count;
            }
        }

        /// <summary>
        /// Clears the buffer, makes a single read and returns its byte count, which may be below
        /// the buffer length. It returns 0 on cancellation, -1 on IOException and 0 after any other
        /// swallowed exception. After a failure the buffer holds the zeros from the clear.
        /// </summary>
        public int ReadAnyLength(byte[] buffer)
        {
            int length = buffer.Length;
            Array.Clear(buffer, 0, length);
            int bytesRead = 0;
            try
            {
                bytesRead = this._fileStream.Read(buffer, 0, length);
            }
            catch (Exception exception)
            {
                if (exception is OperationCanceledException)
                {
                    bytesRead = 0;
                    buffer.Initialize();
                }
                if (exception is IOException)
                {
                    bytesRead = -1;
                    buffer.Initialize();
                }
            }
            return bytesRead;
        }
    }
}
