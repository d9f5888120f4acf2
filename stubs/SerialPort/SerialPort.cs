// Stand-in written for this project: the serial port of DeviceService's RS-232 scanner under Mono.
// Mono 6.8's System.IO.Ports.SerialPort cannot open a pseudo-terminal and never raises DataReceived,
// so this class, in DeviceService's own namespace, is the SerialPort that RS232ScannerImpl and
// GetComPorts find first. Port COM<n> is the file COM<n> in $SERIAL_PORTS_DIR (/tmp/serial unless
// set), e.g. one end of a socat pty pair:
//   socat pty,raw,echo=0,link=/tmp/serial/COM5 pty,raw,echo=0,link=/tmp/serial/scanner5
// A thread polls the line; bytes that arrive raise DataReceived and wait for ReadExisting; the other
// end hanging up raises ErrorReceived.
using System;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Text;
using System.Threading;
using Mono.Unix.Native;

namespace Plugin.DeviceService
{
    public class SerialPort
    {
        public event SerialDataReceivedEventHandler DataReceived;
        public event SerialErrorReceivedEventHandler ErrorReceived;

        public string PortName { get; set; }

        private int _fd = -1;
        private Thread _reader;
        private readonly StringBuilder _received = new StringBuilder();

        public bool IsOpen
        {
            get { return _fd >= 0; }
        }

        private static string Folder
        {
            get { return Environment.GetEnvironmentVariable("SERIAL_PORTS_DIR") ?? "/tmp/serial"; }
        }

        public static string[] GetPortNames()
        {
            if (!Directory.Exists(Folder))
                return new string[0];
            string[] ports = Directory.GetFiles(Folder, "COM*");
            for (int i = 0; i < ports.Length; i++)
                ports[i] = Path.GetFileName(ports[i]);
            return ports;
        }

        public void Open()
        {
            if (IsOpen)
                throw new InvalidOperationException("Port is already open");
            int fd = Syscall.open(Path.Combine(Folder, PortName), OpenFlags.O_RDWR | OpenFlags.O_NOCTTY | OpenFlags.O_NONBLOCK);
            if (fd < 0)
                throw new IOException(String.Format("{0}: {1}", PortName, Stdlib.strerror(Stdlib.GetLastError())));
            _fd = fd;
            _reader = new Thread(Read) { IsBackground = true };
            _reader.Start(fd);
        }

        public void Close()
        {
            int fd = _fd;
            _fd = -1;
            if (_reader != null && _reader != Thread.CurrentThread)
                _reader.Join();
            _reader = null;
            if (fd >= 0)
                Syscall.close(fd);
        }

        public string ReadExisting()
        {
            lock (_received)
            {
                string text = _received.ToString();
                _received.Length = 0;
                return text;
            }
        }

        private void Read(object state)
        {
            int fd = (int)state;
            byte[] buffer = new byte[256];
            Pollfd[] poll = { new Pollfd { fd = fd, events = PollEvents.POLLIN } };
            while (_fd == fd)
            {
                if (Syscall.poll(poll, 1, 200) <= 0)
                    continue;
                long n;
                unsafe
                {
                    fixed (byte* bytes = buffer)
                        n = Syscall.read(fd, bytes, (ulong)buffer.Length);
                }
                if (n > 0)
                {
                    lock (_received)
                        _received.Append(Encoding.ASCII.GetString(buffer, 0, (int)n));
                    if (DataReceived != null)
                        DataReceived(this, (SerialDataReceivedEventArgs)Activator.CreateInstance(typeof(SerialDataReceivedEventArgs),
                            BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { SerialData.Chars }, null));
                }
                else if (n == 0 || Stdlib.GetLastError() != Errno.EAGAIN)
                {
                    if (ErrorReceived != null)
                        ErrorReceived(this, (SerialErrorReceivedEventArgs)Activator.CreateInstance(typeof(SerialErrorReceivedEventArgs),
                            BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { SerialError.Frame }, null));
                    return;
                }
            }
        }
    }
}
