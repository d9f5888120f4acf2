/*
 * Reads barcodes from one HID scanner on a background thread and reports each finished barcode
 * through BarcodeEvent. SetDeviceHidInfo must be called before Start, because USBProcess reads the
 * device info once when the thread begins. USBProcess opens the device and reads reports in a
 * loop. A barcode can span several reports, which are joined until one report's continuation byte
 * is zero. The loop ends when a read returns zero or less, and USBProcessStoppedEvent then reports
 * whether that was a disconnect.
 */
using System;
using Plugin.DeviceService.DevicesImpl.MightyHID;
using System.Threading;
using System.Windows.Forms;

namespace Plugin.DeviceService.DevicesImpl.BarcodeScanner
{
    class USBHIDBarcodeThreadClass
    {
        HIDInfo DeviceHidInfo;
        /// <summary>
        /// Guards DeviceHidInfo, because it is set by the caller's thread and read by the worker
        /// thread.
        /// </summary>
        private Object LockDeviceHidInfo = new Object();

        Thread device_thread;
        public delegate void USBProcessStoppedDelegate(USBHIDBarcodeThreadClass device, bool device_disconnected);

        public event USBProcessStoppedDelegate USBProcessStoppedEvent;

        /// <summary>
        /// Size of the read buffer. It is larger than one report, so a single read always has room.
        /// </summary>
        int MaxReportLength=128;
       
        int ReportLength=64;
        /// <summary>
        /// This is the last byte of a 64-byte report. A nonzero value means the next report
        /// continues the same barcode.
        /// </summary>
        int NextCodeByteIndex = 63;
        public event BarcodeDelegate BarcodeEvent;

        public void SetDeviceHidInfo(HIDInfo info)
        {
            lock (LockDeviceHidInfo)
            {
                DeviceHidInfo = info;
            }
        }

        public HIDInfo GetDeviceHidInfo()
        {
            HIDInfo dev;
            lock (LockDeviceHidInfo)
            {
                dev = DeviceHidInfo;
            }
            return dev;
        }

        /// <summary>
        /// Throws if Start was never called. Join returns only after USBProcess has finished,
        /// including raising USBProcessStoppedEvent.
        /// </summary>
        public void Stop()
        {
            if (device_thread == null)
            {
                throw new Exception("Непроинициализирован класс потока USBHIDBarcodeThreadClass");
            }
            device_thread.Interrupt();
            device_thread.Join();
            
        }

        public void Start()
        {
            // Each call creates a new thread and replaces the stored one, so Stop only waits on
            // the latest thread.
            device_thread = new Thread(USBProcess);
            device_thread.Start();
        }


        /// <summary>
        /// Clamps the count to the buffer size. For example, data_length 100 with a 64-byte buffer
        /// prints entries 0 to 63.
        /// </summary>
        private void PrintBuffer(byte[] buffer, int data_length)
        {
            int p = data_length;
            if (buffer.Length < p)
            {
                p = buffer.Length;
            }

            Console.WriteLine("---------------------------------------------");
            for (int i = 0; i < p; i++)
            {
                Console.WriteLine($"{i}: {buffer[i]} ({Convert.ToChar(buffer[i])})");
            }
        }

        private void USBProcess()
        {
            // A snapshot is taken once, so a later SetDeviceHidInfo does not affect a running
            // thread.
            HIDInfo info = GetDeviceHidInfo();

            bool device_dicconnected = false;


            using (HIDDev dev = new HIDDev())
            {
                dev.Open(info);

                byte[] buffer = new byte[MaxReportLength];
                bool exit = false;
                while (!exit)
                {
                    // if there's a device, attempt to grab a report from it
                    bool newReportFlag = false;
                    bool isSomeData = false;
                    String newBarcodeData = "";
                    do
                    {
                        int rtn = dev.ReadAnyLength(buffer);
                        if (rtn > 0)
                        {
                            // The copy holds exactly the bytes read, so the parser sees the real
                            // report length.
                            byte[] adjustedBuffer = new byte[rtn];
                            Array.Copy(buffer, adjustedBuffer, rtn);
                            
                            // A report shorter than 64 bytes is skipped and leaves newReportFlag
                            // unchanged. On the first read that flag is false, so the inner loop
                            // ends.
                            if (rtn >= ReportLength)
                            {
                                // For example, if byte 63 is 1, the loop reads another report and
                                // appends its code to the same barcode.
                                newReportFlag = buffer[NextCodeByteIndex] > 0 ? true : false;

                                BarcodeReportParser parser = new BarcodeReportParser();
                                parser.SetReport(adjustedBuffer);
                                string code = parser.GetCode();

                                // Parts are joined in arrival order. Reports giving "AB" and then
                                // "12" produce "AB12".
                                newBarcodeData += code;

                                isSomeData = true;

                            }
                        }
                        else
                        {
                            // ERROR_CODE
                            if (rtn == -1)
                            {
                                device_dicconnected = true;
                            }
                            // Any result of zero or less stops the thread, but only -1 is reported
                            // as a disconnect.
                            exit = true;
                        }
                    } while (newReportFlag && (!exit));

                    // If the device fails midway through a multi-report barcode, the part already
                    // collected is still raised.
                    if (isSomeData)
                    {
                        if (BarcodeEvent != null)
                        {
                            BarcodeEventArgs args = new BarcodeEventArgs(null, newBarcodeData, info);
                            BarcodeEvent(this, args);
                        }
                    }

                }
            }

            
            // This is raised on the worker thread after the device has been disposed.
            if (USBProcessStoppedEvent != null)
            {
                USBProcessStoppedEvent(this, device_dicconnected);
            }


        }

    }
}
