/*
 * Gathers static launcher operations on the Windows registry, processes, named mutexes and TCP
 * ports. Autorun is a value in the current user's Run key, and the install folder is a value under
 * a per-user key. Port checks go through SelfCheck: the standard listener ports are probed with
 * retries, and a single failed listener port can be probed again, logged and shown to the user as
 * a notification. RemoveOldProcess closes or kills other same-named copies in the same session and
 * asks the user whether to retry when that fails.
 */
using Launcher.Core;
using Launcher.Forms;
using Launcher.Utilities;
using Lib;
using Lib.Notifications;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Threading;
using System.Text;
using System.Windows.Forms;


namespace Launcher
{
    internal class LauncherService
    {
        /// <summary>
        /// Serves both as the autorun value name and in the install-path subkey, so renaming it
        /// leaves existing entries unseen by IsAutoRun.
        /// </summary>
        public const string ApplicationName = "Torvovia Launcher";

        /// <summary>
        /// CreateSubKey opens the Run key writable, creating it if absent; callers must dispose the
        /// returned key.
        /// </summary>
        private static RegistryKey GetAutorunRegistryKey()
        {
            return Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run\\");
        }


        /// <summary>
        /// Доступны ли стандартные порты для работы лаунчера.
        /// </summary>
        /// <returns>True если порты лаунчера свободны.</returns>
        public static bool AreStandartPortsAvailableInSomeRounds()
        {
            // With the first check this allows at most 30 probes, because the loop covers rechecks
            // 1 through 29; a port that stays busy costs about 29 seconds before false is
            // returned.
            const int NUMBER_RECHECKS = 30; // Количество попыток на перепроверку.
            const int INTERVAL = 1000; // В милисекундах.

            bool isAvailable;
            int currentRecheck = 1;


            // Проверка доступности портов лаунчера.
            isAvailable = _AreStandartPortsAvailable();


            if (!isAvailable)
            {
                for (; !isAvailable && currentRecheck < NUMBER_RECHECKS; currentRecheck++)
                {
                    Log.WriteDebug(string.Format("порт(ы) был(и) занят(ы), скоро будет предпринята попытка перепроверки № {0}", currentRecheck.ToString()));
                    Thread.Sleep(INTERVAL);
                    isAvailable = _AreStandartPortsAvailable();
                }
            }

            return isAvailable;
        }

