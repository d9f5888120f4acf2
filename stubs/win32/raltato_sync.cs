// raltato_sync.cs - stand-in written for this project: the named Mutex and EventWaitHandle that
// 027 RaltaTo uses, compiled into RaltaTo.dll (RaltaTo.csproj). Mono keeps the names of
// System.Threading's Mutex and EventWaitHandle within one process, while RaltaTo shares them with
// another process; as .NET does on Windows, these classes are kernel32's named objects, which the
// Win32 stand-in (raltato_sync.c) gives over shared memory. Being in namespace RaltaTo, they are
// the Mutex and EventWaitHandle that RaltaTo's code names; only the members it calls are here.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace RaltaTo
{
    internal static class NamedObjects
    {
        public const uint WAIT_OBJECT_0 = 0, WAIT_ABANDONED = 0x80, INFINITE = 0xffffffff, EVENT_ALL_ACCESS = 0x1f0003;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr CreateMutexW(IntPtr attributes, bool initialOwner, string name);

        [DllImport("kernel32.dll")]
        public static extern bool ReleaseMutex(IntPtr handle);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr CreateEventW(IntPtr attributes, bool manualReset, bool initialState, string name);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr OpenEventW(uint access, bool inherit, string name);

        [DllImport("kernel32.dll")]
        public static extern bool SetEvent(IntPtr handle);

        [DllImport("kernel32.dll")]
        public static extern bool ResetEvent(IntPtr handle);

        [DllImport("kernel32.dll")]
        public static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);

        [DllImport("kernel32.dll")]
        public static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Waits as WaitHandle.WaitOne does; a pending Thread.Interrupt is thrown first, since the
        /// native wait cannot be interrupted.
        /// </summary>
        public static uint Wait(IntPtr handle, int millisecondsTimeout)
        {
            Thread.Sleep(0);
            return WaitForSingleObject(handle, millisecondsTimeout == Timeout.Infinite ? INFINITE : (uint)millisecondsTimeout);
        }
    }

    public class Mutex : IDisposable
    {
        private IntPtr _Handle;

        public Mutex(bool initiallyOwned, string name)
        {
            _Handle = NamedObjects.CreateMutexW(IntPtr.Zero, initiallyOwned, name);
            if (_Handle == IntPtr.Zero)
                throw new IOException("The named mutex could not be created: " + name);
        }

        public bool WaitOne()
        {
            return WaitOne(Timeout.Infinite);
        }

        public bool WaitOne(int millisecondsTimeout)
        {
            uint result = NamedObjects.Wait(_Handle, millisecondsTimeout);
            if (result == NamedObjects.WAIT_ABANDONED)
                throw new AbandonedMutexException();
            return result == NamedObjects.WAIT_OBJECT_0;
        }

        public void ReleaseMutex()
        {
            if (!NamedObjects.ReleaseMutex(_Handle))
                throw new ApplicationException("Object synchronization method was called from an unsynchronized block of code.");
        }

        public void Close()
        {
            Dispose();
        }

        public void Dispose()
        {
            if (_Handle != IntPtr.Zero)
                NamedObjects.CloseHandle(_Handle);
            _Handle = IntPtr.Zero;
        }
    }

    public class EventWaitHandle : IDisposable
    {
        private IntPtr _Handle;

        public EventWaitHandle(bool initialState, EventResetMode mode, string name)
            : this(NamedObjects.CreateEventW(IntPtr.Zero, mode == EventResetMode.ManualReset, initialState, name), name)
        {
        }

        private EventWaitHandle(IntPtr handle, string name)
        {
            if (handle == IntPtr.Zero)
                throw new WaitHandleCannotBeOpenedException("No event of this name: " + name);
            _Handle = handle;
        }

        public static EventWaitHandle OpenExisting(string name)
        {
            return new EventWaitHandle(NamedObjects.OpenEventW(NamedObjects.EVENT_ALL_ACCESS, false, name), name);
        }

        public bool Set()
        {
            return NamedObjects.SetEvent(_Handle);
        }

        public bool Reset()
        {
            return NamedObjects.ResetEvent(_Handle);
        }

        public bool WaitOne(int millisecondsTimeout)
        {
            return NamedObjects.Wait(_Handle, millisecondsTimeout) == NamedObjects.WAIT_OBJECT_0;
        }

        public void Close()
        {
            Dispose();
        }

        public void Dispose()
        {
            if (_Handle != IntPtr.Zero)
                NamedObjects.CloseHandle(_Handle);
            _Handle = IntPtr.Zero;
        }
    }
}
