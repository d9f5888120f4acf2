/*
 * Appends timestamped lines to a per-day file in a Log folder under the startup directory. Each
 * public Write* method passes a level to the private Write. Write reads the calling method from
 * the stack and takes a named mutex, so processes in the same session append one at a time. It
 * then formats the line and appends it as UTF-8. Logging never throws: any failure, including a
 * mutex not obtained within five seconds, drops the entry.
 */
using System;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Windows.Forms;

namespace Lib

{
    public static class Log
    {
        /// <summary>
        /// Gate for WriteMemoryProfile; while false, profile calls return at once.
        /// </summary>
        public static bool IsWriteProfile = false;
        /// <summary>
        /// Read once at type initialization and written into every line.
        /// </summary>
        private static int _ProcessId = System.Diagnostics.Process.GetCurrentProcess().Id;

        enum INFO_LEVEL { DEBUG, INFO, WARNING, ERROR, FATAL };

        /// <summary>
        /// Returns "&lt;Type:Method&gt;", an empty string when the caller is unknown, or a fixed
        /// message when the method has no declaring type.
        /// </summary>
        static private string getCallerInfo(System.Reflection.MethodBase caller)
        {
            string ret_val = "";
            if (caller != null)
            {
                if (caller.DeclaringType != null)
                {
                    ret_val = "<" + (caller.DeclaringType.Name).ToString() + ":" + caller.Name + ">";
                }
                else
                {
                    ret_val = "Название метода определить не удалось!";
                    
                }
            }
            return ret_val;
        }

        /// <summary>
        /// Prefers the thread's name and falls back to its managed id, so unnamed threads are still
        /// told apart.
        /// </summary>
        static private string getCurrentThreadIndentifier()
        {
            string ret_val = Thread.CurrentThread.Name;
            if (ret_val == null)
            {
                ret_val = Thread.CurrentThread.ManagedThreadId.ToString();
            }
            return ret_val;
        }

        private static void Write(INFO_LEVEL level, string message, string extension=".log")
        {
            try
            {
                DateTime dt_now = DateTime.Now;
                System.Reflection.MethodBase currentMethodName = null;
                try
                {
                    StackTrace t = new StackTrace();
                    // Frame 0 is Write and frame 1 the public wrapper such as WriteInfo or
                    // WriteMemoryProfile, so frame 2 is the code that asked to log; a failure here
                    // only leaves the caller blank.
                    StackFrame sf = t.GetFrame(2);
                    currentMethodName = sf.GetMethod();
                }
                catch
                {
                }

                string logDirectory = System.IO.Path.Combine(Application.StartupPath, "Log\\");
                string logName = string.Format("{0:yyyy-MM-dd}{1}", dt_now, extension);
                string logFile = System.IO.Path.Combine(logDirectory, logName);
                // The name combines the session id and the file name, so each daily .log file and
                // each .profile file has its own lock shared by all processes of that session.
                string mutexName = String.Format("TorvoviaLauncher_{0}_Log_{1}", System.Diagnostics.Process.GetCurrentProcess().SessionId, logName);
                using (Mutex instance = new Mutex(false, mutexName))
                {

                    bool IsOwnerMutex = false;
                    try
                    {
                        IsOwnerMutex = instance.WaitOne(5000);
                    }
                    catch (AbandonedMutexException)
                    {
                        // An abandoned mutex still passes ownership to this thread, so a process
                        // that died while holding it does not block logging.
                        IsOwnerMutex = true;
                    }

                    if (!IsOwnerMutex)
                    {
                        Console.WriteLine(@"Log mutex ""{0}"" not owned ({1}/{2})", mutexName, AppDomain.CurrentDomain.FriendlyName, getCurrentThreadIndentifier());
                        return;
                    }

                    try
                    {
                        // {1,-7} left-aligns the level in seven characters, e.g. "INFO   ", so the
                        // fields after it line up.
                        string txtLogString = string.Format(
                             "[{0:HH:mm:ss.fff}] {1,-7} ({2}|{3}|{4})\t{5} {6}\r\n",
                             dt_now, 
                             level, 
                             _ProcessId, 
                             AppDomain.CurrentDomain.FriendlyName, 
                             getCurrentThreadIndentifier(), 
                             getCallerInfo(currentMethodName), 
                             message);


                        //Если директории не существует, создаем.
                        if (!Directory.Exists(logDirectory))
                        {
                            Directory.CreateDirectory(logDirectory);
                        }
                        File.AppendAllText(logFile, txtLogString, System.Text.Encoding.GetEncoding("UTF-8")); 
                    }
                    finally
                    {
                        // Released in finally so a failed append does not leave other writers
                        // waiting out their five-second timeout.
                        instance.ReleaseMutex();
                    }
                }
            }
            catch
            {
            }
        }

        public static void WriteDebug(string message)
        {
            Write(INFO_LEVEL.DEBUG, message);
        }
        
        public static void WriteInfo(string message)
        {
            Write(INFO_LEVEL.INFO, message);
        }

        public static void WriteWarning(string message)
        {
            Write(INFO_LEVEL.WARNING, message);
        }

        public static void WriteError(string message)
        {
            Write(INFO_LEVEL.ERROR, message);
        }

        public static void WriteMemoryProfile(string connectionID, LauncherEventType eventType, int connectionsCount, string message)
        {
            try
            {
                if (!IsWriteProfile)
                {
                    return;
                }
                long memory = Process.GetCurrentProcess().WorkingSet64;
                // Example: a working set of 5,000,000 bytes gives kb = 4882 and mb = 4, logged as
                // "4 MB 786 kB" using the remainder.
                int kb = (int)(memory / 1024);
                int mb = kb / 1024;
                string logMessage = String.Format("{0}\tconnections: {1},\tmemory: {2} MB {3} kB,\t{4},\tmsg: {5}", connectionID, connectionsCount, mb, kb % 1024, eventType, message);

                // Goes through the same locking and formatting as ordinary entries but into the
                // .profile file.
                Write(INFO_LEVEL.DEBUG, logMessage, ".profile");
            }
            catch
            {
            }
        }
    }
}
