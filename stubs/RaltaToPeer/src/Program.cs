// Example program written for this project: the local process that RaltaTo (027) bridges to, over
// kernel32's named file mappings, mutexes and events (under Mono, the Win32 stand-in libwin32.so).
// It writes one account into the map Global_TORVOVIAPluginSupport_Maped_SIDCollection (int32 count;
// the sid and the site's URL as NUL-terminated UTF-8; int32 count of event names; the names),
// signals RaltaTo by the event ..._Event_RecoveryPairs under the mutex ..._Mutex_RecoveryPairs,
// then waits (at most 120 s) for the account's event ..._Event_<account><sid> and prints the
// NUL-terminated JSON texts that RaltaTo wrote into the account's map ..._Maped_<account><sid>,
// one a line, clearing them. The account is what RaltaTo makes of the sid and URL, Lib's
// AccountID: the user ID (the sid's second group, hex) as 8 hex digits, '@', the URL's host.
// Usage: mono out/RaltaToPeer.exe <sid> <url> <event name> [<event name> ...]
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace RaltaToPeer
{
    internal static unsafe class Program
    {
        private const string Prefix = "Global_TORVOVIAPluginSupport_";
        private const uint MapSize = 100 * 0x1000, FILE_MAP_ALL_ACCESS = 0xf001f, PAGE_READWRITE = 4, INFINITE = 0xffffffff, WAIT_TIMEOUT = 0x102;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateFileMappingW(IntPtr file, IntPtr attributes, uint protect, uint sizeHigh, uint sizeLow, string name);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr OpenFileMappingW(uint access, bool inherit, string name);

        [DllImport("kernel32.dll")]
        private static extern IntPtr MapViewOfFile(IntPtr mapping, uint access, uint offsetHigh, uint offsetLow, UIntPtr bytes);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateMutexW(IntPtr attributes, bool initialOwner, string name);

        [DllImport("kernel32.dll")]
        private static extern bool ReleaseMutex(IntPtr mutex);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateEventW(IntPtr attributes, bool manualReset, bool initialState, string name);

        [DllImport("kernel32.dll")]
        private static extern bool SetEvent(IntPtr evt);

        [DllImport("kernel32.dll")]
        private static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);

        private static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("Usage: RaltaToPeer.exe <sid> <url> <event name> [<event name> ...]");
                return 2;
            }
            string sid = args[0], url = args[1];
            string account = string.Format("{0:x8}@{1}", Convert.ToUInt32(sid.Split('-')[1], 16), url.Contains("://") ? new Uri(url).Host : url);

            // The account's event first, so that RaltaTo finds it when it has news.
            IntPtr news = CreateEventW(IntPtr.Zero, false, false, Prefix + "Event_" + account + sid);

            IntPtr sids = CreateFileMappingW(new IntPtr(-1), IntPtr.Zero, PAGE_READWRITE, 0, MapSize, Prefix + "Maped_SIDCollection");
            IntPtr sidsMutex = CreateMutexW(IntPtr.Zero, false, Prefix + "Mutex_SIDCollection");
            WaitForSingleObject(sidsMutex, INFINITE);
            using (var writer = new BinaryWriter(View(sids)))
            {
                writer.Write(1);
                WriteString(writer, sid);
                WriteString(writer, url);
                writer.Write(args.Length - 2);
                for (int i = 2; i < args.Length; i++)
                    WriteString(writer, args[i]);
            }
            ReleaseMutex(sidsMutex);

            IntPtr recoveryMutex = CreateMutexW(IntPtr.Zero, false, Prefix + "Mutex_RecoveryPairs");
            IntPtr recovery = CreateEventW(IntPtr.Zero, true, false, Prefix + "Event_RecoveryPairs");
            WaitForSingleObject(recoveryMutex, INFINITE);
            SetEvent(recovery);
            ReleaseMutex(recoveryMutex);
            Console.Error.WriteLine("RaltaToPeer: account {0} with {1} event(s) written; waiting", account, args.Length - 2);

            if (WaitForSingleObject(news, 120000) == WAIT_TIMEOUT)
            {
                Console.Error.WriteLine("RaltaToPeer: nothing came in 120 s");
                return 1;
            }
            IntPtr map = OpenFileMappingW(FILE_MAP_ALL_ACCESS, false, Prefix + "Maped_" + account + sid);
            IntPtr mutex = CreateMutexW(IntPtr.Zero, false, Prefix + "Mutex_" + account + sid);
            WaitForSingleObject(mutex, INFINITE);
            var texts = new List<string>();
            using (UnmanagedMemoryStream view = View(map))
            {
                var reader = new BinaryReader(view);
                for (string text = ReadString(reader); text.Length != 0; text = ReadString(reader))
                    texts.Add(text);
                long used = view.Position;
                view.Position = 0;
                view.Write(new byte[used], 0, (int)used);
            }
            ReleaseMutex(mutex);
            foreach (string text in texts)
                Console.WriteLine(text);
            return 0;
        }

        private static UnmanagedMemoryStream View(IntPtr mapping)
        {
            var view = (byte*)MapViewOfFile(mapping, FILE_MAP_ALL_ACCESS, 0, 0, new UIntPtr(MapSize));
            return new UnmanagedMemoryStream(view, MapSize, MapSize, FileAccess.ReadWrite);
        }

        private static void WriteString(BinaryWriter writer, string text)
        {
            writer.Write(Encoding.UTF8.GetBytes(text));
            writer.Write((byte)0);
        }

        private static string ReadString(BinaryReader reader)
        {
            var bytes = new List<byte>();
            for (byte b = reader.ReadByte(); b != 0; b = reader.ReadByte())
                bytes.Add(b);
            return Encoding.UTF8.GetString(bytes.ToArray());
        }
    }
}
