/*
 * Sends plugin messages to the Lib log and, while logging is on, also appends timestamped lines to
 * a file beside the plugin assembly. EnableLogging and DisableLogging switch the native library's
 * file log and this file log together, and each writes a marker line.
 */
using Lib;
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Plugin
{
  class Logger
  {
    /// <summary>
    /// Turns the assembly's code base URI into a local directory, so both log files sit next to the
    /// DLL.
    /// </summary>
    private static string LogsPath = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
    private static object sync = new object();
    private static bool isLogging = false;

    // torvovia-crypto-c.dll
    [DllImport("torvovia-crypto-c.dll", EntryPoint = "C_EnableCryptographyLogging")]
    static extern IntPtr C_EnableCryptographyLogging([MarshalAs(UnmanagedType.LPWStr)] string file_path, Int32 file_path_size);
    [DllImport("torvovia-crypto-c.dll", EntryPoint = "C_DisableCryptographyLogging")]
    static extern IntPtr C_DisableCryptographyLogging();

    public static void EnableLogging()
    {
      string file_path = Path.Combine(LogsPath, "cryptography.log");
      // The length passed is the path's character count.
      C_EnableCryptographyLogging(file_path, file_path.Length);
      isLogging = true;
      Write("", "ENABLELOGGING");
    }

    public static void DisableLogging()
    {
      C_DisableCryptographyLogging();
      isLogging = false;
      // Write is called directly, so the disable marker is still recorded after the flag is
      // cleared.
      Write("", "DISABLELOGGING");
    }

    public static void LogEvent(string event_text)
    {
      Log.WriteInfo("AltaLia: " + event_text);
      if (isLogging)
      {
        Write(event_text, "EVENT");
      }
    }

    public static void LogError(string err_text)
    {
      Log.WriteError("AltaLia: " + err_text);
      if (isLogging)
      {
        Write(err_text, "ERROR");
      }
    }

    private static void Write(string mess, string mess_type)
    {
      // Any exception from formatting or appending is ignored, so logging never throws to the
      // caller.
      try
      {
        string logPath = Path.Combine(LogsPath, "AltaLia.log");
        string message = String.Format("[{0:yyy-MM-dd HH:mm:ss.fff}] {1} {2}\r\n", DateTime.Now, mess_type, mess);
        // The lock keeps appends from concurrent callers in this process from running at the same
        // time.
        lock (sync)
        {
          File.AppendAllText(logPath, message, System.Text.Encoding.GetEncoding("UTF-8"));
        }
      }
      catch (Exception)
      {
      }
    }

  }
}
