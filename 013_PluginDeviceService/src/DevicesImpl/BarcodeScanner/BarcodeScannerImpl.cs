/*
 * Keeps a registry of supported scanner vendor/product ID pairs and runs one
 * USBHIDBarcodeThreadClass reader for each attached HID device that matches a pair, passing their
 * scans and stop notices on as its own events. Callers add pairs to SupportedDevices.
 * OpenAllSupportedDevices or AddBarcodeDeviceRead then enumerates HID devices and starts readers,
 * and a system device-change watcher repeats that open pass on each hardware change. A reader
 * leaves USBHIDBarcodeThreads only when it raises its stopped event, which may also produce
 * DeviceDisconnectedEvent. Two locks guard the state, the SupportedDevices list itself and
 * LockUSBHIDBarcodeThreadsList, and where both are held SupportedDevices is taken first.
 */
namespace Plugin.DeviceService.DevicesImpl.BarcodeScanner
{
    using Lib;
    using Plugin.DeviceService.DevicesImpl.MightyHID;
    using System;
    using System.Collections.Generic;
    using System.Threading;

    public delegate void BarcodeDelegate(object sender, BarcodeEventArgs args);

    public delegate void DeviceDisconnectedDelegate(object sender, DeviceDisconnectedEventArgs args);

    public delegate void DevicesChangedDelegate(object sender);

    internal class BarcodeScannerImpl : IDisposable
    {
        /// <summary>
        /// Guarded by locking the list object itself. Entries are matched on their Vid and Pid
        /// fields, and the check in AddBarcodeDeviceSupport keeps a pair from being added twice.
        /// </summary>
        private List<SupportedDeviceInfo> SupportedDevices = new List<SupportedDeviceInfo>();
        /// <summary>
        /// Running readers, guarded by LockUSBHIDBarcodeThreadsList. AddBarcodeDeviceRead adds
        /// entries and USBProcessStoppedHandler removes them, so a stopped reader stays listed
        /// until it reports its stop.
        /// </summary>
        private List<USBHIDBarcodeThreadClass> USBHIDBarcodeThreads = new List<USBHIDBarcodeThreadClass>();
        private object LockUSBHIDBarcodeThreadsList = new object();
        private SystemDevicesChanged Devices;
        private bool disposed;

        internal BarcodeScannerImpl()
        {
            this.Devices = new SystemDevicesChanged();
            // Any device arrival or removal reruns the open pass. Pairs that already have a reader
            // are skipped, so only pairs with no reader get new ones, and then listeners hear
            // DevicesChangedEvent.
            this.Devices.DeviceStateChangedEvent += delegate {
                this.OpenAllSupportedDevices();
                if (this.DevicesChangedEvent != null)
                {
                    this.DevicesChangedEvent(this);
                }
            };
        }

        internal bool AddBarcodeDeviceSupport(int vid, int pid)
        {
            bool added = false;
            // The int IDs are cast to ushort, so out-of-range values wrap: 65537 is stored as 1.
            SupportedDeviceInfo item = new SupportedDeviceInfo((ushort) vid, (ushort) pid);
            // A pair already present gives false. Adding 0x1234/0x5678 twice leaves one entry and
            // returns true, then false.
            bool alreadySupported = this.DeviceSupported(vid, pid);
            bool lockTaken = false;
            try
            {
                Monitor.Enter(this.SupportedDevices, ref lockTaken);
                if (!alreadySupported)
                {
                    this.SupportedDevices.Add(item);
                    added = true;
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(this.SupportedDevices);
                }
            }
            return added;
        }

        internal int AddBarcodeDeviceRead(int vid, int pid)
        {
            int num = 0;
            // Only pairs with no reader at all are opened. If one of two identical scanners is
            // already being read, the second is not picked up here and 0 is returned.
            if (this.CountReadedDevices(vid, pid) == 0)
            {
                lock (this.LockUSBHIDBarcodeThreadsList)
                {
                    // Enumerates every HID device present now and starts one reader per match. Two
                    // attached scanners with the same IDs give two readers and a return of 2.
                    List<Plugin.DeviceService.DevicesImpl.MightyHID.HIDInfo> allHidDevices = this.GetAllHidDevices();
                    foreach (Plugin.DeviceService.DevicesImpl.MightyHID.HIDInfo info in allHidDevices)
                    {
                        if ((vid == (ushort) info.Vid) && (pid == (ushort) info.Pid))
                        {
                            USBHIDBarcodeThreadClass item = new USBHIDBarcodeThreadClass();
                            item.SetDeviceHidInfo(info);
                            // Handlers are attached before Start, so the reader's first events
                            // already reach this object.
                            item.BarcodeEvent += new BarcodeDelegate(this.BarcodeHandler);
                            item.USBProcessStoppedEvent += new USBHIDBarcodeThreadClass.USBProcessStoppedDelegate(this.USBProcessStoppedHandler);
                            item.Start();
                            this.USBHIDBarcodeThreads.Add(item);
                            num++;
                        }
                    }
                }
            }
            return num;
        }

