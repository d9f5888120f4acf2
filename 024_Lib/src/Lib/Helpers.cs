/*
 * Static helpers for a Windows desktop client. They detect test hosts, build version and
 * user-agent text, look up MIME types in the registry, raise windows through user32 interop, set
 * the process-wide WebRequest proxy, convert SecureString, find the local IP and MAC, format
 * compression log lines, and build PNG data URIs and JSON call messages. The only shared state is
 * the system proxy, read once by the static constructor and restored by SetNetworkSettings in Auto
 * mode. Window raising runs BringToTop, then a background loop over the caller's windows, then
 * _ForceWindowToForeground, then _AttachedThreadInputAction. GetMACByIP takes an address like the
 * one GetIPAddressOfMainInf returns, and BuildStrMACWithHyphen formats its result.
 */
using Json;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Lib
{
    public static class Helpers
    {
        /// <summary>
        /// IsTestStand matches these entries as substrings anywhere in the host. An entry ending in
        /// a hyphen is not limited to the start of the name.
        /// </summary>
        private static string[] test_host = new String[] { "platform-", "dev-", "test-", "fix-", "update-test.torvovia.ru", "localhost" };

        /// <summary>
        /// Gets WebProxy defined in System.Net section of app.config
        /// </summary>
        private static IWebProxy _DefaultWebProxy;

        /// <summary>
        /// Native user32 and kernel32 entry points used only by the window-raising and
        /// window-lookup methods below.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool EnumThreadWindows(uint dwThreadId, EnumThreadDelegate lpfn, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool BringWindowToTop(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool IsWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);

        [DllImport("user32.dll")]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder lpWindowText, int nMaxCount);

        [DllImport("user32.dll")]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder lpWindowText, int nMaxCount);

        [DllImport("user32.dll")]
        private static extern int ShowWindow(IntPtr hWnd, uint Msg);

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, IntPtr ProcessId);

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hWnd, int hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        [DllImport("user32", EntryPoint = "FindWindow")]
        private static extern IntPtr FindWindow(string lpClassName, String lpWindowName);

        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();

        /// <summary>
        /// Callback signature for EnumThreadWindows; returning true continues the enumeration.
        /// </summary>
        private delegate bool EnumThreadDelegate(IntPtr hWnd, IntPtr lParam);

        /// <summary>
        /// BringToTop skips windows whose class name exactly equals one of these entries
        /// (case-sensitive).
        /// </summary>
        private static List<string> ExcludeWindowClass = new List<string>
        {
            "MSCTFIME UI", "IME", ".NET-BroadcastE", "Static"
        };

        /// <summary>
        /// BringToTop also skips windows whose title exactly equals an entry; the empty entry means
        /// every untitled window is skipped.
        /// </summary>
        private static List<string> ExcludeWindowName = new List<string>
        {
            "MSCTFIME UI", "Default IME", "", ".NET-BroadcastE"
        };

        /// <summary>
        /// Runs once before Helpers is first used, so the system proxy is read before
        /// SetNetworkSettings can replace WebRequest.DefaultWebProxy. If the read throws, the field
        /// stays null and Auto mode leaves the current proxy as it is.
        /// </summary>
        static Helpers()
        {
            try
            {
                _DefaultWebProxy = WebRequest.DefaultWebProxy;
            }
            catch (Exception e)
            {
                Log.WriteError("Не удалось получить системные настройки прокси " + e.ToString());
            }
        }

        /// <summary>
        /// Тестовый стенд
        /// </summary>
        public static bool IsTestStand(string host)
        {
            // Case-sensitive substring test; the first matching entry returns true. For example,
            // "localhost:8080" contains "localhost" and gives true. A null host throws
            // NullReferenceException.
            for (int i = 0, c = test_host.Length; i < c; i++)
            {
                if (host.Contains(test_host[i]))
                    return true;
            }
            return false;
        }
        

        public static Version GetCurrentVersion()
        {  
            // GetEntryAssembly returns null when the process was not started from a managed
            // executable. In that case the version of the assembly that defines GlobalSettings is
            // used.
            var assembly = Assembly.GetEntryAssembly();
            if (assembly == null)
                assembly = typeof(GlobalSettings).Assembly;
            return assembly.GetName().Version;
        }

        public static string TorvoviaPluginUserAgent()
        {
            try
            {
                // The result is a fixed product token, a slash, the version from
                // GetCurrentVersion, and the OS version string in parentheses. Any exception gives
                // the fixed fallback text instead.
                return string.Format("TorvoviaPlugin/{0} ({1})", new object[]
				{
					GetCurrentVersion(),
					Environment.OSVersion
				});
            }
            catch
            {
                return "TorvoviaPlugin unknown version";
            }
        }

        public static int SessionId()
        {
            return Process.GetCurrentProcess().SessionId;
        }

        public static string GetMimeType(string path)
        {
            // The empty string is returned when the extension has no key or the key has no
            // "Content Type" value. The extension is lowercased first, so "Report.PDF" is looked
            // up as ".pdf".
            var retval = string.Empty;
            var extension = Path.GetExtension(path).ToLower();
            using (var regKey = Registry.ClassesRoot.OpenSubKey(extension))
            {
                if (regKey != null && regKey.GetValue("Content Type") != null)
                    retval = regKey.GetValue("Content Type").ToString();
            }
            return retval;
        }
        
        #region Поднятие окна на первый план

        private static void _AttachedThreadInputAction(Action action)
        {
            // Finds the thread that owns the current foreground window, so this thread's input can
            // be joined to it.
            var dwCurrentThreadId = GetWindowThreadProcessId(GetForegroundWindow(), IntPtr.Zero);
            var dwMyThreadId = GetCurrentThreadId();
            var bMyThreadAttached = false;

            try
            {
                // No attach is needed when the foreground window already belongs to this thread.
                // If AttachThreadInput fails, ThreadStateException is thrown and the action is not
                // run.
                bMyThreadAttached = dwCurrentThreadId == dwMyThreadId || AttachThreadInput(dwCurrentThreadId, dwMyThreadId, true);
                if (bMyThreadAttached) {
                    action();
                } else {
                    throw new ThreadStateException("AttachThreadInput failed.");
                }
            }
            finally
            {
                // Detaching in finally keeps the two input queues from staying joined when the
                // action throws.
                if (bMyThreadAttached)
                    AttachThreadInput(dwCurrentThreadId, dwMyThreadId, false);
            }
        }

		private static void _ForceWindowToForeground(IntPtr hwnd)
        {
            _AttachedThreadInputAction(() => {
                BringWindowToTop(hwnd);
                // A minimized window is only reordered by BringWindowToTop, so it is also restored.
                if (IsIconic(hwnd)) {
                    ShowWindow(hwnd, 9u); // SW_RESTORE
                }
            });
        }

        public static Thread BringToTop(int duration)
        {
            // The thread id is captured on the calling thread before the worker starts. The worker
            // therefore enumerates the caller's windows, not its own.
            var threadID = GetCurrentThreadId();
            var thread = new Thread(() => {
                try
                {
                    var windowName = "";
                    var windowClass = "";
                    var hwnds = new List<IntPtr>();

                    // The duration is at least two seconds: 0, 1 or a negative value become 2 s. A
                    // duration of 5 stays 5 s, about 25 passes with the 200 ms sleep.
                    var durationSpan = TimeSpan.FromSeconds(duration == 0 || duration < 2 ? 2 : duration);
                    var sw = Stopwatch.StartNew();
                    
                    while (sw.Elapsed < durationSpan)
                    {
                        EnumThreadDelegate threadCallback = delegate(IntPtr hwnd, IntPtr lParam) {
                            var windowNameBuilder = new StringBuilder();
                            // A new StringBuilder has capacity 16, so at most 15 characters of the
                            // title and the class are read. Every exclusion entry is 15 characters
                            // or shorter, so the exact matches still work.
                            GetWindowText(hwnd, windowNameBuilder, windowNameBuilder.Capacity);
                            windowName = windowNameBuilder.ToString();

                            var classNameBuilder = new StringBuilder();
                            GetClassName(hwnd, classNameBuilder, classNameBuilder.Capacity);
                            windowClass = classNameBuilder.ToString();

                            // A window is raised only the first time it is seen during this
                            // BringToTop call. Windows that show up in later passes are also
                            // raised once, while windows seen before are skipped.
                            if (!hwnd.Equals(IntPtr.Zero)
                                && (hwnds.IndexOf(hwnd) == -1)
                                && IsWindow(hwnd)
                                && !(ExcludeWindowClass.Contains(windowClass) || ExcludeWindowName.Contains(windowName))) {
                                _ForceWindowToForeground(hwnd);
                            }
                            // Every enumerated handle is recorded, including excluded and repeated
                            // ones, so the list can hold duplicates.
                            hwnds.Add(hwnd);
                            return true;
                        };

                        // EnumThreadWindows visits the non-child windows of the captured thread
                        // and calls the callback for each one.
                        EnumThreadWindows(threadID, threadCallback, IntPtr.Zero);
                        Thread.Sleep(200);
                    }

                    sw.Stop();
                }
                catch
                {
                }
            });
            thread.Name = "BringToTop";
            // As a background thread, an unfinished loop does not keep the process alive. All
            // exceptions inside the loop are swallowed, and the returned Thread lets the caller
            // wait for it.
            thread.IsBackground = true;
            thread.Start();

            return thread;
        }

        public static bool SetWindowTop(IntPtr hWnd)
        {
            // SetWindowTop, SetWindowTopMost and SetWindowNoTopMost differ only in the
            // insert-after value (0, -1, -2). They pass the same flag set and zero position and
            // size.
            return SetWindowPos(hWnd, 0, 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0040 | 0x4000);
        }

        public static bool SetWindowTopMost(IntPtr hWnd)
        {
            return SetWindowPos(hWnd, -1, 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0040 | 0x4000);
        }

        public static bool SetWindowNoTopMost(IntPtr hWnd)
        {
            return SetWindowPos(hWnd, -2, 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0040 | 0x4000);
        }

        public static bool IsWindowExist(string caption)
        {
            // A null class name makes FindWindow match by exact title only, with any class.
            IntPtr handle = FindWindow(null, caption);
            if (handle == IntPtr.Zero)
                return false;
            // A found window is also raised as a side effect; the result of SetWindowTop is
            // ignored.
            SetWindowTop(handle);
            return true;
        }

        #endregion //Поднятие окна на первый план

        #region Прокси

        public static string GetProxyFromIE()
        {
            try
            {
                var IEkey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings\"); 
                // GetValue falls back to 0 when a value is missing, so a missing ProxyEnable reads
                // as "0" and the method returns "". A stored DWORD 1 reads as "1".
                if ( IEkey != null && IEkey.GetValue("ProxyEnable", 0).ToString() == "1" )
                {
                    // The ProxyServer text is returned as stored; if that value is missing, the
                    // default makes the result "0".
                    return IEkey.GetValue("ProxyServer", 0).ToString();
                }
            }
            catch (Exception e)
            {
                Log.WriteError(e.ToString());
            }
            return "";
        }
        
        public static void SetNetworkSettings(ProxyMode proxyMode, string proxyAddress, ushort proxyPort, string proxyLogin, string proxyPass)
        {
            // Set in every mode, so no later request made through ServicePointManager uses the
            // Expect: 100-continue handshake.
            ServicePointManager.Expect100Continue = false;
            switch (proxyMode)
            {
                case ProxyMode.Auto:
                    // Auto restores the proxy read at startup and gives it the logged-on user's
                    // default credentials. If nothing was read, the current default proxy stays.
                    if (_DefaultWebProxy != null)
                    {
                        WebRequest.DefaultWebProxy = _DefaultWebProxy;
                        WebRequest.DefaultWebProxy.Credentials = CredentialCache.DefaultCredentials;
                    }
                    break;
                case ProxyMode.Direct:
                    // A null default proxy makes WebRequest connect directly.
                    WebRequest.DefaultWebProxy = null;
                    break;
                case ProxyMode.Manual:
                    try
                    {
                        WebRequest.DefaultWebProxy = new WebProxy(proxyAddress + ":" + proxyPort, true);
                        // Credentials are set only when both login and password are non-empty;
                        // otherwise the manual proxy has none.
                        if (!string.IsNullOrEmpty(proxyLogin) && !string.IsNullOrEmpty(proxyPass))
                        {
                            if (proxyLogin.Contains(@"\"))
                            {
                                // если домен передан в логине дробим его для формирования учетных данных для прокси
                                string[] words = proxyLogin.Split('\\');
                                string domain = words[0];
                                string login = words[1];
                                WebRequest.DefaultWebProxy.Credentials = new NetworkCredential(login, proxyPass, domain);
                            } else {
                                WebRequest.DefaultWebProxy.Credentials = new NetworkCredential(proxyLogin, proxyPass);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Exceptions such as a malformed address are only logged. DefaultWebProxy
                        // keeps whatever was last assigned.
                        Log.WriteError(e.ToString());
                    }
                    break;
            }
        }

        #endregion //Прокси

        #region File IO operation

        public static string SecureStringToString(SecureString secureStr)
        {
            // Make Sure that pointer and temporary objects are deleted properly 
            IntPtr intPtr = Marshal.SecureStringToBSTR(secureStr);
            try
            {
                // The BSTR is copied into a managed string. The finally block then zeroes and
                // frees the unmanaged copy even if the copy throws, but the returned string itself
                // is not zeroed.
                return Marshal.PtrToStringUni(intPtr);
            }
            finally
            {
                Marshal.ZeroFreeBSTR(intPtr);
            }
        }

        public static SecureString StringToSecureString(string str)
        {
            SecureString secureString = new SecureString();
            // Copies the string one character at a time. The SecureString is returned without
            // MakeReadOnly, so it stays writable. A null argument throws.
            for (var i = 0; i < str.Length; i++)
            {
                secureString.AppendChar(str[i]);
            }
            return secureString;
        }

        /// <summary>
        /// Удаление файла
        /// </summary>
        /// <param name="path">Путь к файлу</param>
        public static void DeleteFile(string path)
        {
            try
            {
                // If the first delete fails for any reason, the ReadOnly attribute is cleared and
                // the delete is tried again. A second failure, or a failing GetAttributes, reaches
                // the caller.
                File.Delete(path);
            }
            catch
            {
                //проверяем атрибуты файла
                var attributes = File.GetAttributes(path);
                //снимаем галочку ReadOnly
                File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
                //пробуем удалить
                File.Delete(path);
            }
        }
        #endregion //File IO operation

        #region TCP/IP helpers

        /// <summary>
        /// Получает IP адрес для выбранного домена
        /// </summary>
        /// <param name="testHostName">Значение FQDN которое используется для определения IP адреса</param>
        /// <param name="testHostPort">Порт который будет использован для определения IP адреса, определен по умолчанию - 443</param>
        /// <returns>Если результат - null, то IP определить не удалось</returns>
        public static IPAddress GetIPAddressOfMainInf(string testHostName, int testHostPort = 443)
        {
            try
            {
                var local = default(IPEndPoint);
                var remote = default(IPEndPoint);
                // Connecting a UDP socket sends no packets; it only selects a route. LocalEndPoint
                // then shows the address of the interface used to reach the host, and only IPv4 is
                // tried.
                var tempSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                var addresses = Dns.GetHostAddresses(testHostName);
                // Only the first DNS address is used. An empty result throws
                // IndexOutOfRangeException, which the general catch turns into null.
                tempSocket.Connect(addresses[0], testHostPort);
                local = tempSocket.LocalEndPoint as IPEndPoint;
                remote = tempSocket.RemoteEndPoint as IPEndPoint;
                tempSocket.Close();

                // делаем несколько попыток подключения
                var cnt = 0;
                // Connects again, up to five times, to the last found local address until the
                // local and remote addresses are equal. Each pass reuses the previous local
                // address.
                while (!local.Address.Equals(remote.Address) && cnt < 5)
                {
                    tempSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    tempSocket.Connect(local.Address, testHostPort);
                    local = tempSocket.LocalEndPoint as IPEndPoint;
                    remote = tempSocket.RemoteEndPoint as IPEndPoint;
                    tempSocket.Close();
                    cnt++;
                }

                return local.Address;
            }
            catch (SocketException socketException)
            {
                // Socket errors are logged at debug level and other errors at error level; both
                // make the method return null.
                Log.WriteDebug(string.Format("Не удалось установить соединение с хостом {0}", socketException));
                return null;
            }
            catch (Exception exceptionObj)
            {
                Log.WriteError(string.Format("Ошибка при попытке определения IP {0}", exceptionObj));
                return null;
            }
        }

        /// <summary>
        /// Формирует строку MAC-адреса
        /// </summary>
        /// <param name="address">MAC-адрес с дефисом</param>
        /// <returns></returns>
        public static string BuildStrMACWithHyphen(PhysicalAddress address)
        {
            if (address == null)
                return string.Empty;

            string result = string.Empty;

            byte[] bytes = address.GetAddressBytes();
            // Each byte becomes two uppercase hex digits with a hyphen between bytes. Bytes 00 1A
            // 2B 3C 4D 5E give "00-1A-2B-3C-4D-5E", and an empty address gives "".
            for (int i = 0; i < bytes.Length; i++)
            {
                result += bytes[i].ToString("X2");
                if (i != bytes.Length - 1)
                    result += "-";
            }

            return result;
        }

        /// <summary>
        /// Получить MAC на основе переданного IP
        /// </summary>
        /// <param name="inputIP">IP адрес</param>
        /// <returns></returns>
        public static PhysicalAddress GetMACByIP(IPAddress inputIP)
        {
            if (inputIP == null)
            {
                Log.WriteDebug("Не задан IP (null)");
                return null;
            }

            NetworkInterface[] nic = NetworkInterface.GetAllNetworkInterfaces();
            if ((nic == null) || (nic.Length < 1))
            {
                Log.WriteDebug("Cетевые интерфейсы не найдены");
                return null;
            }

            foreach (NetworkInterface adapter in nic)
            {
                // Only adapters that are Up are searched. The first adapter with a unicast address
                // equal to inputIP wins.
                if (adapter.OperationalStatus == OperationalStatus.Up)
                {
                    foreach (UnicastIPAddressInformation currentUnicAddressInf in adapter.GetIPProperties().UnicastAddresses)
                    {
                        if (currentUnicAddressInf.Address.Equals(inputIP))
                        {
                            return adapter.GetPhysicalAddress();
                        }
                    }
                }
            }
            Log.WriteDebug(string.Format("MAC адрес не определен, хотя IP = {0}", inputIP));
            return null;
        }

        #endregion //TCP/IP helpers

        #region Create plugin objects

        /// <summary>
        /// Returns parameter definition
        /// </summary>
        /// <param name="parameter"></param>
        /// <returns></returns>
        public static JsonObject GetParameterType(object parameter)
        {
            var par = new JsonObject();
            var pType = parameter.GetType();
            // jsName comes from JsonConvert.ConvertType and csName is the assembly-qualified type
            // name. hasDefaultValue is always false, and a null parameter throws.
            par.Add("jsName", JsonConvert.ConvertType(pType));
            par.Add("csName", pType.AssemblyQualifiedName);
            par.Add("hasDefaultValue", false);
            return par;
        }

        #endregion //Create plugin objects

        #region Compress to archive

        /// <summary>
        /// Get compress info string for log messages
        /// </summary>
        /// <param name="archiveStream"></param>
        /// <param name="archiveFormat"></param>
        /// <param name="compressMethod"></param>
        /// <param name="compressLevel"></param>
        /// <param name="compressTime"></param>
        /// <param name="filesPaths"></param>
        /// <returns></returns>
        public static string GetCompressInfo(Stream archiveStream, string archiveFormat, string compressMethod, string compressLevel, TimeSpan compressTime, params string[] filesPaths)
        {
            try
            {
                string files = "";
                foreach (string path in filesPaths)
                {
                    // Each file's size is read from disk; a missing file throws, and the catch
                    // returns the error string instead.
                    files += string.Format("\"{0}\" [{1} bytes]", path, new FileInfo(path).Length);
                    files += "; ";
                }
                // уберем последний символ-разделитель
                files = files.Substring(0, files.Length - "; ".Length);
                // The archive is always named "stream" here. A stream that cannot report Length
                // throws, which also leads to the error string.
                string archive = string.Format("\"{0}\" [{1} bytes]", "stream", archiveStream.Length);
                return string.Format("Compress file(s) ({0}) to archive ({1} / {2};{3};{4}) for {5} ms", files, archive, archiveFormat, compressMethod, compressLevel, compressTime.TotalMilliseconds);
            }
            catch (Exception ex)
            {
                return string.Format("Get compress info error: {0}", ex);
            }
        }

        /// <summary>
        /// Get compress info string for log messages
        /// </summary>
        /// <param name="archivePath"></param>
        /// <param name="archiveFormat"></param>
        /// <param name="compressMethod"></param>
        /// <param name="compressLevel"></param>
        /// <param name="compressTime"></param>
        /// <param name="filesPaths"></param>
        /// <returns></returns>
        public static string GetCompressInfo(string archivePath, string archiveFormat, string compressMethod, string compressLevel, TimeSpan compressTime, params string[] filesPaths)
        {
            try
            {
                string files = "";
                foreach (string path in filesPaths)
                {
                    files += string.Format("\"{0}\" [{1} bytes]", path, new FileInfo(path).Length);
                    files += "; ";
                }
                // уберем последний символ-разделитель
                files = files.Substring(0, files.Length - "; ".Length);
                // This overload reads the archive size from the file at archivePath.
                string archive = string.Format("\"{0}\" [{1} bytes]", archivePath, new FileInfo(archivePath).Length);
                return string.Format("Compress file(s) ({0}) to archive ({1} / {2};{3};{4}) for {5} ms", files, archive, archiveFormat, compressMethod, compressLevel, compressTime.TotalMilliseconds);
            }
            catch (Exception ex)
            {
                return string.Format("Get compress info error: {0}", ex);
            }
        }

        #endregion

        public static string ImageToPng64(byte[] imageBytes)
        {
            try
            {
                using (var ms = new MemoryStream(imageBytes))
                using (var inputImg = System.Drawing.Image.FromStream(ms))
                {
                    // PNG input is encoded to base64 unchanged. Any other format GDI+ can decode
                    // is saved again as PNG first.
                    if (inputImg.RawFormat.Equals(System.Drawing.Imaging.ImageFormat.Png))
                    {
                        return "data:image/png;base64," + Convert.ToBase64String(imageBytes);
                    }
                    // The input length is only the stream's starting capacity; the stream grows as
                    // needed.
                    using (var msPng = new MemoryStream(imageBytes.Length))
                    {
                        inputImg.Save(msPng, System.Drawing.Imaging.ImageFormat.Png);
                        return "data:image/png;base64," + Convert.ToBase64String(msPng.ToArray());
                    }
                }
            }
            catch (Exception ex)
            {
                // Bytes that cannot be decoded as an image, or a null array, end here. The method
                // then returns an empty string instead of throwing.
                Log.WriteError(ex.ToString());
            }
            return string.Empty;
        }

        public static JsonObject CreateCallEventInfo(string channelName, string eventName, object[] data)
        {
            // Wraps the channel, event and data in a message of kind "call". The message is
            // serialized to text and stored as "Answer" next to the channel name.
            var dataCall = new CallMessage<string, CallData<string, string, object[]>>("call", new CallData<string, string, object[]>(channelName, eventName, data));
            return new JsonObject
            {
                { "ChannelName", channelName},
                { "Answer", JsonConvert.SerializeWithMetaInf(dataCall, false)},
            };
        }
    }
}
