/*
 * Schedules and performs updates of the launcher program and its extension packages. Timer-driven
 * checks fetch a remote version string and download an installer into an Updates folder beside the
 * executable, accepting it only after its signature and version are checked. The installer is then
 * launched silently when the dispatcher is idle, or through the NeedUpdateNow event once waiting
 * has gone on too long. When the program is already current, local extensions are compared with a
 * JSON file list on the update server, and newer zip packages are downloaded and unpacked.
 * Progress and completion reports pass through ProgressManager, whose single background thread
 * raises the static OnUpdateProgressChanged and OnUpdateCompleted events. State that must survive
 * between calls (remote version, installer info) is kept in Settings, and the constructor first
 * deletes outdated extensions, whose list later feeds the extension update.
 */
using Launcher.Core;
using Launcher.Services;
using Lib;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using Json;
using Lib.Notifications;
using Lib.Nets;
using Plugin;

namespace Launcher.Services {
    /// <summary>
    /// One instance drives the launcher's own update cycle through two timers and instance flags.
    /// Extension updating, progress relay and the download helpers are static, and are shared with
    /// the public static entry points UpdatePlugins and UpdatePlugin.
    /// </summary>
    public class UpdateService {
        #region Class variables

        /// <summary>
        /// Shape of one entry in the server's JSON file list. JsonConvert.Deserialize fills one
        /// object per array element in _GetAllPluginsListFromUpdateServer, and only entries whose
        /// name ends in .zip are turned into ExtensionInfo objects, using name, size and the three
        /// manifest strings.
        /// </summary>
        private class FileInfoFromUpdateServer {
            public String name;
            public String type;
            /// <summary>
            /// Keeps the default DateTime when the entry has no such value; it is only written to
            /// the debug log.
            /// </summary>
            public DateTime mtime = new DateTime();
            public int size;

            //Manifest
            public String Mode;
            /// <summary>
            /// Passed together with Mode and MandatoryType to the ExtensionMetaInfo constructor; if
            /// that constructor throws, the entry is skipped with a warning.
            /// </summary>
            public String ThreadingMode;
            public String MandatoryType;
        }

        /// <summary>
        /// Stays false until the first _UpdateThreadFunc run ends while the dispatcher exists and
        /// the application is not exiting; that same run raises first_check_update_completed to the
        /// dispatcher.
        /// </summary>
        public bool IsFirstCheckCompleted { get; private set; }

        #endregion Class variables

        #region private vars, class

        /// <summary>
        /// Read only in the constructor, so a new value affects only services created afterwards.
        /// The timer built from it is one-shot and is restarted by TryInstallDownloadedUpdateLogic
        /// after each try.
        /// </summary>
        public static int SILENT_INSTALL_TRY_INTERVAL_MS = 5000;

        /// <summary>
        /// Starts with a backslash because it is appended as text, not joined with Path.Combine,
        /// onto the executable's directory, giving C:\App\Updates for C:\App\x.exe.
        /// </summary>
        private const String _UPDATE_FOLDER_NAME = "\\Updates";
        /// <summary>
        /// Host and path used in place of UPDATE_URL when the developer installer or developer
        /// plugin settings are on. It already ends in a slash, so the URI builders append file
        /// names directly.
        /// </summary>
        private const String _UPDATE_DEVELOPER_URL = "update-test.example/plugin/";

        /// <summary>
        /// Maps an extension Name to the lock object shared by _UpdatePluginFromServer and
        /// UpdatePlugin; entries are created on first use and never removed.
        /// </summary>
        private static Dictionary<String, Object> _SyncObjects = new Dictionary<String, Object>();

        /// <summary>
        /// Raised by _UpdateThreadFunc when it starts and cleared in its finally block.
        /// CheckUpdateAsync reads it to avoid queueing another check.
        /// </summary>
        private bool _IsCheckUpdateInProgress = false;
        /// <summary>
        /// Set from the start of an installer download until that download succeeds or the check's
        /// finally block runs. While it is set, TryInstallDownloadedUpdateLogic returns at once.
        /// </summary>
        private bool _IsDownloadingUpdateInProgress = false;
        /// <summary>
        /// Set after InstallCurrentUpdate has started the installer and called Program.Exit. It
        /// stops further install tries, the restart of the silent-install timer and the first-check
        /// event.
        /// </summary>
        private bool _IsApplicationExiting = false;
        /// <summary>
        /// Starts as a one-shot timer with a random delay, then is replaced in
        /// _UpdateTimer_FirstElapsed by a repeating timer at the clamped interval.
        /// </summary>
        private System.Timers.Timer _UpdateTimer;
        private System.Timers.Timer _SilentInstallTimer;

        /// <summary>
        /// Raised when the installer should be launched without waiting for an idle dispatcher. The
        /// constructor subscribes a no-op handler, so the direct invocations never meet a null
        /// delegate.
        /// </summary>
        public event EventHandler NeedUpdateNow;

        /// <summary>
        /// Captured when the service is constructed; TryInstallDownloadedUpdateLogic measures from
        /// it how long a soft install has been waited for.
        /// </summary>
        private DateTime _ApplicationStartTimeLabel = DateTime.Now;

        private Object _CheckUpdateSyncObj = new Object();