        /// <summary>
        /// Возвращает автозапуск лаунчера.
        /// </summary>
        public static bool IsAutoRun()
        {
            try
            {
                using (RegistryKey rk = GetAutorunRegistryKey())
                {
                    // Only the presence of the value counts, not whether it points at this
                    // executable; any registry error is logged and reported as false.
                    return rk.GetValue(ApplicationName) != null;
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Cоздаёт запись о том, что был предпринят захват порта, а затем проверяет его доступность.
        /// </summary>
        /// <param name="port">Порт который проверяет</param>
        /// <param name="methodNameForLog">Название метода из которого пришел вызов.</param>
        /// <param name="additionalInfo">Дополнительная информация для лога.</param>
        public static void LogAndCheckPort(int port, string methodNameForLog, string additionalInfo)
        {
            try
            {
                // Создание записи в логе, что предпринята попытка захвата слушателем порта.
                Log.WriteError(string.Format("Для: {0}. Не создан слушатель, порт: {1}. Доп. информация: {2} ", methodNameForLog, port, additionalInfo));

                // Проверка доступности порта.
                String selfCheckFailedReport;

                // Probes the port once and, on failure, receives the composed self-check text that
                // is also shown to the user.
                if (LauncherService._IsAvailableNonStandartPort(port, out selfCheckFailedReport))
                {
                    // The listener failed even though the port now probes as free, so only a log
                    // entry is made and no notification is raised.
                    Log.WriteError(string.Format("Для: {0}. Не создан слушатель, но порт: {1} доступен ", methodNameForLog, port));
                }
                else
                {
                    Log.WriteError(string.Format("Для: {0}. Не создан слушатель, порт: {1}. SelfCheck report: {2}", methodNameForLog, port, selfCheckFailedReport));
                    Program.NotificationManager.AddSystemNotification(selfCheckFailedReport, "https://support.example/help/port/", NotificationType.SystemErrorMessage, string.Format("CreateListeners: {0} port is not available fail", port));
                }
            }
            catch (System.Exception exception)
            {
                // Failures in logging, probing or notifying are swallowed, so a port diagnosis
                // never throws to the caller.
                Log.WriteError(string.Format("Проверка портов не удалась: {0}.", exception));
            }
        }



        /// <summary>
        /// Записывает папку лаунчера (HKCU Software\Example Vendor\Torvovia Launcher, Path), по которой его запускает GaldeRa.
        /// </summary>
        public static void SetInstallPath()
        {
            try
            {
                using (RegistryKey rk = Registry.CurrentUser.CreateSubKey("Software\\Example Vendor\\" + ApplicationName))
                {
                    // Stores the folder of the running executable, not the executable file itself.
                    rk.SetValue("Path", Application.StartupPath);
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(ex.ToString());
            }
        }

        /// <summary>
        /// Turning autorun on writes the full executable path; turning it off deletes the value,
        /// and DeleteValue throws when the value is absent, which is only logged here.
        /// </summary>
        public static void SetAutoRun(bool auto_run)
        {
            try
            {
                using (RegistryKey rk = GetAutorunRegistryKey())
                {
                    if (auto_run)
                    {
                        rk.SetValue(ApplicationName, Application.ExecutablePath);
                    }
                    else
                    {
                        rk.DeleteValue(ApplicationName);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(ex.ToString());
            }
        }

        public static void Restart()
        {
            Log.WriteWarning("Restart program");

            // The new copy starts before this one exits, so both run briefly; if the new copy
            // calls RemoveOldProcess, it waits for this one to close.
            Process.Start(Application.ExecutablePath);
            Program.Exit();
        }

        /// <summary>
        /// Дождаться завершения
        /// </summary>
        public static bool WaitCloseAndKill(int pid, int timeout = 5000)
        {
            // Asks for the main window to close, then kills the process after timeout
            // milliseconds, so with the default 5000 it waits up to about 10 seconds. It returns
            // false only if the process survives the wait after the kill. Any exception, including
            // a pid that no longer exists, is swallowed and yields true.
            try
            {
                var process = Process.GetProcessById(pid);

                process.CloseMainWindow();

                if (!process.WaitForExit(timeout))
                {
                    process.Kill();

                    return process.WaitForExit(timeout);
                }
            }
            catch
            {
            }

            return true;
        }

        /// <summary>
        /// Удалить предыдущий экземпляр запущенного процесса
        /// </summary>
        public static bool RemoveOldProcess(string processName)
        {
            foreach (var process in Process.GetProcessesByName(processName))
            {
                // Skips this process itself and copies running in other user sessions.
                if (process.SessionId == Process.GetCurrentProcess().SessionId && process.Id != Process.GetCurrentProcess().Id)
                {
                    Log.WriteInfo("Обнаружена еще одна копия процесса (" + process.Id + "). Ждем завершения");

                    // Repeats until the copy is gone. After each failed attempt a dialog is shown:
                    // Cancel, or a failure to show the dialog, returns false, and any other button
                    // retries.
                    while (!WaitCloseAndKill(process.Id))
                    {
                        Log.WriteError("Не удалось выгрузить предыдущую копию из памяти");

                        var message =
                            string.Format(
                                "Внимание! Продолжение работы приложения невозможно," +
                                " т.к. не удалось выгрузить предыдущую копию {0} из памяти. Пожалуйста" +
                                " завершите процесс {1} вручную. \n\nЕсли вам требуется помощь," +
                                " вы можете перейти по следующей ссылке:",
                                Application.ProductName, process.Id);

                        var linkText = "как завершить процесс вручную";
                        var uri = "https://support.example/help/mem/";

                        var userDecision = "Нажмите кнопку \"Повтор\", чтобы повторить попытку, или \"Отмена\" для завершения работы.";

                        DialogResult dialogResult = DialogResult.None;
                        try
                        {
                            var warningForm = new LauncherStartFailMessage(message, linkText, uri, userDecision);
                            dialogResult = warningForm.ShowDialog();
                        }
                        catch (Exception ex)
                        {
                            Log.WriteError("Не удалось отобразить окно уведомления: " + ex);
                            dialogResult = DialogResult.Cancel;
                        }

                        if (dialogResult == DialogResult.Cancel)
                        {
                            Log.WriteInfo("Пользователь отклонил попытки завершения копии процесса (" + process.Id + ")");

                            return false;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the ports of the first process named Launcher in the given session that has an
        /// entry in the TCP connection map, or an empty list if none has one.
        /// </summary>
        public static List<int> GetServerPortBySessionID(int SessionID)
        {
            var allTCPconnections = PortAnalyzer.GetAllTcpConnectedProcesses();

            foreach (var process in Process.GetProcessesByName("Launcher"))
            {
                if (allTCPconnections.ContainsKey(process.Id) && process.SessionId == SessionID)
                {
                    return allTCPconnections[process.Id];
                }
            }
            return new List<int>();
        }

        


        /// <summary>
        /// The lambda built in CreateGatewaySocketMutex ignores this argument and hands the
        /// captured mutex to the handler.
        /// </summary>
        public delegate void DelegateInvoker(Mutex mtx);

        /// <summary>
        /// Coordinates instances through a named mutex. If the mutex already exists, the port is
        /// moved and a background wait runs on_signal_mutex once the mutex is acquired, while
        /// created_new stays false. Otherwise the mutex is created.
        /// </summary>
        public static Mutex CreateGatewaySocketMutex(string name, DelegateInvoker on_signal_mutex, ref int current_port, out bool created_new)
        {
            DelegateInvoker d = null;
            created_new = false;

            Mutex m = null;
            try
            {
                m = Mutex.OpenExisting(name, MutexRights.Modify | MutexRights.Synchronize);

                // Shifts the port by one plus the session ID, for example 9000 in session 2
                // becomes 9003.
                current_port = current_port + 1;
                current_port = current_port + Helpers.SessionId();

                if (d == null)
                {
                    d = (mtx) =>
                    {
                        while (true)
                        {
                            try
                            {
                                // Blocks a pool thread until the current owner releases the mutex;
                                // the handler then runs while this instance holds it.
                                m.WaitOne();

                                on_signal_mutex(m);
                            }
                            catch (AbandonedMutexException)
                            {
                                // An abandoned mutex, one whose owner exited without releasing it,
                                // restarts the wait instead of calling the handler.
                                continue;
                            }
                            break;
                        }
                    };
                }
                // Runs the wait asynchronously, so this call returns at once with the opened
                // mutex.
                d.BeginInvoke(null, null, null);
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                // No mutex of that name exists yet. It is created with initial ownership requested
                // and with Everyone allowed to open it for modify and synchronize, so processes
                // under other accounts can open it. created_new reports whether this call created
                // it.
                MutexSecurity ms = new MutexSecurity();
                ms.AddAccessRule(new MutexAccessRule(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.WorldSid, null), MutexRights.Modify | MutexRights.Synchronize, System.Security.AccessControl.AccessControlType.Allow));
                m = new Mutex(true, name, out created_new, ms);
            }

            return m;
        }

        /// <summary>
        /// Returns true only if both web socket ports, and then the policy port, probe as free.
        /// </summary>
        static private bool _AreStandartPortsAvailable()
        {
            SelfCheck testBridge = new SelfCheck();

            testBridge.CheckTcpPort(WebSocketListener.WEB_SOCKET_PORT, false);
            testBridge.CheckTcpPort(WebSocketListener.SECURE_WEB_SOCKET_PORT, false);

            int initialFailedCount = testBridge.FailedSelfCheckResults.Count;

            // The policy port is checked only if both main ports passed, and
            // success requires that check to add no new failure.
            if (initialFailedCount == 0)
            {
                testBridge.CheckTcpPort(FlashPolicyListener.POLICY_LISTENER_PORT, false);
                if (initialFailedCount == testBridge.FailedSelfCheckResults.Count)
                {
                    return true;
                }
            }
            return false;
        }

        static private string _GetSelfCheckFailedReport(SelfCheck selfCheck)
        {
            // A missing or passed self-check yields an empty report.
            if (selfCheck == null ||
                selfCheck.IsSelfCheckAccepted)
                return String.Empty;

            // Writes a header line and then one dash-prefixed line per failed result, so two
            // failures give three lines.
            StringBuilder sb = new StringBuilder();
            sb.Append("Работа расширений невозможна.\n");
            foreach (SelfCheckResult failedBridge in selfCheck.FailedSelfCheckResults)
            {
                sb.AppendFormat("- {0}\n", failedBridge.AnalizeProblemReport);
            }
            return sb.ToString();
        }

        static private bool _IsAvailableNonStandartPort(int port, out string selfCheckFailedReportForNonStandartPort)
        {
            SelfCheck testBridge = new SelfCheck();
            testBridge.CheckTcpPort(port, true);
            // The report is empty on success and the composed failure text otherwise, and the
            // return value mirrors IsSelfCheckAccepted.
            if (testBridge.IsSelfCheckAccepted)
            {
                selfCheckFailedReportForNonStandartPort = string.Empty;
            }
            else
            {
                selfCheckFailedReportForNonStandartPort = _GetSelfCheckFailedReport(testBridge);
            }

            return testBridge.IsSelfCheckAccepted;
        }

        public static string ResourcesPath()
        {
            // Resolves against the executable's folder, not the working directory.
            return Path.Combine(Application.StartupPath, "GUI");
        }
    }
}
