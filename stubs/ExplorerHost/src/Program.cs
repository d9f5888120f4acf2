// Stand-in for Explorer, written for this project: it does Explorer's part with the icon-overlay
// handlers and no more. It loads the seven handler assemblies (from the folder after --from, else
// beside itself), asks each for GetOverlayInfo and GetPriority, then asks each IsMemberOf for every
// path given and prints the overlay the path gets ("-" for none).
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using QuadeBex;

namespace ExplorerHost
{
    class Program
    {
        static readonly string[] Handlers = { "CydaNor", "NorveVik", "PritaTor", "MelreTor", "TelnoLia", "GalvoTor", "MiteRen" };

        static int Main(string[] args)
        {
            string from = AppDomain.CurrentDomain.BaseDirectory;
            int first = 0;
            if (args.Length > 1 && args[0] == "--from")
            {
                from = args[1];
                first = 2;
            }
            var handlers = new IShellIconOverlayIdentifier[Handlers.Length];
            var icons = new string[Handlers.Length];
            IntPtr buffer = Marshal.AllocHGlobal(2 * 260);
            for (int i = 0; i < Handlers.Length; i++)
            {
                Assembly assembly = Assembly.LoadFrom(Path.Combine(from, Handlers[i] + ".dll"));
                foreach (Type type in assembly.GetExportedTypes())
                    if (typeof(IShellIconOverlayIdentifier).IsAssignableFrom(type))
                        handlers[i] = (IShellIconOverlayIdentifier)Activator.CreateInstance(type);
                int index, priority;
                uint flags;
                int hr = handlers[i].GetOverlayInfo(buffer, 260, out index, out flags);
                icons[i] = hr == (int)HRESULT.S_OK ? Marshal.PtrToStringUni(buffer) : "(none)";
                handlers[i].GetPriority(out priority);
                Console.WriteLine("{0} {1}: icon {2}, priority {3}", Handlers[i], handlers[i].GetType().Name, icons[i], priority);
            }
            Marshal.FreeHGlobal(buffer);
            for (int p = first; p < args.Length; p++)
            {
                string overlay = "-";
                for (int i = 0; i < handlers.Length && overlay == "-"; i++)
                    if (handlers[i].IsMemberOf(args[p], 0) == (int)HRESULT.S_OK)
                        overlay = Path.GetFileName(icons[i]);
                Console.WriteLine("{0}\t{1}", args[p], overlay);
            }
            return 0;
        }
    }
}