        /// <summary>
        /// Queues progress and completion reports from any thread and replays them on one
        /// background thread, so update worker threads never run subscriber code themselves. Each
        /// instance carries a type string, handler pairs are registered per type in a static table,
        /// and the replayed events carry that type in UpdateProgressChangedEventArgs or
        /// UpdateAsyncCompletedEventArgs.
        /// </summary>
        public class ProgressManager {
            /// <summary>
            /// One queued report: the type of the instance that posted it, plus either a
            /// ProgressChangedEventArgs or an AsyncCompletedEventArgs.
            /// </summary>
            private class Item {
                public String Type;
                public Object Args;
                public Item(String type, Object args) {
                    Type = type;
                    Args = args;
                }
            }
            /// <summary>
            /// Per-type pair of multicast progress and completion handlers, in which each distinct
            /// delegate is added at most once.
            /// </summary>
            private class EventHandlers {
                private event ProgressChangedEventHandler _OnProgressChangedEvent;
                private event AsyncCompletedEventHandler _OnCompletedEvent;
                public EventHandlers(ProgressChangedEventHandler onProgressChanged, AsyncCompletedEventHandler onCompleted) {
                    this._OnProgressChangedEvent = onProgressChanged;
                    this._OnCompletedEvent = onCompleted;
                }
                /// <summary>
                /// Walks the invocation list using delegate equality, so two separately created
                /// delegates for the same static method count as already present.
                /// </summary>
                private bool _IsEventPresent(ProgressChangedEventHandler onProgressChanged) {
                    if(this._OnProgressChangedEvent == null) {
                        return false;
                    }
                    foreach(Delegate existedProgressEventHandler in this._OnProgressChangedEvent.GetInvocationList()) {
                        if(existedProgressEventHandler == onProgressChanged) {
                            return true;
                        }
                    }
                    return false;
                }
                private bool IsEventPresent(AsyncCompletedEventHandler onCompleted) {
                    if(this._OnCompletedEvent == null) {
                        return false;
                    }
                    foreach(Delegate existedProgressEventHandler in this._OnCompletedEvent.GetInvocationList()) {
                        if(existedProgressEventHandler == onCompleted) {
                            return true;
                        }
                    }
                    return false;
                }
                /// <summary>
                /// Each delegate is added only if it is not already present, so several
                /// ProgressManager instances of one type registering the same static handlers still
                /// cause one invocation per report.
                /// </summary>
                public void AddEventHandlers(ProgressChangedEventHandler onProgressChanged, AsyncCompletedEventHandler onCompleted) {
                    if(!this._IsEventPresent(onProgressChanged)) {
                        this._OnProgressChangedEvent += onProgressChanged;
                    }
                    if(!this.IsEventPresent(onCompleted)) {
                        this._OnCompletedEvent += onCompleted;
                    }
                }
                /// <summary>
                /// Invokes the stored multicast delegate, if any, on the calling thread, which is
                /// the manager thread.
                /// </summary>
                public void OnProgressChanged(object sender, ProgressChangedEventArgs e) {
                    if(this._OnProgressChangedEvent != null) {
                        this._OnProgressChangedEvent(sender, e);
                    }
                }
                public void OnCompleted(object sender, AsyncCompletedEventArgs e) {
                    if(this._OnCompletedEvent != null) {
                        this._OnCompletedEvent(sender, e);
                    }
                }
            }
            /// <summary>
            /// Key into _Handlers under which this instance's reports are dispatched.
            /// </summary>
            private String _Type;
            /// <summary>
            /// Shared by all instances: SetProgressChanged and SetCompleted enqueue here and signal
            /// _Event, and only _ManagerThread dequeues.
            /// </summary>
            private static ConcurrentQueue<Item> _Queue;
            private static Dictionary<String, EventHandlers> _Handlers;
            /// <summary>
            /// Auto-reset, so one Set wakes the manager once. Because the manager drains the whole
            /// queue on each wake, several Sets before it runs still deliver every item.
            /// </summary>
            private static System.Threading.AutoResetEvent _Event;
            /// <summary>
            /// Runs once, before the type is first used. It creates the shared state and starts a
            /// background thread that runs for the life of the process and does not keep the
            /// process alive at exit.
            /// </summary>
            static ProgressManager() {
                _Queue = new ConcurrentQueue<Item>();
                _Handlers = new Dictionary<String, EventHandlers>();
                _Event = new System.Threading.AutoResetEvent(false);
                System.Threading.Thread thread = new Thread(_ManagerThread);
                thread.IsBackground = true;
                thread.Start();
            }
            /// <summary>
            /// Registers the handlers under type, merging them with any earlier registration of the
            /// same type. The lock protects _Handlers from being read by the manager thread at the
            /// same time.
            /// </summary>
            public ProgressManager(String type, ProgressChangedEventHandler onProgressChanged, AsyncCompletedEventHandler onCompleted) {
                this._Type = type;
                lock(_Handlers) {
                    if(_Handlers.ContainsKey(type)) {
                        _Handlers[type].AddEventHandlers(onProgressChanged, onCompleted);
                    } else {
                        _Handlers.Add(type, new EventHandlers(onProgressChanged, onCompleted));
                    }
                }
            }
            /// <summary>
            /// Endless loop: waits for a signal, then dequeues every item, looks up that item's
            /// handlers under the lock, and raises either the progress or the completion event with
            /// a null sender. An exception from a handler is logged, and the next item still runs.
            /// </summary>
            private static void _ManagerThread() {
                while(true) {
                    try {
                        _Event.WaitOne();
                        Item item;
                        // Drains everything queued so far; items added during the drain are
                        // handled in the same pass or after the next signal.
                        while(_Queue.TryDequeue(out item)) {
                            try {
                                ProgressChangedEventHandler onProgressChanged;
                                AsyncCompletedEventHandler onCompleted;
                                // The handlers are copied into local delegates under the lock and
                                // invoked outside it, so slow subscribers do not block new
                                // registrations.
                                lock(_Handlers) {
                                    onProgressChanged = new ProgressChangedEventHandler(_Handlers[item.Type].OnProgressChanged);
                                    onCompleted = new AsyncCompletedEventHandler(_Handlers[item.Type].OnCompleted);
                                }
                                if(item.Args is ProgressChangedEventArgs) {
                                    int progressPercentage = ((ProgressChangedEventArgs)item.Args).ProgressPercentage;
                                    Object userState = ((ProgressChangedEventArgs)item.Args).UserState;
                                    // Rewraps the percentage and user state together with the
                                    // type, so subscribers of the shared static events can tell
                                    // which update a report belongs to.
                                    UpdateProgressChangedEventArgs raisingE = new UpdateProgressChangedEventArgs(progressPercentage, userState, item.Type);
                                    onProgressChanged(null, raisingE);
                                } else if(item.Args is AsyncCompletedEventArgs) {
                                    Exception exception = ((AsyncCompletedEventArgs)item.Args).Error;
                                    bool isCanceled = ((AsyncCompletedEventArgs)item.Args).Cancelled;
                                    Object userState = ((AsyncCompletedEventArgs)item.Args).UserState;
                                    UpdateAsyncCompletedEventArgs raisingE = new UpdateAsyncCompletedEventArgs(exception, isCanceled, userState, item.Type);
                                    onCompleted(null, raisingE);
                                }
                            } catch(Exception e) {
                                Log.WriteError(String.Format("Ошибка обработчика события: {0}", e.ToString()));
                            }
                        }
                    } catch(Exception e) {
                        Log.WriteError(String.Format("Ошибка: {0}", e.ToString()));
                    }
                }
            }
            /// <summary>
            /// Returns at once, and the report is raised later on the manager thread. Its signature
            /// matches ProgressChangedEventHandler, so it can be passed wherever such a handler is
            /// expected.
            /// </summary>
            public void SetProgressChanged(object sender, ProgressChangedEventArgs e) {
                _Queue.Enqueue(new Item(this._Type, e));
                _Event.Set();
            }
            public void SetCompleted(object sender, AsyncCompletedEventArgs e) {
                _Queue.Enqueue(new Item(this._Type, e));
                _Event.Set();
            }
        }
        /// <summary>
        /// Report channel for single-extension installs done by UpdatePlugin.
        /// </summary>
        private static ProgressManager _UpdatePluginProgress = new ProgressManager(
            "Plugin",
            new ProgressChangedEventHandler(_OnUpdateProgressChanged),
            new AsyncCompletedEventHandler(_OnUpdateCompleted));
        /// <summary>
        /// Report channel for the batch extension update in UpdatePlugins.
        /// </summary>
        private static ProgressManager _UpdatePluginsProgress = new ProgressManager(
            "Program+Plugins",
            new ProgressChangedEventHandler(_OnUpdateProgressChanged),
            new AsyncCompletedEventHandler(_OnUpdateCompleted));
        /// <summary>
        /// Uses the same type string as _UpdatePluginsProgress, so its reports reach the handler
        /// set registered under that type, and the identical static handlers are not added a second
        /// time. Progress of the launcher installer from _UpdateThreadFunc is reported here.
        /// </summary>
        private static ProgressManager _UpdateProgramProgress = new ProgressManager(
            "Program+Plugins",
            new ProgressChangedEventHandler(_OnUpdateProgressChanged),
            new AsyncCompletedEventHandler(_OnUpdateCompleted));
        /// <summary>
        /// Public static events fed by the ProgressManager thread; their subscribers run on that
        /// thread, not on the thread that reported the progress.
        /// </summary>
        public static event ProgressChangedEventHandler OnUpdateProgressChanged = null;
        public static event AsyncCompletedEventHandler OnUpdateCompleted = null;
        /// <summary>
        /// Forwards a report from ProgressManager to the public event, and does nothing when the
        /// event has no subscribers.
        /// </summary>
        private static void _OnUpdateProgressChanged(object sender, ProgressChangedEventArgs e) {
            if(OnUpdateProgressChanged != null) {
                OnUpdateProgressChanged(sender, e);
            }
        }
        private static void _OnUpdateCompleted(object sender, AsyncCompletedEventArgs e) {
            if(OnUpdateCompleted != null) {
                OnUpdateCompleted(sender, e);
            }
        }

        #endregion private vars

        #region constructor

        /// <summary>
        /// Deletes outdated extensions first, so RemovedExtensions is filled before any extension
        /// update runs. Then it arms the first check timer and prepares the silent-install timer.
        /// </summary>
        public UpdateService() {
            UpdateService.RemoveOldExtensionsManager.Run();
            Int32 timeout = Settings.Instance.UPDATE_TIMEOUT;
            // UPDATE_TIMEOUT is in seconds and is clamped to the range 60 to 86400, that is, one
            // minute to one day.
            if(timeout < 60) {
                timeout = 60;
            } else if(timeout > 24 * 3600) {
                timeout = 24 * 3600;
            }
            Random rand = new Random();
            // Shifts the first delay by a random amount in the range [-t/2, t/2). For t = 3600 the
            // first check comes after 1800 to 5399 seconds; for t = 60, after 30 to 89 seconds.
            timeout = timeout + rand.Next(-timeout / 2, timeout / 2);
            _UpdateTimer = new System.Timers.Timer(timeout * 1000);
            // One-shot: the first elapse replaces this timer with a repeating one.
            _UpdateTimer.AutoReset = false;
            _UpdateTimer.Elapsed += _UpdateTimer_FirstElapsed;
            _UpdateTimer.Start();
            this.NeedUpdateNow += terminator;
            this.IsFirstCheckCompleted = false;
            // Created but not started here. The first call of TryInstallDownloadedUpdateLogic
            // starts it, and each later run restarts it, which forms a polling loop every 5
            // seconds.
            _SilentInstallTimer = new System.Timers.Timer(SILENT_INSTALL_TRY_INTERVAL_MS);
            _SilentInstallTimer.Elapsed += _SilentInstallTimer_Elapsed;
            _SilentInstallTimer.AutoReset = false;
        }
        /// <summary>
        /// Only the silent-install timer is disposed here.
        /// </summary>
        ~UpdateService() {
            if(this._SilentInstallTimer != null) {
                this._SilentInstallTimer.Dispose();
            }
        }
        #endregion constructor

        #region public methods
        /// <summary>
        /// No-op handler attached to NeedUpdateNow in the constructor.
        /// </summary>
        private static void terminator(Object sender, EventArgs e) { }
        /// <summary>
        /// Проверка обновлений
        /// </summary>
        public void CheckUpdateAsync() {
            // The lock makes the flag test and the queueing one step among callers of this method.
            // The worker raises the flag itself once it starts on the thread pool.
            lock(this._CheckUpdateSyncObj) {
                if(this._IsCheckUpdateInProgress) {
                    return;
                }
                ThreadPool.QueueUserWorkItem(new WaitCallback(_UpdateThreadFunc));
            }
        }