        /// <summary>
        /// Re-raises each scan with this object as sender, so subscribers see one source whichever
        /// reader produced it. The args pass through unchanged.
        /// </summary>
        private void BarcodeHandler(object sender, BarcodeEventArgs args)
        {
            if (this.BarcodeEvent != null)
            {
                this.BarcodeEvent(this, args);
            }
        }

        /// <summary>
        /// Counts listed readers for the pair, including readers already told to stop whose stopped
        /// event has not yet removed them.
        /// </summary>
        protected int CountReadedDevices(int vid, int pid)
        {
            int num = 0;
            lock (this.LockUSBHIDBarcodeThreadsList)
            {
                foreach (USBHIDBarcodeThreadClass readerThread in this.USBHIDBarcodeThreads)
                {
                    Plugin.DeviceService.DevicesImpl.MightyHID.HIDInfo deviceHidInfo = readerThread.GetDeviceHidInfo();
                    if (((ushort) deviceHidInfo.Vid == vid) && ((ushort) deviceHidInfo.Pid == pid))
                    {
                        num++;
                    }
                }
            }
            return num;
        }

        internal int CloseBarcodeDeviceRead(int vid, int pid)
        {
            int num = 0;
            List<USBHIDBarcodeThreadClass> list = null;
            lock (this.LockUSBHIDBarcodeThreadsList)
            {
                // Works on a snapshot so that Stop and the handler removal run outside the lock,
                // which USBProcessStoppedHandler must take when a reader reports its stop.
                list = new List<USBHIDBarcodeThreadClass>(this.USBHIDBarcodeThreads);
            }
            foreach (USBHIDBarcodeThreadClass readerThread in list)
            {
                Plugin.DeviceService.DevicesImpl.MightyHID.HIDInfo deviceHidInfo = readerThread.GetDeviceHidInfo();
                if ((vid == (ushort) deviceHidInfo.Vid) && (pid == (ushort) deviceHidInfo.Pid))
                {
                    // The return value counts readers told to stop. This method does not remove
                    // them from USBHIDBarcodeThreads itself.
                    readerThread.Stop();
                    readerThread.BarcodeEvent -= new BarcodeDelegate(this.BarcodeHandler);
                    readerThread.USBProcessStoppedEvent -= new USBHIDBarcodeThreadClass.USBProcessStoppedDelegate(this.USBProcessStoppedHandler);
                    num++;
                }
            }
            return num;
        }