        /// <summary>
        /// Decides, each time the silent-install timer fires or a check finishes, whether to launch
        /// the downloaded installer. On the first try it installs silently and marks TryedInstall,
        /// but only when there is no dispatcher, or when the dispatcher has been idle long enough
        /// and accepts suppression. Once that mark is set, or once the service has run
        /// UPDATE_TIMEOUT_TRY_INSTALL_MIN minutes, a present and valid installer raises
        /// NeedUpdateNow instead. All exceptions are logged.
        /// </summary>
        public void TryInstallDownloadedUpdateLogic() {
            try {
                // These early returns skip the timer restart at the end, so polling stops when the
                // application is exiting. During a download it pauses until the check thread calls
                // this method again after the download.
                if(this._IsApplicationExiting) {
                    return;
                }
                if(this._IsDownloadingUpdateInProgress) {
                    return;
                }

                // Parsed from the persisted settings string, so the TryedInstall mark survives
                // restarts of the launcher.
                InstallerInfo downloadedInstallerInfo = _GetInstallerInfo();
                TimeSpan ellapsed = DateTime.Now - this._ApplicationStartTimeLabel;

                // A soft install has already been tried for this installer; now only an installer
                // that still passes the signature and version read is launched, through
                // NeedUpdateNow.
                if(downloadedInstallerInfo.TryedInstall) {
                    if(this._GetDownloadedInstallerFileVersion() != null) {
                        Log.WriteDebug("Запуск установки (попытка первой мягкой установки произведена).");
                        NeedUpdateNow.Invoke(null, new EventArgs());
                    }
                } else {
                    bool con_mode = true;
                    if(Program.Dispatcher != null) {
                        DateTime lastRequestDateTime;
                        bool isRequestProcessing = Program.Dispatcher.IsBusyExternal(out lastRequestDateTime);
                        TimeSpan timeFromLastRequest = DateTime.Now - lastRequestDateTime;
                        // The dispatcher counts as idle only when no external request is running
                        // and the last one is at least the configured number of minutes old. For
                        // example, with a 10-minute setting and a last request 4 minutes ago,
                        // con_mode is false and the soft install waits.
                        con_mode = !isRequestProcessing && timeFromLastRequest >= new TimeSpan(0, Settings.Instance.UPDATE_TIMEOUT_DISPATCHER_BUSY_MIN, 0);
                        Log.WriteInfo(String.Format("Условие обновления приложения: диспетчер занят обработкой внешних запросов - {0}; дата/время вызова последнего метода - {1}; таймаут - {2}",
                            isRequestProcessing,
                            lastRequestDateTime,
                            timeFromLastRequest));
                    }
                    // Because of short-circuit evaluation, TrySuppressRequests is called only when
                    // con_mode is true, so requests are suppressed only when the install is about
                    // to start.
                    if(Program.Dispatcher == null || (con_mode && Program.Dispatcher.TrySuppressRequests())) {
                        Log.WriteDebug("Попытка мягкой установки обновления.");
                        if(Program.Dispatcher == null) { Log.WriteDebug("(Dispatcher == null)"); }
                        // The mark is persisted before launching, so that after the silent
                        // installer runs or fails, later calls take the NeedUpdateNow path instead
                        // of installing silently again.
                        downloadedInstallerInfo.TryedInstall = true;
                        this._SetInstallerInfo(downloadedInstallerInfo);
                        this.InstallCurrentUpdate(false);
                    } else if(ellapsed.TotalMinutes >= Settings.Instance.UPDATE_TIMEOUT_TRY_INSTALL_MIN && this._GetDownloadedInstallerFileVersion() != null) {
                        Log.WriteDebug("Запуск установки (вышло время на попытку осуществления мягкой установки).");
                        NeedUpdateNow(null, new EventArgs());
                    }
                }

                // Restarts the one-shot 5-second timer, so this method keeps polling until the
                // application exits.
                if(!this._IsApplicationExiting) {
                    this._SilentInstallTimer.Start();
                }
            } catch(Exception error) {
                Log.WriteError(error.ToString());
            }
        }

        /// <summary>
        /// Проверка на наличие новой версии лаунчера после первого обновления
        /// </summary>
        /// <returns></returns>
        public bool IsOldVersionDetected() {
            //Проверяем ключ версий
            if(!String.IsNullOrEmpty(Settings.Instance.VERSION_REMOTE)) {
                // VERSION_REMOTE is the server version saved by the last check, and it must parse
                // as a Version or this line throws. The result is true when the server advertises
                // a higher version than the running assembly, for example 2.1.0 stored while 2.0.5
                // is running.
                if(new Version(Settings.Instance.VERSION_REMOTE) > Helpers.GetCurrentVersion()) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Запуск установки обновлений
        /// </summary>
        public bool InstallCurrentUpdate(bool isHardInstall = true) {
            // Launches the installer from the Updates folder and then exits the program. Soft mode
            // (isHardInstall false) passes switches for silent running, no message boxes and no
            // restart; hard mode passes only the switch that hides the in-progress message. Other
            // failures post a system notification and return false.
            try {
                Log.WriteDebug("Installing update");
                String updateFolderPath = Path.GetDirectoryName(Application.ExecutablePath) + _UPDATE_FOLDER_NAME;
                String updateInstallerFilePath = Path.Combine(updateFolderPath, Settings.Instance.PROGRAM_NAME);
                if(!File.Exists(updateInstallerFilePath)) {
                    Log.WriteDebug("Downloaded update installer does not exists");
                    // Clearing the stored info also clears TryedInstall, so a later download
                    // starts a fresh soft-install attempt.
                    _SetInstallerInfo(null);
                    return false;
                }
                if(!isHardInstall) {
                    Process.Start(updateInstallerFilePath, "/verysilent /SUPPRESSMSGBOXES /NORESTART /notShowInstallInProcessMessage");
                } else {
                    Process.Start(updateInstallerFilePath, "/notShowInstallInProcessMessage");
                }
                // The exiting flag is set after Program.Exit returns; from then on it stops the
                // silent-install polling and the first-check event.
                Program.Exit();
                this._IsApplicationExiting = true;
                return true;
            } catch(Exception ex) {
                Log.WriteError("Install update: " + ex);
                string message = "Не удалось установить загруженное на компьютер обновление нотификатора.";
                Program.NotificationManager.AddSystemNotification(message, "https://help.example/plugin/setup/", NotificationType.SystemErrorMessage, "UpdateService: install update fail");
            }
            return false;
        }

        /// <summary>
        /// Throws PluginException with code RUN_UPDATE_FAILED when no valid installer is present.
        /// Otherwise it runs the install decision on a thread-pool thread and returns without
        /// waiting for it.
        /// </summary>
        public void RunDownloadedUpdate() {
            Version loadedInstallerVersion = this._GetDownloadedInstallerFileVersion();
            if(loadedInstallerVersion == null) {
                Log.WriteError("Не удалось получить версию файла для обновления по запросу из браузера");
                throw new PluginException("Файл обновления отсутствует или повреждён", "RUN_UPDATE_FAILED");
            }

            ThreadPool.QueueUserWorkItem((obj) => { TryInstallDownloadedUpdateLogic(); }, null);
        }

        /// <summary>
        /// Сообщает о наличии новой версии
        /// </summary>
        /// <param name="isUpdateDownloaded">Результат загрузки установщика</param>
        /// <param name="isOldLauncher">Результат проверки версии установщика с локальной</param>
        public void HasNewVersionToUpdate(out bool isUpdateDownloaded, out bool isOldLauncher) {
            // isUpdateDownloaded is never set to true here; only isOldLauncher reflects the stored
            // remote version.
            isOldLauncher = false;
            isUpdateDownloaded = false;
            if(this.IsOldVersionDetected()) {
                isOldLauncher = true;
            }
        }

        /// <summary>
        /// Clears TryedInstall, so the next TryInstallDownloadedUpdateLogic call again attempts a
        /// soft install rather than raising NeedUpdateNow.
        /// </summary>
        public void AllowSilentUpdate() {
            InstallerInfo installerInfo = this._GetInstallerInfo();
            installerInfo.TryedInstall = false;
            this._SetInstallerInfo(installerInfo);
        }

        #endregion public methods

        #region private methods

        /// <summary>
        /// Функция для асинхронного запуска обновления
        /// </summary>
        /// <param name="stateInfo"></param>
        private void _UpdateThreadFunc(object stateInfo) {
            // Thread-pool body of one check. It fetches the server version and saves it with the
            // time it was seen. If that version is newer than the running product, it makes sure a
            // verified installer of exactly that version is in the Updates folder, records the
            // download time and runs the install decision; otherwise it updates extensions. A
            // failure before that point, such as an unreachable server, skips the marking of the
            // notification below.
            try {
                this._IsCheckUpdateInProgress = true;
                Log.WriteDebug("Check update");
                Settings settings = Settings.Instance;
                var programVerison = new Version(Application.ProductVersion);
                var updateServerVerison = _GetLauncherVersionFromUpdateServer();
                settings.VERSION_REMOTE_DETECTED_DATE_TIME = DateTime.Now.ToString();
                settings.VERSION_REMOTE = updateServerVerison.ToString();
                // Saved before the comparison, so IsOldVersionDetected sees the server's answer
                // even if the download below fails.
                settings.Save();
                if(updateServerVerison > programVerison) {
                    /*update process*/
                    try {
                        _ProgressHandler(_UpdateProgramProgress.SetProgressChanged, 0, "Подготовка к обновлению " + Application.ProductName);
                        Version downloadedInstallerVersion = this._GetDownloadedInstallerFileVersion();
                        // A verified installer already at or above the server version is reused
                        // without downloading.
                        if(downloadedInstallerVersion == null || updateServerVerison > downloadedInstallerVersion) {
                            this._IsDownloadingUpdateInProgress = true;
                            String updateFolderPath = "";
                            String updateInstallerFilePath = "";
                            try {
                                updateFolderPath = Path.GetDirectoryName(Application.ExecutablePath) + _UPDATE_FOLDER_NAME;
                                updateInstallerFilePath = Path.Combine(updateFolderPath, settings.PROGRAM_NAME);
                                Log.WriteDebug("TORVOVIA plugin update: create installer directory");
                                if(!Directory.Exists(updateFolderPath)) {
                                    Directory.CreateDirectory(updateFolderPath);
                                }
                                // Maps download progress 0..100 into 5..85 of the overall bar; for
                                // example, 50% downloaded shows as 45.
                                ProgressChangedEventHandler onProgressChanged = delegate(object sender, ProgressChangedEventArgs e) {
                                    _ProgressHandler(_UpdateProgramProgress.SetProgressChanged, (int)(5 + e.ProgressPercentage * 0.8), "Загрузка " + Application.ProductName);
                                };
                                Log.WriteDebug("TorvoviaPlugin update: download installer");
                                // Blocks for up to 1200 seconds. A network failure also posts the
                                // can't-check-update notification through
                                // _ShowCantCheckUpdateSystemMessage.
                                _WebClientDownloadFile(new Uri(_GetUpdateLauncherFileUri()), updateInstallerFilePath, 1200, onProgressChanged, _ShowCantCheckUpdateSystemMessage);
                                _ProgressHandler(_UpdateProgramProgress.SetProgressChanged, 85, "Проверка целостности и версии загруженного файла");
                                Log.WriteDebug("TorvoviaPlugin update: check installer integrity and version");
                                downloadedInstallerVersion = this._GetDownloadedInstallerFileVersion();
                                // The downloaded file must pass the signature check and carry
                                // exactly the server version; a mismatch is handled like a
                                // download failure.
                                if(downloadedInstallerVersion == null || !downloadedInstallerVersion.Equals(updateServerVerison)) {
                                    throw new Exception("Не корректна версия загруженного файла обновления (" + updateInstallerFilePath + "). Ожидалась " + updateServerVerison.ToString() + ", " + (downloadedInstallerVersion != null ? "получили " + downloadedInstallerVersion.ToString() : "полученная не определена"));
                                }
                            } catch(Exception) {
                                // Any failure removes the partial or wrong file before rethrowing,
                                // so _GetDownloadedInstallerFileVersion will not find it later.
                                if(File.Exists(updateInstallerFilePath)) {
                                    Helpers.DeleteFile(updateInstallerFilePath);
                                }
                                throw;
                            }
                            // A new InstallerInfo, without the TryedInstall mark, is stored only
                            // after a verified download.
                            InstallerInfo installerInfo = new InstallerInfo(DateTime.Now);
                            this._SetInstallerInfo(installerInfo);
                            // Cleared here only on success; on failure the finally block clears
                            // it.
                            this._IsDownloadingUpdateInProgress = false;
                        }
                        _ProgressHandler(_UpdateProgramProgress.SetProgressChanged, 95, "Установка обновления");
                        Log.WriteDebug("TORVOVIA plugin update: install");
                        // Runs the install decision on this thread. It may launch the installer
                        // and exit, and it starts the silent-install polling.
                        this.TryInstallDownloadedUpdateLogic();
                        _CompletedHandler(_UpdateProgramProgress.SetCompleted, false, String.Empty);
                    } catch(Exception ex) {
                        Log.WriteError("Update TorvoviaPlugin error: " + ex.ToString());
                        _CompletedHandler(_UpdateProgramProgress.SetCompleted, false, "Во время обновления " + Application.ProductName + " произошла ошибка: " + ex.Message.ToString());
                    }
                } else {
                    UpdatePlugins();
                }
                // Marks the download-failure notification as read, using the same identifying
                // string under which the failure path posts it.
                NotificationID notificationNumber = new NotificationID(NotificationManager.SystemNotificationAccount, NotificationType.SystemErrorMessage, "UpdateService: download update fail");
                Program.NotificationManager.CallMarkNotificationRead(notificationNumber);
            } catch(Exception ex) {
                Log.WriteError("UpdateService error: " + ex);
            } finally {
                this._IsCheckUpdateInProgress = false;
                this._IsDownloadingUpdateInProgress = false;

                // Raised at most once per service, on the first check that ends while the
                // dispatcher exists and before exit, whether or not that check succeeded.
                if(!this.IsFirstCheckCompleted && !this._IsApplicationExiting && Program.Dispatcher != null) {
                    Program.Dispatcher.RaiseEvent(Program.InstallID, "first_check_update_completed", new JsonObject(), null);
                    this.IsFirstCheckCompleted = true;
                }
            }
        }

        /// <summary>
        /// Метод, создающий соответствующее системное сообщение в случае неверного способа проверки наличия обновлений
        /// </summary>
        private static void _ShowCantCheckUpdateSystemMessage(Object sender, DownloadFailHandlerEventArgs e) {
            // Used as the DownloadFailHandler. The message includes the server address reported by
            // the web client, and the last argument is the key later used to mark this
            // notification as read.
            Program.NotificationManager.AddSystemNotification(String.Format("Не удалось проверить наличие обновлений {0}. Не удалось подключиться к сервису update.example ({1}). Проверьте настройки сети.", Application.ProductName, e.ResponseServerAddress), "https://help.example/plugin/setup/", NotificationType.SystemErrorMessage, "UpdateService: download update fail");
        }

        /// <summary>
        /// Returns the installer's file version only if the file exists and its signing certificate
        /// chain passes. Every chain element must verify, unless that element's first status is
        /// RevocationStatusUnknown. A failing element logs the chain details and gives null, and
        /// any exception, such as a missing or unsigned file, also gives null. Callers treat null
        /// as meaning there is no usable installer.
        /// </summary>
        private Version _GetDownloadedInstallerFileVersion() {
            try {
                String updateFolderPath = Path.GetDirectoryName(Application.ExecutablePath) + _UPDATE_FOLDER_NAME;
                String loadedInstallerPath = Path.Combine(updateFolderPath, Settings.Instance.PROGRAM_NAME);
                FileVersionInfo installerVer = FileVersionInfo.GetVersionInfo(loadedInstallerPath);
                // Building an X509Certificate2 from a file path reads the certificate embedded in
                // a signed executable; for an unsigned file this throws.
                X509Certificate2 certificate = new X509Certificate2(loadedInstallerPath);
                X509Chain ch = new X509Chain();
                ch.Build(certificate);
                ch.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                foreach(X509ChainElement ele in ch.ChainElements) {
                    // An element that fails Verify is accepted only when its revocation status
                    // could not be determined.
                    if(!ele.Certificate.Verify() && ele.ChainElementStatus[0].Status != X509ChainStatusFlags.RevocationStatusUnknown) {
                        Log.WriteError("Не прошла проверку подпись загруженного обновления");
                        Log.WriteError("Chain Information");
                        Log.WriteError(String.Format("Chain revocation flag: {0}", ch.ChainPolicy.RevocationFlag));
                        Log.WriteError(String.Format("Chain revocation mode: {0}", ch.ChainPolicy.RevocationMode));
                        Log.WriteError(String.Format("Chain verification flag: {0}", ch.ChainPolicy.VerificationFlags));
                        Log.WriteError(String.Format("Chain verification time: {0}", ch.ChainPolicy.VerificationTime));
                        Log.WriteError(String.Format("Chain status length: {0}", ch.ChainStatus.Length));
                        Log.WriteError(String.Format("Chain application policy count: {0}", ch.ChainPolicy.ApplicationPolicy.Count));
                        Log.WriteError(String.Format("Chain certificate policy count: {0}", ch.ChainPolicy.CertificatePolicy.Count));

                        Log.WriteError("Chain Element Information");
                        Log.WriteError(String.Format("Number of chain elements: {0}", ch.ChainElements.Count));
                        Log.WriteError(String.Format("Chain elements synchronized? {0}", ch.ChainElements.IsSynchronized));
                        foreach(X509ChainElement element in ch.ChainElements) {
                            Log.WriteError(String.Format("Element issuer name: {0}", element.Certificate.Issuer));
                            Log.WriteError(String.Format("Element certificate valid until: {0}", element.Certificate.NotAfter));
                            Log.WriteError(String.Format("Element certificate is valid: {0}", element.Certificate.Verify()));
                            Log.WriteError(String.Format("Element error status length: {0}", element.ChainElementStatus.Length));
                            Log.WriteError(String.Format("Element information: {0}", element.Information));
                            Log.WriteError(String.Format("Number of element extensions: {0}", element.Certificate.Extensions.Count));

                            // Per-element status details are logged only when the chain has more
                            // than one overall status entry.
                            if(ch.ChainStatus.Length > 1) {
                                for(int index = 0; index < element.ChainElementStatus.Length; index++) {
                                    Log.WriteError("ChainElementStatus[].Status: " + element.ChainElementStatus[index].Status);
                                    Log.WriteError("ChainElementStatus[].StatusInformation: " + element.ChainElementStatus[index].StatusInformation);
                                }
                            }
                        }
                        return null;
                    }
                }
                return new Version(installerVer.FileVersion);
            } catch(Exception ex) {
                Log.WriteError("Не получена версия установщика: " + ex);
                return null;
            }
        }

        /// <summary>
        /// Получает, сколько времени прошло от загрузки установщика
        /// </summary>
        /// <returns>Время, которое прошло с момента загрузки</returns>
        private TimeSpan _GetTimeSpanFromLastDownload() {
            // Time since the stored download. If DownloadTime does not parse, downloadTime stays
            // DateTime.MinValue and the span covers nearly the whole calendar; the initial
            // MaxValue is always overwritten.
            InstallerInfo installerInfo = this._GetInstallerInfo();
            TimeSpan timeSpan = TimeSpan.MaxValue;
            DateTime downloadTime;
            DateTime.TryParse(installerInfo.DownloadTime, out downloadTime);
            timeSpan = DateTime.Now - downloadTime;
            return timeSpan;
        }

        /// <summary>
        /// The installer info is kept in a single settings string, and InstallerInfo.Parse turns it
        /// back into an object.
        /// </summary>
        private InstallerInfo _GetInstallerInfo() {
            return InstallerInfo.Parse(Settings.Instance.UPDATE_DOWNLOADED_INSTALLER_MINIINFO);
        }

        private void _SetInstallerInfo(InstallerInfo info) {
            // null is stored as an empty string, and saving at once keeps the state across a
            // process exit.
            Settings.Instance.UPDATE_DOWNLOADED_INSTALLER_MINIINFO = info == null ? String.Empty : info.ToString();
            Settings.Instance.Save();
        }

        /// <summary>
        /// Replaces the one-shot first timer with a repeating timer at the clamped UPDATE_TIMEOUT
        /// interval, without the random shift, and then starts a check. For an UPDATE_TIMEOUT of
        /// 30, the repeat period is 60 seconds.
        /// </summary>
        private void _UpdateTimer_FirstElapsed(object sender, ElapsedEventArgs e) {
            Int32 timeout = Settings.Instance.UPDATE_TIMEOUT;
            if(timeout < 60) {
                timeout = 60;
            } else if(timeout > 24 * 3600) {
                timeout = 24 * 3600;
            }
            this._UpdateTimer.Dispose();
            this._UpdateTimer = new System.Timers.Timer(timeout * 1000);
            this._UpdateTimer.Elapsed += _UpdateTimer_Elapsed;
            this._UpdateTimer.Start();
            this.CheckUpdateAsync();
        }

        /// <summary>
        /// Each repeat starts a check; CheckUpdateAsync skips it while an earlier check is still
        /// running.
        /// </summary>
        private void _UpdateTimer_Elapsed(object sender, ElapsedEventArgs e) {
            this.CheckUpdateAsync();
        }

        /// <summary>
        /// Drives the polling loop, because the method called here restarts this one-shot timer.
        /// </summary>
        private void _SilentInstallTimer_Elapsed(object sender, ElapsedEventArgs e) {
            this.TryInstallDownloadedUpdateLogic();
        }

        /// <summary>
        /// Carries the server address reported by the web client to the fail handler, or the word
        /// empty when none was reported.
        /// </summary>
        private class DownloadFailHandlerEventArgs : EventArgs {
            public String ResponseServerAddress;

            public DownloadFailHandlerEventArgs(String responseServerAddress) {
                ResponseServerAddress = responseServerAddress;
            }
        }

        private delegate void DownloadFailHandler(Object sender, DownloadFailHandlerEventArgs e);

        /// <summary>
        /// Скачать файл с учетом отсутствия сети
        /// </summary>
        private static void _DownloadFile(TorvoviaWebClient webClient, Uri uri, String path, Int32 timeoutSec, ProgressChangedEventHandler progressHandler) {
            // Starts an asynchronous download and polls every 100 ms until the completed event
            // fires, the client is no longer busy, or the count runs out; each poll forwards the
            // latest percentage to progressHandler. The count is timeoutSec * 10 polls, so 1200
            // seconds gives 12000 polls of 100 ms each. Timeout and cancellation throw plain
            // Exceptions, which the callers' WebException handling does not catch.
            Int32 timeoutCount10ms = timeoutSec * 10;
            Boolean isDownloadFileAsyncCompleted = false;
            AsyncCompletedEventArgs completeArgs = new AsyncCompletedEventArgs(null, false, null);
            webClient.DownloadFileCompleted += (sender, e) => { completeArgs = e; isDownloadFileAsyncCompleted = true; };
            int progressPercentage = 0;
            webClient.DownloadProgressChanged += (sender, e) => { progressPercentage = e.ProgressPercentage; };
            webClient.DownloadFileAsync(uri, path);
            // The decrement inside the condition ends the loop when the count reaches 0, and that
            // is exactly the case tested below as a timeout.
            while(!isDownloadFileAsyncCompleted && webClient.IsBusy && (timeoutCount10ms = timeoutCount10ms - 1) > 0) {
                Console.WriteLine("Download progress: {0}% ({1})", progressPercentage, uri);
                _ProgressHandler(progressHandler, progressPercentage, null);
                Thread.Sleep(100);
            }
            // Zero means the loop ran out of polls rather than ending on completion or on the
            // client going idle.
            if(timeoutCount10ms == 0) {
                throw new Exception(String.Format("вышел таймаут ({0} сек)", timeoutSec));
            }
            if(completeArgs.Cancelled) {
                throw new Exception(String.Format("скачивание отменено"));
            }
            // The download's own error is rethrown as it is, so a WebException reaches the
            // caller's CDN fallback.
            if(completeArgs.Error != null) {
                throw completeArgs.Error;
            }
        }

        /// <summary>
        /// Probe used only for diagnostics after failures: it clears all headers, including any CDN
        /// header, then fetches uri and logs whether it answered.
        /// </summary>
        private static Boolean _CheckAvailabilityUri(TorvoviaWebClient webClient, Uri uri) {
            Log.WriteDebug("Check availability " + uri + " without CDN");
            try {
                webClient.Headers.Clear();
                webClient.DownloadString(uri);
                Log.WriteDebug(uri + " is available");
                return true;
            } catch(Exception error) {
                Log.WriteDebug(uri + " is NOT available: " + error);
                return false;
            }
        }

        /// <summary>
        /// Passes the responding server address to the optional handler. Any error inside is
        /// logged, so the original download exception is the one that propagates.
        /// </summary>
        private static void _DownloadFailHandler(TorvoviaWebClient webClient, DownloadFailHandler downloadFailHandler = null) {
            try {
                String responseServerAddress = webClient.ResponseServerAddress();
                responseServerAddress = String.IsNullOrEmpty(responseServerAddress) ? "empty" : responseServerAddress;
                Log.WriteDebug("TorvoviaWebClient response server address: " + responseServerAddress);
                if(downloadFailHandler != null) {
                    downloadFailHandler(null, new DownloadFailHandlerEventArgs(responseServerAddress));
                }
            } catch(Exception exwebclientg) {
                Log.WriteError("Download fail handler error: " + exwebclientg);
            }
        }

        /// <summary>
        /// Downloads text with one fallback. With UPDATE_USE_CDN on, a WebException triggers a
        /// retry with the X-DISABLE-CDN header; if that also fails, the fail handler runs, a fixed
        /// external address is probed for the log, and the error is rethrown. With CDN off, the
        /// header is sent from the first request, and a failure runs the fail handler, probes a
        /// numbered update server and, if that is down too, the external address, then rethrows.
        /// </summary>
        private static String _WebClientDownloadString(Uri uri, DownloadFailHandler downloadFailHandler = null) {
            String retval = null;
            Settings settings = Settings.Instance;
            using(TorvoviaWebClient webClient = new TorvoviaWebClient()) {
                if(!settings.UPDATE_USE_CDN) {
                    webClient.Headers.Add("X-DISABLE-CDN", "true");
                }
                Log.WriteDebug("TorvoviaWebClient download string from " + uri + " " + (settings.UPDATE_USE_CDN ? "with CDN" : "without CDN"));
                try {
                    retval = webClient.DownloadString(uri);
                } catch(WebException exwebclientgw) {
                    Log.WriteError("TorvoviaWebClient download string error: " + exwebclientgw);
                    if(settings.UPDATE_USE_CDN) {
                        webClient.Headers.Add("X-DISABLE-CDN", "true");
                        Log.WriteDebug("Try TorvoviaWebClient download string from " + uri + " without CDN");
                        try {
                            retval = webClient.DownloadString(uri);
                        } catch(WebException exwebclientgww) {
                            Log.WriteError("Try TorvoviaWebClient download string error: " + exwebclientgww);
                            _DownloadFailHandler(webClient, downloadFailHandler);
                            _CheckAvailabilityUri(webClient, new Uri("http://ya.ru/robots.txt"));
                            throw exwebclientgww;
                        }
                    } else {
                        _DownloadFailHandler(webClient, downloadFailHandler);
                        Random random = new Random();
                        // random.Next(1, 6) picks a server number from 1 to 5, which
                        // _GetUpdateServerUri inserts into UPDATE_URL. The probe result only
                        // decides whether the external address is probed as well.
                        Uri checkUpdateServerUri = new Uri(_GetUpdateServerUri(random.Next(1, 6)) + settings.VERSION_NAME + _GetProxyCacheOvercomeUri());
                        if(!_CheckAvailabilityUri(webClient, checkUpdateServerUri)) {
                            _CheckAvailabilityUri(webClient, new Uri("http://ya.ru/robots.txt"));
                        }
                        throw exwebclientgw;
                    }
                }
            }
            return retval;
        }

        /// <summary>
        /// Same fallback scheme as _WebClientDownloadString, built around _DownloadFile. Timeout
        /// and cancellation errors are not WebExceptions, so they leave without the retry and
        /// without the fail handler.
        /// </summary>
        private static void _WebClientDownloadFile(Uri uri, String path, Int32 timeoutSec, ProgressChangedEventHandler progressHandler, DownloadFailHandler downloadFailHandler = null) {
            Settings settings = Settings.Instance;
            using(var webClient = new TorvoviaWebClient()) {
                if(!settings.UPDATE_USE_CDN) {
                    webClient.Headers.Add("X-DISABLE-CDN", "true");
                }
                Log.WriteDebug("TorvoviaWebClient download file from " + uri + " " + (settings.UPDATE_USE_CDN ? "with CDN" : "without CDN"));
                try {
                    _DownloadFile(webClient, uri, path, timeoutSec, progressHandler);
                } catch(WebException exwebclientfw) {
                    Log.WriteError("TorvoviaWebClient download file error: " + exwebclientfw);
                    if(settings.UPDATE_USE_CDN) {
                        webClient.Headers.Add("X-DISABLE-CDN", "true");
                        Log.WriteDebug("Try TorvoviaWebClient download file from " + uri + " without CDN");
                        try {
                            _DownloadFile(webClient, uri, path, timeoutSec, progressHandler);
                        } catch(WebException exwebclientfww) {
                            Log.WriteError("Try TorvoviaWebClient download file error: " + exwebclientfww);
                            _DownloadFailHandler(webClient, downloadFailHandler);
                            _CheckAvailabilityUri(webClient, new Uri("http://ya.ru/robots.txt"));
                            throw exwebclientfww;
                        }
                    } else {
                        _DownloadFailHandler(webClient, downloadFailHandler);
                        Random random = new Random();
                        Uri checkUpdateServerUri = new Uri(_GetUpdateServerUri(random.Next(1, 6)) + settings.VERSION_NAME + _GetProxyCacheOvercomeUri());
                        if(!_CheckAvailabilityUri(webClient, checkUpdateServerUri)) {
                            _CheckAvailabilityUri(webClient, new Uri("http://ya.ru/robots.txt"));
                        }
                        throw exwebclientfw;
                    }
                }
            }
        }

        private static String _GetUpdateLauncherVersionUri() {
            var settings = Settings.Instance;
            String updateUri = settings.UPDATE_URL;
            updateUri = updateUri.EndsWith("/") ? updateUri : updateUri + "/";
            return "http://" + (settings.LOAD_DEVELOPER_INSTALLER ? _UPDATE_DEVELOPER_URL : updateUri) + settings.VERSION_NAME + _GetProxyCacheOvercomeUri();
        }

        /// <summary>
        /// Same as the version URI, but names the installer file PROGRAM_NAME, which is also the
        /// file name saved in the Updates folder.
        /// </summary>
        private static String _GetUpdateLauncherFileUri() {
            var settings = Settings.Instance;
            String updateUri = settings.UPDATE_URL;
            updateUri = updateUri.EndsWith("/") ? updateUri : updateUri + "/";
            return "http://" + (settings.LOAD_DEVELOPER_INSTALLER ? _UPDATE_DEVELOPER_URL : updateUri) + settings.PROGRAM_NAME + _GetProxyCacheOvercomeUri();
        }

        /// <summary>
        /// Developer plugin base: the developer constant followed by Net and the PLATFORM setting,
        /// ending with a slash so file names can be appended.
        /// </summary>
        private static String _GetDeveloperPluginsUpdateServerUri() {
            return "http://" + _UPDATE_DEVELOPER_URL + "Net" + Settings.Instance.PLATFORM + "/";
        }

        private static String _GetUpdateServerUri(int serverNumber = -1) {
            var settings = Settings.Instance;
            String updateUri = serverNumber < 0 ? settings.UPDATE_URL : settings.UPDATE_URL.Insert(6, serverNumber.ToString());//HACK: To without CDN
            updateUri = updateUri.EndsWith("/") ? updateUri : updateUri + "/";
            return "http://" + updateUri;
        }

        /// <summary>
        /// Main plugin base. The update paths call it with no argument, so they never use the
        /// number insertion.
        /// </summary>
        private static String _GetPluginsUpdateServerUri(int serverNumber = -1) {
            return _GetUpdateServerUri(serverNumber) + "Net" + Settings.Instance.PLATFORM + "/";
        }

        /// <summary>
        /// Returns ?n with n in [0, int.MaxValue), so each request URI differs from the last.
        /// </summary>
        private static String _GetProxyCacheOvercomeUri() {
            Random random = new Random();
            return String.Format("?{0}", random.Next(0, int.MaxValue)); //HACK: For overcome proxy blocks
        }

        /// <summary>
        /// Among entries with the desired name, major, minor and API version, returns the one with
        /// the highest revision that is not below the desired revision; on equal revisions the
        /// later entry wins because of &gt;=. For example, desired revision 2 and list revisions 1,
        /// 5, 3 picks 5. If some entry matches but none has a qualifying revision,
        /// returnPluginDesireIfMinorNotFound returns the desired object itself; otherwise the
        /// result is null, as it is for null inputs.
        /// </summary>
        private static ExtensionInfo _GetFreshestPlugin(List<ExtensionInfo> pluginsList, ExtensionInfo pluginDesire, Boolean returnPluginDesireIfMinorNotFound = false) {
            int FreshestMinorVersion = 0;
            ExtensionInfo retval = null;
            bool IsMinorVersionSponsored = false;
            if(pluginsList == null || pluginDesire == null) {
                return null;
            }
            foreach(ExtensionInfo pi in pluginsList) {
                bool isMinorAccord = pi.Name == pluginDesire.Name && pi.VersionMajor == pluginDesire.VersionMajor && pi.VersionMinor == pluginDesire.VersionMinor && pi.VersionApi == pluginDesire.VersionApi;
                if(isMinorAccord) {
                    IsMinorVersionSponsored = true;
                }
                bool isDesireOk = isMinorAccord && pi.VersionRevision >= pluginDesire.VersionRevision && pi.VersionRevision >= FreshestMinorVersion;
                if(isDesireOk) {
                    FreshestMinorVersion = pi.VersionRevision;
                    retval = pi;
                }
            }
            if(retval == null && IsMinorVersionSponsored && returnPluginDesireIfMinorNotFound) {
                retval = pluginDesire;
            }
            return retval;
        }

        /// <summary>
        /// Returns the greatest entry by CompareTo among those with the same name and API version
        /// that compare at or above the desired one, crossing major and minor boundaries; null when
        /// none qualifies. extensionsList must not be null.
        /// </summary>
        private static ExtensionInfo _GetLatestExtension(List<ExtensionInfo> extensionsList, ExtensionInfo extensionDesire) {
            ExtensionInfo retval = null;
            foreach(ExtensionInfo item in extensionsList) {
                bool isDesireOk = item.Name == extensionDesire.Name && item.VersionApi == extensionDesire.VersionApi && item.CompareTo(extensionDesire) >= 0;
                if(isDesireOk) {
                    if(retval == null || item.CompareTo(retval) >= 0) {
                        retval = item;
                    }
                }
            }
            return retval;
        }

        /// <summary>
        /// Extensions run as single-instance modules or services take the overall latest version.
        /// Others stay within the desired major.minor and get only its freshest revision, so the
        /// result can be null even when a newer major exists.
        /// </summary>
        public static ExtensionInfo GetBestExtension(List<ExtensionInfo> extensionsList, ExtensionInfo extensionDesire) {
            ExtensionInfo latestExtension = _GetLatestExtension(extensionsList, extensionDesire);
            if(latestExtension != null && (latestExtension.MetaInfo.Mode == ExtensionExecuteMode.SingleInstanceModule || latestExtension.MetaInfo.Mode == ExtensionExecuteMode.Service)) {
                return latestExtension;
            }
            return _GetFreshestPlugin(extensionsList, extensionDesire);
        }


        /// <summary>
        /// Rewrites each entry to API version 7 through CloneNewApi, except the one name compared
        /// literally, which keeps its version. Entries that become equal are kept once, by the
        /// list's Contains check.
        /// </summary>
        private static List<ExtensionInfo> _GetExtensionsListWithCurrentApi(List<ExtensionInfo> extensionsList) {
            List<ExtensionInfo> retval = new List<ExtensionInfo>();
            foreach(var extension in extensionsList) {
                ExtensionInfo item;
                if(extension.Name == "AltaLia") {
                    item = extension;
                } else {
                    item = extension.CloneNewApi(7);
                }
                if(!retval.Contains(item)) {
                    retval.Add(item);
                }
            }
            return retval;
        }

        /// <summary>
        /// Builds the set to look up on the server: all local extensions at API 7, plus each
        /// extension deleted at startup that has no acceptable local replacement. This way an
        /// extension removed for being outdated is installed again in its current form.
        /// </summary>
        private static List<ExtensionInfo> _GetUpdatingExtensionsListMinimal(List<ExtensionInfo> extensionsLocal) {
            List<ExtensionInfo> extensionsForCheck = new List<ExtensionInfo>();

            extensionsLocal = _GetExtensionsListWithCurrentApi(extensionsLocal);

            extensionsForCheck.AddRange(extensionsLocal);
            var removedExtensions = RemoveOldExtensionsManager.RemovedExtensions;
            var removedExtensionsWithCurrentApi = _GetExtensionsListWithCurrentApi(removedExtensions); //HACK: For plugins with not singleton mode to force update plugins api v7 (2x)
            foreach(var removedExtension in removedExtensionsWithCurrentApi) {
                var bestExtension = GetBestExtension(extensionsLocal, removedExtension);
                if(bestExtension == null && !extensionsForCheck.Contains(removedExtension)) {
                    extensionsForCheck.Add(removedExtension);
                }
            }
            return extensionsForCheck;
        }

        /// <summary>
        /// For each candidate, takes the best server entry and keeps it only if that exact entry is
        /// not in the local list as read from disk and was not already chosen for an earlier
        /// candidate.
        /// </summary>
        private static List<ExtensionInfo> _GetUpdatingExtensionsList(List<ExtensionInfo> extensionsLocal, List<ExtensionInfo> extensionsFromServer) {
            List<ExtensionInfo> extensionsForUpdate = new List<ExtensionInfo>();
            foreach(var extension in _GetUpdatingExtensionsListMinimal(extensionsLocal)) {
                ExtensionInfo betterPluginOnServer = GetBestExtension(extensionsFromServer, extension);
                if(betterPluginOnServer != null && !extensionsLocal.Contains(betterPluginOnServer) && !extensionsForUpdate.Contains(betterPluginOnServer)) {
                    extensionsForUpdate.Add(betterPluginOnServer);
                }
            }
            return extensionsForUpdate;
        }

        /// <summary>
        /// Wraps the percentage and the message, passing the message as UserState. Handler
        /// exceptions are logged, so a failing listener does not abort an update.
        /// </summary>
        private static void _ProgressHandler(ProgressChangedEventHandler progressHandler, int progressPercentage, String message) {
            try {
                if(progressHandler != null) {
                    progressHandler(null, new ProgressChangedEventArgs(progressPercentage, message));
                }
            } catch(Exception ex) {
                Log.WriteError("Update plugin progress handler error: " + ex.ToString());
            }
        }

        /// <summary>
        /// isSuccessful becomes the negated Cancelled flag of the event args; Error is always null
        /// and status goes into UserState.
        /// </summary>
        private static void _CompletedHandler(AsyncCompletedEventHandler completedHandler, bool isSuccessful, String status) {
            try {
                if(completedHandler != null) {
                    completedHandler(null, new AsyncCompletedEventArgs(null, !isSuccessful, status));
                }
            } catch(Exception ex) {
                Log.WriteError("Update plugin completed handler error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Проверить версию лаунчера на сервере обновления
        /// </summary>
        /// <returns>Версия</returns>
        private static Version _GetLauncherVersionFromUpdateServer() {
            // Also posts the can't-check notification on a network failure. A reply that is not a
            // version string makes new Version throw to the caller.
            String programVerison = _WebClientDownloadString(new Uri(_GetUpdateLauncherVersionUri()), _ShowCantCheckUpdateSystemMessage);
            Log.WriteDebug("UpdateService remote update version " + programVerison);
            return new Version(programVerison);
        }

        /// <summary>
        /// Public variant without the failure notification; network and parse errors reach the
        /// caller.
        /// </summary>
        public static Version GetLauncherVersionFromUpdateServer() {
            String programVerison = _WebClientDownloadString(new Uri(_GetUpdateLauncherVersionUri()));
            return new Version(programVerison);
        }

        /// <summary>
        /// получить список плагинов с сервера обновления
        /// </summary>
        /// <returns>список плагинов</returns>
        private static List<ExtensionInfo> _GetAllPluginsListFromUpdateServer(Uri uri) {
            // Returns an empty list when the download or the JSON parsing fails, so callers find
            // nothing to update. An error while building one entry skips only that entry.
            String allPluginsListJson = "";
            List<FileInfoFromUpdateServer> filesInfo = new List<FileInfoFromUpdateServer>();
            List<ExtensionInfo> allPluginsList = new List<ExtensionInfo>();
            Log.WriteDebug("Download files JSON list from " + uri);
            try {
                allPluginsListJson = _WebClientDownloadString(uri, _ShowCantCheckUpdateSystemMessage);
            } catch(Exception ex) {
                Log.WriteError("Download JSON list of plugins from update server error: " + ex);
                return allPluginsList;
            }
            Log.WriteDebug("Deserialize files JSON list");
            try {
                // The array is parsed first and each element is deserialized on its own; one bad
                // element aborts the whole list through the catch below.
                JsonParser parser = new JsonParser(new StringReader(allPluginsListJson), true);
                JsonArray jArray = parser.ParseArray();
                for(int i = 0; i < jArray.Count; i++) {
                    FileInfoFromUpdateServer fiu = JsonConvert.Deserialize<FileInfoFromUpdateServer>(jArray[i]);
                    filesInfo.Add(fiu);
                }
            } catch(Exception ex) {
                Log.WriteError("Deserialize JSON list of plugins error: " + ex);
                return allPluginsList;
            }
            Log.WriteDebug("Get plugins list from files JSON list");
            allPluginsList = new List<ExtensionInfo>();
            foreach(FileInfoFromUpdateServer fiu in filesInfo) {
                Log.WriteDebug("File info: " + String.Format("name={0}; type={1}; mtime={2}; size={3}", fiu.name, fiu.type, fiu.mtime, fiu.size));
                // Only .zip entries describe extension packages, and the name without its
                // extension is what the ExtensionInfo constructor parses.
                if(Path.GetExtension(fiu.name) == ".zip") {
                    try {
                        var nameOnServer = Path.GetFileNameWithoutExtension(fiu.name);
                        var info = new ExtensionInfo(nameOnServer, new ExtensionMetaInfo(fiu.ThreadingMode, fiu.Mode, fiu.MandatoryType), fiu.size);
                        allPluginsList.Add(info);
                    } catch(Exception ex) {
                        Log.WriteWarning("Make PluginInfo object fail (" + fiu.name + "): " + ex);
                    }
                }
            }
            return allPluginsList;
        }

        /// <summary>
        /// Returns the same lock object for every extension with a given Name, creating it under a
        /// lock on the dictionary.
        /// </summary>
        private static Object _GetSyncObject(ExtensionInfo extension) {
            lock(_SyncObjects) {
                if(_SyncObjects.ContainsKey(extension.Name)) {
                    return _SyncObjects[extension.Name];
                }
                Object syncObject = new Object();
                _SyncObjects.Add(extension.Name, syncObject);
                return syncObject;
            }
        }

        /// <summary>
        /// обновить плагин - скачать zip файл и распаковать его
        /// </summary>
        private static bool _UpdatePluginFromServer(Uri uri, ExtensionInfo pi, ProgressChangedEventHandler progressHandler, ref String errorMessage) {
            // Works under the per-name lock, which is reentrant for a thread that already holds it
            // in UpdatePlugin. Returns true at once if Dispatcher reports the extension installed.
            // Otherwise it downloads <pi>.zip from uri into the TEMP folder and extracts it into
            // the extensions directory. Download maps to 0..90 of progress, unpacking reports 95
            // and the end 100. On failure the message goes to progress, and also to errorMessage
            // when that is not null, and false is returned.
            lock(_GetSyncObject(pi)) {
                String pluginFile = String.Format("{0}.zip", pi.ToString());
                // The TEMP environment variable chooses the folder; the file name is pi.ToString()
                // plus .zip.
                String localPath = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), pluginFile);
                String extensionsDir = Dispatcher.GetExtensionsDir();
                // uri must end with a slash, because the file name is appended as text.
                Uri fileUri = new Uri(uri.ToString() + pluginFile + _GetProxyCacheOvercomeUri());
                Log.WriteDebug("Start update plugin " + pi.ToString() + " from " + fileUri.ToString());
                _ProgressHandler(progressHandler, 0, String.Format("Старт обновления расширения {0}", pluginFile));
                if(Dispatcher.CheckExtension(pi)) {
                    Log.WriteDebug(String.Format("Extension {0} is already installed", pi.ToString()));
                    _ProgressHandler(progressHandler, 100, String.Format("Установка расширения {0} завершена успешно", pi));
                    return true;
                }
                ProgressChangedEventHandler onProgressChanged = delegate(object sender, ProgressChangedEventArgs e) {
                    _ProgressHandler(progressHandler, (int)(0 + e.ProgressPercentage * 0.9), String.Format("Загрузка расширения {0}", pluginFile));
                };
                Log.WriteDebug("Download extension from " + fileUri.ToString() + " to " + localPath);
                try {
                    _WebClientDownloadFile(fileUri, localPath, 1200, onProgressChanged, _ShowCantCheckUpdateSystemMessage);
                } catch(Exception ex) {
                    Log.WriteError("Download extenson error: " + ex.ToString());
                    String exMessage = String.Format("Во время загрузки расширения {0} произошла ошибка: {1}", pluginFile, ex.Message);
                    _ProgressHandler(progressHandler, 100, exMessage);
                    if(errorMessage != null) {
                        errorMessage = exMessage;
                    }
                    return false;
                }
                Log.WriteDebug("Unpack extension from " + localPath + " to " + extensionsDir);
                _ProgressHandler(progressHandler, 95, String.Format("Распаковка расширения {0}", pluginFile));
                try {
                    // The archive is unpacked directly into the shared extensions directory,
                    // keeping its internal paths.
                    using(SevenZip.SevenZipExtractor szip = new SevenZip.SevenZipExtractor(localPath)) {
                        szip.ExtractArchive(extensionsDir);
                    }
                } catch(Exception ex) {
                    Log.WriteError("Unpack extension error: " + ex.ToString());
                    String exMessage = String.Format("Во время распаковки расширения {0} произошла ошибка: {1}", pluginFile, ex.Message);
                    _ProgressHandler(progressHandler, 100, exMessage);
                    if(errorMessage != null) {
                        errorMessage = exMessage;
                    }
                    return false;
                }
                Log.WriteInfo("Update plugin " + pi.ToString() + " successfully");
                _ProgressHandler(progressHandler, 100, String.Format("Установка расширения {0} завершена успешно", pi));
                return true;
            }
        }

        private static int _GetUpdatePluginsDownloadedSize(List<ExtensionInfo> updated) {
            int retval = 0;
            foreach(ExtensionInfo item in updated) {
                retval += item.DistributiveSizeInBytes;
            }
            return retval;
        }

        /// <summary>
        /// обновить плагины
        /// </summary>
        public static void UpdatePlugins() {
            // Reads the local extensions, fetches the server list from the developer or the main
            // base, and installs each needed extension in turn. Progress is weighted by package
            // size and reported through the batch channel. When nothing needs updating, the method
            // returns without a completion report. A total size that is not positive throws, and
            // the catch only logs it.
            try {
                Log.WriteDebug("UPDATE EXTENSIONS");
                String pluginsListPath = "";
                Settings settings = Settings.Instance;
                Log.WriteDebug("Get extension list from local directory");
                List<ExtensionInfo> pluginsLocal = Dispatcher.GetExtensionsList();
                if(settings.LOAD_DEVELOPER_PLUGINS) {
                    Log.WriteDebug("Get extensions list from developer update server");
                    pluginsListPath = _GetDeveloperPluginsUpdateServerUri();
                } else {
                    Log.WriteDebug("Get extensions list from main update server");
                    pluginsListPath = _GetPluginsUpdateServerUri();
                }
                List<ExtensionInfo> pluginsFromServer = _GetAllPluginsListFromUpdateServer(new Uri(pluginsListPath + "PluginsAll_version.json" + _GetProxyCacheOvercomeUri()));
                Log.WriteDebug("Get updating extensions list");
                List<ExtensionInfo> updatingPlugins = _GetUpdatingExtensionsList(pluginsLocal, pluginsFromServer);
                if(updatingPlugins.Count == 0) {
                    Log.WriteDebug("Plugins do not need to be updated");
                    return;
                }
                bool isOk = true;
                String errors = "";
                double completedLocal = 0;
                int downloadedSizeTotal = _GetUpdatePluginsDownloadedSize(updatingPlugins);
                if(downloadedSizeTotal <= 0) {
                    throw new Exception("downloaded size is out of range (" + downloadedSizeTotal + ")");
                }
                foreach(ExtensionInfo item in updatingPlugins) {
                    // scale is this package's share of the total bytes. For example, sizes 300 and
                    // 100 give 0.75 and 0.25, so the first package's 100% shows as 75, and the
                    // second then runs from 75 to 100.
                    double scale = ((double)item.DistributiveSizeInBytes) / downloadedSizeTotal;
                    ProgressChangedEventHandler progressChanged = delegate(object sender, ProgressChangedEventArgs e) {
                        // completedLocal is captured as a variable and read when each report
                        // fires. Because packages are installed one at a time, it then holds the
                        // sum of the finished shares.
                        double progress = e.ProgressPercentage * scale + completedLocal;
                        _ProgressHandler(_UpdatePluginsProgress.SetProgressChanged, (int)progress, (String)e.UserState);
                        Console.WriteLine("Update progress: {0}% {1}", (int)progress, (String)e.UserState);
                    };
                    String pluginErrors = "";
                    // pluginsListPath is also the download base, so packages are fetched from the
                    // same folder as the list.
                    if(!_UpdatePluginFromServer(new Uri(pluginsListPath), item, progressChanged, ref pluginErrors)) {
                        isOk = false;
                        // A failure does not stop the loop; each message is appended on its own
                        // line.
                        errors += String.Format("- {0}\n\r", pluginErrors);
                    }
                    completedLocal += scale * 100;
                }
                if(isOk) {
                    errors = errors.Insert(0, "Обновление расширений успешно завершено");
                } else {
                    errors = errors.Insert(0, "Обновление расширений завершено с ошибками:\n\r");
                }

                _CompletedHandler(_UpdatePluginsProgress.SetCompleted, isOk, errors);
            } catch(Exception ex) {
                Log.WriteError("Update plugins error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Looks up the best match for desirePlugin in the list at uri, installs it and reports
        /// through the single-extension channel. desirePlugin is replaced by the chosen entry
        /// before the download, so it changes even when the install fails. When no match exists,
        /// returns false without any report.
        /// </summary>
        private static bool _UpdatePluginHandler(String uri, ref ExtensionInfo desirePlugin) {
            List<ExtensionInfo> pluginsFromServer = _GetAllPluginsListFromUpdateServer(new Uri(String.Format("{0}PluginsAll_version.json{1}", uri, _GetProxyCacheOvercomeUri())));
            ExtensionInfo bestPluginFromServer = GetBestExtension(pluginsFromServer, desirePlugin);
            if(bestPluginFromServer != null) {
                bool isOk = true;
                String errors = "";
                desirePlugin = bestPluginFromServer;
                String errorMessage = "";
                if(!_UpdatePluginFromServer(new Uri(uri), bestPluginFromServer, _UpdatePluginProgress.SetProgressChanged, ref errorMessage)) {
                    isOk = false;
                    errors += String.Format("- {0}\n\r", errorMessage);
                }
                if(isOk) {
                    errors = errors.Insert(0, String.Format("Обновление расширения {0} успешно завершено", bestPluginFromServer));
                } else {
                    errors = errors.Insert(0, String.Format("Во время обновления расширения {0} произошла ошибка:\n\r", bestPluginFromServer));
                }
                _CompletedHandler(_UpdatePluginProgress.SetCompleted, isOk, errors);
                return isOk;
            }
            return false;
        }

        /// <summary>
        /// обновить плагин
        /// </summary>
        public static bool UpdatePlugin(ref ExtensionInfo desirePlugin) {
            // Holds the per-name lock for the whole lookup and install, so a background batch
            // update of the same extension waits. The API is raised to 7 except for the one
            // literal name, and a local match is returned through desirePlugin without using the
            // network. Otherwise the developer server is tried first when enabled, then the main
            // one. Any exception is logged and gives false.
            lock(_GetSyncObject(desirePlugin)) {//HACK: Блокировка на случай проверки обновлений в фоне
                try {
                    if(desirePlugin.Name != "AltaLia") {
                        desirePlugin = desirePlugin.CloneNewApi(7);
                    }
                    Log.WriteDebug("UPDATE EXTENSION " + desirePlugin.ToString());
                    String pluginsListPath = "";
                    Settings settings = Settings.Instance;
                    Log.WriteDebug("Get extensions list from local directory");
                    List<ExtensionInfo> extensionsList = Dispatcher.GetExtensionsList();
                    var bestExtension = GetBestExtension(extensionsList, desirePlugin);
                    if(bestExtension != null) {
                        desirePlugin = bestExtension;
                        return true;
                    }
                    if(settings.LOAD_DEVELOPER_PLUGINS) {
                        Log.WriteDebug("Get extensions list from developer update server");
                        pluginsListPath = _GetDeveloperPluginsUpdateServerUri();
                        if(_UpdatePluginHandler(pluginsListPath, ref desirePlugin)) {
                            return true;
                        }
                    }
                    Log.WriteDebug("Get extensions list from main update server");
                    pluginsListPath = _GetPluginsUpdateServerUri();
                    if(_UpdatePluginHandler(pluginsListPath, ref desirePlugin)) {
                        return true;
                    }
                    Log.WriteDebug("Can't get extension " + desirePlugin.ToString());
                    return false;
                } catch(Exception ex) {
                    Log.WriteError("Update extension " + desirePlugin.ToString() + " error: " + ex.ToString());
                    return false;
                }
            }
        }

        #endregion private methods

        /// <summary>
        /// Deletes extension folders superseded at API 7 when the service is created, and remembers
        /// what it deleted; _GetUpdatingExtensionsListMinimal later requests those extensions again
        /// from the server.
        /// </summary>
        private static class RemoveOldExtensionsManager {

            /// <summary>
            /// Replaced on each Run, even when some deletions failed; empty before the first Run.
            /// </summary>
            private static List<ExtensionInfo> _RemovedExtensions = new List<ExtensionInfo>();
            public static List<ExtensionInfo> RemovedExtensions {
                get { return _RemovedExtensions; }
            }

            /// <summary>
            /// Получить список плагинов, которые следует выпилить (полученные с сервера плагины, при наличии с лучшей версией плагины не попадут в данный список)
            /// </summary>
            private static List<ExtensionInfo> _GetRemovingExtensionsList(List<ExtensionInfo> extensionsList, int versionApi) {
                // Keeps, for each entry at the given API version or carrying the one literal name,
                // its best match from the same list, and returns every entry not kept. For
                // example, with API-7 revisions 1 and 3 of one major.minor, revision 3 is kept and
                // revision 1 is returned for removal; entries at other API versions are returned
                // unless they are the best match of the literally named extension.
                List<ExtensionInfo> retval = new List<ExtensionInfo>();
                List<ExtensionInfo> remained = new List<ExtensionInfo>();
                foreach(ExtensionInfo item in extensionsList) {
                    if(item.VersionApi == versionApi || item.Name == "AltaLia") {
                        var best = UpdateService.GetBestExtension(extensionsList, item);
                        if(!remained.Contains(best))
                            remained.Add(best);
                    }
                }
                foreach(ExtensionInfo item in extensionsList) {
                    if(!remained.Contains(item))
                        retval.Add(item);
                }
                return retval;
            }

            /// <summary>
            /// Запустить удаление устаревших плагинов
            /// </summary>
            public static void Run() {
                // Reads the installed list and deletes the folder of each superseded extension
                // recursively, logging any failure. It stores the list of targeted extensions
                // whether or not each deletion succeeded.
                List<ExtensionInfo> extensionsList = Dispatcher.GetExtensionsList();
                List<ExtensionInfo> removingExtensions = _GetRemovingExtensionsList(extensionsList, 7);
                foreach(ExtensionInfo extension in removingExtensions) {
                    String extensoinDir = Dispatcher.GetExtensionDir(extension);
                    Log.WriteInfo(String.Format("Удаляем устаревшее расширение {0} ({1})", extension.ToString(), extensoinDir));
                    try {
                        Directory.Delete(extensoinDir, true);
                    } catch(Exception ex) {
                        Log.WriteError(String.Format("При удалении директории устаревшего расширения {0} произошла ошибка: {1}", extension.ToString(), ex.ToString()));
                    }
                }
                _RemovedExtensions = removingExtensions;
            }
        }
    }
}