        internal bool DeviceSupported(int vid, int pid)
        {
            bool supported = false;
            bool lockTaken = false;
            try
            {
                Monitor.Enter(this.SupportedDevices, ref lockTaken);
                foreach (SupportedDeviceInfo info in this.SupportedDevices)
                {
                    // Compares against the ushort-cast arguments, so it agrees with the wrapped
                    // values that AddBarcodeDeviceSupport stores.
                    if ((info.Vid == (ushort) vid) && (info.Pid == (ushort) pid))
                    {
                        supported = true;
                        break;
                    }
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(this.SupportedDevices);
                }
            }
            return supported;
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Standard dispose pattern. Only an explicit Dispose call disposes the device-change
        /// watcher, and a failure there is logged, not thrown.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    try
                    {
                        this.Devices.Dispose();
                    }
                    catch (Exception exception)
                    {
                        Log.WriteError(string.Format("BarcodeScannerImpl.Dispose error {0}", exception));
                    }
                }
                this.disposed = true;
            }
        }

        /// <summary>
        /// The finalizer passes false, so it does not touch the managed watcher.
        /// </summary>
        ~BarcodeScannerImpl()
        {
            this.Dispose(false);
        }

        internal List<Plugin.DeviceService.DevicesImpl.MightyHID.HIDInfo> GetAllHidDevices()
        {
            return HIDBrowse.Browse();
        }

        internal List<SupportedDeviceInfo> GetAllSupportedDevices()
        {
            // Returns a new list, so adding or removing items in the result leaves the registry
            // unchanged.
            return new List<SupportedDeviceInfo>(this.SupportedDevices);
        }

        internal List<Plugin.DeviceService.DevicesImpl.MightyHID.HIDInfo> GetOpenedHidDevices()
        {
            // Collects the HID info of every listed reader under the lock, including readers that
            // are stopping but not yet removed.
            List<Plugin.DeviceService.DevicesImpl.MightyHID.HIDInfo> list = new List<Plugin.DeviceService.DevicesImpl.MightyHID.HIDInfo>();
            lock (this.LockUSBHIDBarcodeThreadsList)
            {
                foreach (USBHIDBarcodeThreadClass readerThread in this.USBHIDBarcodeThreads)
                {
                    list.Add(readerThread.GetDeviceHidInfo());
                }
            }
            return list;
        }

        internal int OpenAllSupportedDevices()
        {
            int num = 0;
            bool lockTaken = false;
            try
            {
                // Holds the SupportedDevices lock across the loop, and each AddBarcodeDeviceRead
                // takes the reader-list lock inside it. Returns the total number of readers
                // started: two pairs with one attached device each give 2.
                Monitor.Enter(this.SupportedDevices, ref lockTaken);
                foreach (SupportedDeviceInfo info in this.SupportedDevices)
                {
                    num += this.AddBarcodeDeviceRead(info.Vid, info.Pid);
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(this.SupportedDevices);
                }
            }
            return num;
        }

        internal bool RemoveBarcodeDeviceSupport(int vid, int pid)
        {
            bool removed = false;
            bool lockTaken = false;
            try
            {
                // Rebuilds the list and keeps every entry that differs in either ID. All copies of
                // the pair are removed, and the result is true if any were. Readers already
                // running for the pair keep running.
                Monitor.Enter(this.SupportedDevices, ref lockTaken);
                List<SupportedDeviceInfo> list = new List<SupportedDeviceInfo>(this.SupportedDevices);
                this.SupportedDevices.Clear();
                foreach (SupportedDeviceInfo item in list)
                {
                    if ((item.Vid != vid) || (item.Pid != pid))
                    {
                        this.SupportedDevices.Add(item);
                    }
                    else
                    {
                        removed = true;
                    }
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(this.SupportedDevices);
                }
            }
            return removed;
        }

        internal void RemoveAllSupportedDevices()
        {
            List<USBHIDBarcodeThreadClass> list;
            bool lockTaken = false;
            try
            {
                // Takes a snapshot under the reader-list lock, runs Stop outside it, then clears
                // the registry under its own lock, so the two locks are never held together here.
                Monitor.Enter(this.LockUSBHIDBarcodeThreadsList, ref lockTaken);
                list = new List<USBHIDBarcodeThreadClass>(this.USBHIDBarcodeThreads);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(this.LockUSBHIDBarcodeThreadsList);
                }
            }
            foreach (USBHIDBarcodeThreadClass readerThread in list)
            {
                readerThread.Stop();
            }
            lockTaken = false;
            try
            {
                Monitor.Enter(this.SupportedDevices, ref lockTaken);
                this.SupportedDevices.Clear();
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(this.SupportedDevices);
                }
            }
        }

        internal void StopAllSupportedDevices()
        {
            List<USBHIDBarcodeThreadClass> list;
            bool lockTaken = false;
            try
            {
                Monitor.Enter(this.LockUSBHIDBarcodeThreadsList, ref lockTaken);
                // Runs the same stop pass as RemoveAllSupportedDevices but keeps the supported
                // pairs registered, so OpenAllSupportedDevices can start readers for them again
                // once the stopped readers have left the list.
                list = new List<USBHIDBarcodeThreadClass>(this.USBHIDBarcodeThreads);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(this.LockUSBHIDBarcodeThreadsList);
                }
            }
            foreach (USBHIDBarcodeThreadClass readerThread in list)
            {
                readerThread.Stop();
            }
        }

        /// <summary>
        /// Runs when a reader raises USBProcessStoppedEvent. It drops the reader from the list and
        /// then, only when the flag is set, raises DeviceDisconnectedEvent with the reader's HID
        /// info after the lock is released.
        /// </summary>
        private void USBProcessStoppedHandler(USBHIDBarcodeThreadClass device, bool device_disconnected_event)
        {
            bool lockTaken = false;
            try
            {
                Monitor.Enter(this.LockUSBHIDBarcodeThreadsList, ref lockTaken);
                if (this.USBHIDBarcodeThreads.Contains(device))
                {
                    this.USBHIDBarcodeThreads.Remove(device);
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(this.LockUSBHIDBarcodeThreadsList);
                }
            }
            if (device_disconnected_event)
            {
                DeviceDisconnectedEventArgs args = new DeviceDisconnectedEventArgs(device.GetDeviceHidInfo());
                if (this.DeviceDisconnectedEvent != null)
                {
                    this.DeviceDisconnectedEvent(this, args);
                }
            }
        }

        public event BarcodeDelegate BarcodeEvent;

        public event DeviceDisconnectedDelegate DeviceDisconnectedEvent;

        public event DevicesChangedDelegate DevicesChangedEvent;
    }
}
