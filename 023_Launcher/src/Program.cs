/*
 * Starts the launcher process and keeps it running as a message loop with no main form. Main
 * handles the restart-for-install arguments, logs the environment and a settings dump with
 * passwords masked, and removes an older instance. It then builds the shared managers exposed as
 * static properties and subscribes dispatcher events to notification, GUI and domain-context
 * handlers. Next it takes a global mutex tied to the web socket port and opens web socket, secure
 * web socket and named pipe entry points. Finally it registers named operations and services in an
 * application controller and runs the loop. Exit tears down the global context, the GUI and the
 * dispatcher at most once.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

using System.ComponentModel;
using Launcher.Forms;
using Lib.Notifications;
using Lib;
using Json;
using Plugin;

using NormeVio.Common.Views;
using NormeVio.DomainModel;
using NormeVio.DomainModel.Logic;
using NormeVio.DomainModel.Data;
using NormeVio.DomainModel.Contracts;
using NormeVio.Common;
using NormeVio.Presentation.Common;
using NormeVio;

using NormeVio.Screenshot;
using Application = System.Windows.Forms.Application;
using System.Net.Security;

using Launcher.Forms.NormeVioForms;
using System.Runtime.Remoting;

namespace Launcher
{
    static class Program
    {
        /// <summary>
        /// The Global prefix puts the named mutex in the machine-wide namespace, so instances in
        /// different terminal sessions see the same one. The port number is part of the name, so
        /// the mutex follows the listener port.
        /// </summary>
        private readonly static String WEB_SOCKET_MUTEX = "Global\\Torvovia30Plugin_" + WebSocketListener.WEB_SOCKET_PORT;

        public readonly static Int32 IEXPLORER_MIN_MAJOR_VERSION = 8;

        public const String CaptionText = "BELTANOR";
        /// <summary>
        /// Set only by _SwitchToMasterPort. It stays null if the FlashPolicyListener constructor
        /// throws a SocketException.
        /// </summary>
        private static FlashPolicyListener _FlashPolicyListener;

        private static Launcher.Services.StompNotifyService _StompNotifyService;
        /// <summary>
        /// Assigned in Main before the handlers that use it are wired. UpdateSettings and Exit
        /// dereference it, so calling either before Main assigns it throws NullReferenceException.
        /// </summary>
        private static GuiGateway _GuiGateway;
        #region Разделяемые ресурсы

        #region Сервера для работы с расширениями
        /// <summary>
        /// Assigned in Main before AdminLimits is loaded and before the dispatcher is created.
        /// </summary>
        internal static DispatcherService ServerIPCCallback
        {
            get;
            private set;
        }
        #endregion
        internal static CryptoManager CryptoManager
        {
            get;
            private set;
        }
        internal static AccountManager AccountManager
        {
            get;
            private set;
        }
        internal static NotificationManager NotificationManager
        {
            get;
            private set;
        }
        internal static UsersAvatars AvatarManager
        {
            get;
            private set;
        }
        internal static NewsAvatars NewsAvatarManager
        {
            get;
            private set;
        }
        internal static IconManager IconManager
        {
            get;
            private set;
        }
        internal static Launcher.Services.UpdateService UpdateService
        {
            get;
            private set;
        }
        internal static Launcher.Core.Dispatcher Dispatcher
        {
            get;
            private set;
        }
        /// <summary>
        /// Set by _IsFirstRun from the hasfirstrun file, or to a newly generated GUID. It stays
        /// empty when the file can be neither read nor created. Main passes it on to the global
        /// context initialization.
        /// </summary>
        internal static String InstallID
        {
            get;
            private set;
        }
        internal static ImageCache ImageCacheManager
        {
            get;
            private set;
        }
        #endregion
        #region Управление процессом
        /// <summary>
        /// Holds only the first command-line argument, or an empty string when there is none. Main
        /// compares it to install_restart, install_restart_done, install and install_done.
        /// </summary>
        internal static String CommandLine
        {
            get;
            private set;
        }
        /// <summary>
        /// Получает установленные администратором ограничения
        /// </summary>
        internal static Launcher.Core.AdminLimits AdminLimits
        {
            // Loaded once in Main through AdminLimits.Load() before the dispatcher exists. Its
            // TorvoviaDiskEnabled flag is passed to the global context initialization.
            get;
            private set;
        }
        /// <summary>
        /// Applies the proxy settings process-wide and, when a dispatcher exists, asks it to
        /// reload. During startup Main calls this before the dispatcher is created, so the null
        /// check skips the reload on that first call.
        /// </summary>
        internal static void SetNetworkSettings()
        {
            var settings = Settings.Instance;

            // Enum.Parse needs a ProxyMode member name or a numeric string, and is case-sensitive.
            // Any other stored value throws here before Helpers.SetNetworkSettings is reached.
            var proxyMode = (ProxyMode)Enum.Parse(typeof(ProxyMode), settings.PROXY_MODE);
            Helpers.SetNetworkSettings(proxyMode,
                                       settings.PROXY_ADDRESS,
                                       settings.PROXY_PORT,
                                       settings.PROXY_LOGIN,
                                       settings.PROXY_PASSWORD);

            if (Dispatcher != null)
            {
                Dispatcher.ReloadSettings();
            }
        }
        internal static void UpdateSettings()
        {
            _GuiGateway.UpdateSettings();
        }
        /// <summary>
        /// A plain flag with no lock. It lets the teardown in Exit run once, whether Exit is first
        /// called from elsewhere or from the end of Main.
        /// </summary>
        static Boolean _IsExiting = false;
        internal static void Exit()
        {
            if (_IsExiting)
            {
                return;
            }
            _IsExiting = true;

            // Teardown order is: global context OnExit, then closing the GUI gateway, then
            // disposing the dispatcher. An exception stops the remaining steps and is logged.
            // Application.Exit still runs after the catch, so the message loop ends either way.
            try
            {
                Log.WriteInfo("Program exit.");

                NormeVio.DomainModel.TORVOVIAPluginGlobalContext.Instance.OnExit();

                //Плагину даётся возможность выполнить нужные операции при выходе
                _GuiGateway.Close();
                if (Dispatcher != null)
                {
                    Dispatcher.Dispose();
                }
            }
            catch (Exception ex)
            {
                Log.WriteError("Ошибка при закрытии программы: " + ex);
            }

            //И выходим.
            Application.Exit();
        }
        #endregion

        #region Делегаты API
        /// <summary>
        /// These private delegate types give typed signatures to the methods that Main registers by
        /// string name with the application controller.
        /// </summary>
        private delegate void AddSystemMessage(String message, String link, NotificationType nType, String nSubType);
        private delegate void DeleteSystemMessage(NotificationID id);
        private delegate String EncodeString(String data);
        private delegate String DecodeString(String base64Encrypted);
        private delegate Boolean SaveSettings();

        private delegate void DispatcherSubscribe(String eventType, AcceptEventHandler acceptEventHandler);
        private delegate TORVOVIAObject DispatcherGetExtension(string name, string version, JsonObject Params);
        /// <summary>
        /// This is a generic delegate type; the field below fixes its type argument to object.
        /// </summary>
        private delegate T DispatcherCallExtensionMethod<T>(TORVOVIAObject extension, string method, params object[] args);
        private delegate void DispatcherReleaseExtension(TORVOVIAObject extension);

        private delegate bool SetScreenshotHotKey(ModifierKeys modifier, Keys key, ScreenTypes screenType);
        private delegate bool DeleteScreenshotHotKey(ScreenTypes screenType);
        private delegate void UpdatePublicLinkStatus(Int32 type, String message, String guid);
        private delegate String RunPublicLinkStatus(String filename, Boolean isFolder);

        private delegate void ShowTorvoviaDiskSendToForm(JsonObject eventInfo);

        #endregion

        #region Объекты делегатов

        /// <summary>
        /// These fields stay null until Main fills them inside the mutex block, just before handing
        /// them to AddOperation.
        /// </summary>
        static AddSystemMessage _addmessage = null;
        static DeleteSystemMessage _deleteMessage = null;
        static EncodeString _encodeString = null;
        static DecodeString _decodeString = null;
        static SaveSettings _saveSettings = null;

        static DispatcherSubscribe _dispatcherSubscribe = null;
        static DispatcherGetExtension _dispatcherGetExtension = null;
        static DispatcherCallExtensionMethod<object> _dispatcherCallExtensionMethod = null;
        static DispatcherReleaseExtension _dispatcherReleaseExtension = null;

        static SetScreenshotHotKey _setScreenshotHotkey = null;
        static DeleteScreenshotHotKey _deleteScreenshotHotkey = null;
        static UpdatePublicLinkStatus _updatePublicLinkStatus = null;
        static RunPublicLinkStatus _runPublicLinkStatus = null;

        static ShowTorvoviaDiskSendToForm _showTorvoviaDiskSendToForm = null;
        #endregion

        // Синхронизация с диалогом установки обновления, чтобы не было повторных диалоговых окон
        static object _SyncUpdate = new object();
        /// <summary>
        /// Read outside the lock in _NeedUpdateNow for a quick return, and set and cleared inside
        /// it.
        /// </summary>
        static Boolean _IsUpdateDialogShowed = false;

        /// <summary>
        /// STAThread is required for the WinForms dialogs and forms that run on this thread.
        /// </summary>
        [STAThread]
        [SecurityPermission(SecurityAction.Demand)]
        static void Main(String[] args)
        {
            Thread.CurrentThread.Name = "Main";
            #region Копируем Argument

            // Unhandled exceptions on any thread are only logged here. The runtime still
            // terminates the process afterwards.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler((sender, e) => { Log.WriteError("Unhandled exception: " + e.ExceptionObject); });

            CommandLine = (args.Length > 0) ? args[0] : String.Empty;

            // Поддержка установки обновления и перезапуска (обывателю непонятно что такое delayed restart для обновления)
            if (CommandLine.Equals("install_restart"))
            {
                // Starts a new copy of the executable with install and returns. No message loop is
                // running yet, so returning from Main is what ends this process.
                Process.Start(Application.ExecutablePath, "install");
                Application.Exit();
                return;
            }

            if (CommandLine.Equals("install_restart_done"))
            {
                // The new copy receives install_done, which later makes Main post the
                // installed-or-updated notification.
                Process.Start(Application.ExecutablePath, "install_done");
                Application.Exit();
                return;
            }
            #endregion

            //Настраиваем логгер
            Log.WriteInfo("==========================");
            Log.WriteInfo(String.Format("- TorvoviaPlugin: {0}", Application.ProductVersion));
            Log.WriteInfo(String.Format("- OS: {0} ({1})", Launcher.Utilities.SelfCheck.GetOSName(), Environment.OSVersion.ToString()));
            Log.WriteInfo(String.Format("- Microsoft .Net Framework: {0}", Environment.Version.ToString()));
            // The terminal session id is logged because the mutex is global and several sessions
            // can run the launcher at once.
            Log.WriteInfo(String.Format("- User: {0}; Terminal session: {1}", Environment.UserName, Helpers.SessionId()));
            if (!String.IsNullOrEmpty(CommandLine))
                Log.WriteDebug(String.Format("Start command: \"{0}\"", CommandLine));

            //Выводим настройки
            try
            {
                Log.WriteInfo("- Main. Старт записи дампа файла настроек");
                // The file is looked up next to the application base directory. If it is missing,
                // that is only logged.
                String appDirectory = AppDomain.CurrentDomain.BaseDirectory;
                String path = Path.Combine(appDirectory, "settings.json");

                String text = String.Empty;

                if (File.Exists(path))
                {
                    text = File.ReadAllText(path);
                    // Masks the value of every key whose quoted name contains password in any
                    // letter case. Only quoted string values are matched, and escaped quotes
                    // inside them are skipped over. For example, "PROXY_PASSWORD": "a\"b" becomes
                    // "PROXY_PASSWORD": "***".
                    text = Regex.Replace(text, @"(""[^""]*password[^""]*""\s*:\s*)""(?:[^""\\]|\\.)*""", @"$1""***""", RegexOptions.IgnoreCase);
                    Log.WriteInfo("\r\n" + text);
                }
                else
                {
                    Log.WriteInfo("- Main. Файл настроек приложения не найден");
                }

                Log.WriteInfo("- Main. Конец записи дампа файла настроек");
            }
            catch (Exception err)
            {
                // A failed dump only writes a debug entry; startup continues.
                Log.WriteDebug(String.Format("Не удалось сохранить дамп настроек приложения: {0}", err.ToString()));
            }

            // Both calls must come before the first window is created.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // If the older launcher process cannot be removed, this instance logs the reason and
            // ends before creating any services.
            if (false == LauncherService.RemoveOldProcess("Launcher"))
            {
                Log.WriteInfo("Приложение не может быть запущено, т.к. оригинальный процесс уже запущен и не может быть выгружен");
                Application.Exit();
                return;
            }


            // Must run before _CheckRightsToReadWrite. It creates hasfirstrun when the file is
            // missing, and the rights check opens it with FileMode.Open, which would otherwise
            // fail on a first run. It also fills InstallID.
            Boolean isFirstRun = _IsFirstRun();
            // The dispatcher is still null here, so only the proxy is applied and nothing is
            // reloaded.
            SetNetworkSettings();
            LauncherService.SetInstallPath();

            // The LogManager instance is not stored; only its construction is needed here.
            new LogManager(Path.Combine(Application.StartupPath, "Log\\"),
                           "00:01:00",
                           31u);

            ImageCacheManager = new ImageCache();
            IconManager = new IconManager();
            AvatarManager = new UsersAvatars();
            NewsAvatarManager = new NewsAvatars();
            NotificationManager = new NotificationManager();
            UpdateService = new Launcher.Services.UpdateService();
            // Silent updates are enabled for every start except one launched with install.
            if (!CommandLine.Equals("install"))
            {
                UpdateService.AllowSilentUpdate();
            }

            // The handler may run on any thread the update service raises it from. _NeedUpdateNow
            // serializes the dialog with a lock.
            UpdateService.NeedUpdateNow += delegate
            {
                _NeedUpdateNow();
            };

            ServerIPCCallback = new DispatcherService();

            AdminLimits = Launcher.Core.AdminLimits.Load();

            // The dispatcher is created after AdminLimits and the managers, and before all the
            // Subscribe calls below.
            Dispatcher = new Launcher.Core.Dispatcher();

            // In this method account_updated gets four subscribers: the notification manager,
            // _OnUpdateAccount, the GUI gateway, and the message service if it was built.
            // account_removed gets three.
            Dispatcher.Subscribe("account_updated", NotificationManager.AccountUpdated);
            Dispatcher.Subscribe("account_removed", NotificationManager.AccountRemoved);

            Dispatcher.Subscribe("account_updated", _OnUpdateAccount);

            Dispatcher.Subscribe("account_removed", _OnRemoveAccount);

            Dispatcher.Subscribe("account_problem_with_auth_system", _OnProblemWithAuthSystem);

            _GuiGateway = new GuiGateway();

            Dispatcher.Subscribe("account_updated", _GuiGateway.AccountUpdated);
            Dispatcher.Subscribe("account_removed", _GuiGateway.OnAccountRemoved);
            Dispatcher.Subscribe("account_error", _GuiGateway.OnAccountError);

            Dispatcher.Subscribe("sfa_workplace_statuses_list_changed", _GuiGateway.OnSFAWorkplaceStatusesListChanged);
            Dispatcher.Subscribe("sfa_workplace_status_changed", _GuiGateway.OnSFAWorkplaceStatusChanged);

            // If the message service fails to construct, the error is logged and startup
            // continues. Its event handlers and its account_updated subscription are then never
            // added.
            try
            {
                _StompNotifyService = new Launcher.Services.StompNotifyService();

                _StompNotifyService.NotificationReceived += (sender, e) =>
                {
                    NotificationManager.AddNotification(e.Notification, e.Badge, e.IsEdited);
                };

                _StompNotifyService.NotificationReaded += (sender, e) =>
                {
                    NotificationManager.OnNotificationReaded(e.NotificationUID, false);
                };
                _StompNotifyService.NotificationDeleted += (sender, e) =>
                {
                    NotificationManager.OnNotificationDeleted(e.NotificationUID, false);
                };

                Dispatcher.Subscribe("account_updated", _StompNotifyService.AccountUpdated);
            }
            catch (Exception ex)
            {
                Log.WriteError("Необработанное исключение при инициализации сервиса сообщений " + ex);
            }

            // InitServices runs only after every subscription above is in place. AccountManager
            // and CryptoManager are constructed after it.
            Dispatcher.InitServices();
            AccountManager = new AccountManager();
            CryptoManager = new CryptoManager();

            // The GUI gateway entry point is added to the dispatcher before the base forms are
            // created.
            Dispatcher.AddGuiGatewayEntryPoint(_GuiGateway);
            _GuiGateway.CreateBaseForms();

            #region Добавление обработчиков дорабатываемых компонентов
            // These are static events on the UpdateService type. The handlers cast the arguments
            // to the derived types, so an event raised with any other argument type throws
            // InvalidCastException inside the handler.
            Launcher.Services.UpdateService.OnUpdateProgressChanged += delegate(Object sender, ProgressChangedEventArgs e)
            {
                Launcher.Services.UpdateProgressChangedEventArgs eventArgs = (Launcher.Services.UpdateProgressChangedEventArgs)e;
                _GuiGateway.OnUpdateProgressChanged(eventArgs.ProgressPercentage, (String)eventArgs.UserState, eventArgs.Type);
            };
            Launcher.Services.UpdateService.OnUpdateCompleted += delegate(Object sender, AsyncCompletedEventArgs e)
            {
                Launcher.Services.UpdateAsyncCompletedEventArgs eventArgs = (Launcher.Services.UpdateAsyncCompletedEventArgs)e;
                _GuiGateway.OnUpdateCompleted(!eventArgs.Cancelled, eventArgs.Type);
                
                // UserState carries the old version string. A notification is added only when that
                // string is non-empty, as an error if the update was cancelled and as info
                // otherwise.
                String oldVersion = (String)e.UserState;
                if (false == String.IsNullOrEmpty(oldVersion))
                {
                    NotificationManager.AddSystemNotification(oldVersion, null, e.Cancelled ? NotificationType.SystemErrorMessage : NotificationType.SystemInfoMessage, "UpdateService: update complete");
                }
            };
            

            NotificationManager.NotificationsReloaded += _GuiGateway.OnNotificationsReloaded;
            NotificationManager.NotificationAdded += _GuiGateway.OnNotificationAdded;
            NotificationManager.NotificationDeleted += _GuiGateway.OnNotificationDeleted;
            NotificationManager.NotificationRead += _GuiGateway.OnNotificationRead;
            NotificationManager.NotificationReloaded += _GuiGateway.OnNotificationReloaded;

            Launcher.Utilities.NetworkServicesAvailability.OnStateChanged += _GuiGateway.OnNetworkCheckStateChanged;
            #endregion

            // Проверяем права на чтение/запись активной папки
            _CheckRightsToReadWrite();


            // After an install restart the text depends on whether hasfirstrun existed: it reads
            // updated when the file was present and installed when _IsFirstRun had to create it.
            if (CommandLine.Equals("install_done"))
            {
                if (isFirstRun == false)
                {
                    NotificationManager.AddSystemNotification(
                        String.Format("{0} обновлён до версии {1}",
                            Application.ProductName, Application.ProductVersion),
                        "https://help.vendor.example/help/start/teh_terms/plugin/",
                        NotificationType.SystemInfoMessage,
                        "UpdateService: program updated");
                }
                else
                {
                    NotificationManager.AddSystemNotification(
                        String.Format("Установлен {0} версии {1}",
                            Application.ProductName, Application.ProductVersion),
                        "https://help.vendor.example/help/start/teh_terms/plugin/",
                        Lib.Notifications.NotificationType.SystemInfoMessage,
                        "UpdateService: program installed");
                }
            }

            bool isFirstInstance = false;

            // Passed by ref, so the mutex helper can hand back a different port when the standard
            // one is not used.
            int workingPort = WebSocketListener.WEB_SOCKET_PORT;

            // The using block disposes whatever the helper returns once Application.Run ends. The
            // callback receives the mutex itself.
            using (LauncherService.CreateGatewaySocketMutex(
                WEB_SOCKET_MUTEX,
                 (thisMutex) =>
                 {
                     // When the standard ports become free within the helper's rounds, listeners
                     // move to them. The sleep then blocks the thread running the callback
                     // forever. Otherwise the failure is logged, the user is notified, and the
                     // mutex is released.
                     if (LauncherService.AreStandartPortsAvailableInSomeRounds())
                     {
                         _SwitchToMasterPort();
                         Thread.Sleep(Timeout.Infinite);
                     }
                     else
                     {
                         Log.WriteError("Необходимые порты для работы НЕ освобождены -> слушатели не созданы -> работа расширений невозможна");
                         String message = "Не получилось занять необходимые для работы порты. Попробуйте перезапустить приложение.";
                         NotificationManager.AddSystemNotification(
                             message,
                             string.Empty,
                             NotificationType.SystemErrorMessage,
                             "LauncherService: port capture fail");
                         thisMutex.ReleaseMutex();
                         thisMutex.ReleaseMutex();
                     }
                 }, ref workingPort, out isFirstInstance))
            {



                // Moving off the standard port keeps the same offset for the secure port. With a
                // standard pair of 1000 and 2000 and a working port of 1003, the secure port is
                // 2000 + 1003 - 1000 = 2003.
                if (WebSocketListener.WEB_SOCKET_PORT != workingPort)
                {
                    int secure_port = WebSocketListener.SECURE_WEB_SOCKET_PORT + workingPort - WebSocketListener.WEB_SOCKET_PORT;
                    _CreateListeners(workingPort, secure_port);
                }
                else
                {
                    // On the standard port the master path also starts the flash policy listener
                    // before opening the entry points.
                    _SwitchToMasterPort();
                }

                // These method groups become the delegate instances registered below. Several of
                // them bind to the instance methods of objects created earlier in Main.
                _addmessage = NotificationManager.AddSystemNotification;
                _deleteMessage = NotificationManager.CallMarkNotificationRead;
                _encodeString = AccountHelpers.EncodeString;
                _decodeString = AccountHelpers.DecodeString;
                _saveSettings = Settings.Instance.Save;

                _dispatcherSubscribe = Dispatcher.Subscribe;
                _dispatcherReleaseExtension = Dispatcher.ReleaseExtension;
                // The generic method is closed over object to fit the non-generic field.
                _dispatcherCallExtensionMethod = Dispatcher.CallExtensionMethod<object>;
                _dispatcherGetExtension = Dispatcher.GetExtension;

                _updatePublicLinkStatus = _GuiGateway.UpdatePublicLink;
                _runPublicLinkStatus = _GuiGateway.RunPublicLink;
                _showTorvoviaDiskSendToForm = _GuiGateway.OnTorvoviaDiskSendTo;

                _setScreenshotHotkey = _GuiGateway.SetScreenshotHotKey;
                _deleteScreenshotHotkey = _GuiGateway.DeleteScreenshotHotKey;

                // Each operation is stored under its exact string key. Views map interfaces to
                // form types, instances are registered as the given objects, and services map
                // contracts to implementation types in the injector adapter.
                var appController = new ApplicationController(new NormeVio.UI.SimpleInjectorAdapter())
                    .AddOperation("encode", _encodeString)
                    .AddOperation("decode", _decodeString)
                    .AddOperation("showmessage", _addmessage)
                    .AddOperation("showsendtoform", _showTorvoviaDiskSendToForm)
                    .AddOperation("deletemessage", _deleteMessage)
                    .AddOperation("savesettings", _saveSettings)
                    .AddOperation("dispatcher->subscribe", _dispatcherSubscribe)
                    .AddOperation("dispatcher->getextension", _dispatcherGetExtension)
                    .AddOperation("dispatcher->сallextensionmethod", _dispatcherCallExtensionMethod)
                    .AddOperation("dispatcher->releaseextension", _dispatcherReleaseExtension)
                    .AddOperation("guigateway->updatepubliclink", _updatePublicLinkStatus)
                    .AddOperation("guigateway->runpubliclink", _runPublicLinkStatus)
                    .AddOperation("guigateway->setscreenshothotkey", _setScreenshotHotkey)
                    .AddOperation("guigateway->deletescreenshothotkey", _deleteScreenshotHotkey)
                    .RegisterInstance<ILastObjectSync>(new LastObjectSync(_GuiGateway))
                    .RegisterView<IPublicLink, PublicLink>()
                    .RegisterView<ISyncFolderView, NormeVio.UI.WinForms.SyncFolderForm>()
                    .RegisterView<IScreenshotView, Screenshot>()
                    .RegisterView<IWizardHost, WizardHost>()
                    .RegisterInstance<TORVOVIAPluginGlobalContext>(TORVOVIAPluginGlobalContext.Instance)
                    .RegisterInstance<GlobalSettings>(Settings.Instance)
                    .RegisterInstance<GuiGateway>(_GuiGateway)
                    .RegisterInstance<ContextMenuStrip>(_GuiGateway.getContextMenuStripOfMainForm())
                    .RegisterService<ISettingsController, SettingsController>()
                    .RegisterService<SqlDataBaseHelper, SQLiteHelper>()
                    .RegisterService<IFileMonitorFactory, FileMonitorFactory>()
                    .RegisterService<ISyncProviderFactory, SyncProviderFactory>()
                    .RegisterService<IConflictResolver, ConflictResolver>()
                    .RegisterService<ISyncTaskExecutor, SyncTaskExecutor>()
                    .RegisterService<IRemoteApi, TorvoviaDiskApiRemote>()
                    .RegisterService<IEventGluer, EventGluer>();

                // The InstallID passed here can be empty if hasfirstrun could be neither read nor
                // written.
                NormeVio.DomainModel.TORVOVIAPluginGlobalContext.Instance.Initialization(appController, Settings.Instance.ToGlobalSettings(), InstallID, AdminLimits.TorvoviaDiskEnabled);

                // The update check starts asynchronously before the loop, and its events are
                // handled once the loop is running.
                UpdateService.CheckUpdateAsync();

                // Runs without a main form, so the loop ends only when Application.Exit is called.
                Application.Run();
            }
            #region Деинициализация плагина
            // If Exit already ran and stopped the loop, this call returns at once because of the
            // _IsExiting guard.
            Exit();
            #endregion
        }

        #region Обработка возможных проблем с правами на запись в рабочей директории
        /// <summary>
        /// Opens hasfirstrun for reading and writing and closes it straight away, using the open
        /// itself as the test. Any exception, such as a missing file or access denied, becomes an
        /// error notification plus a log entry. Nothing is thrown to the caller.
        /// </summary>
        private static void _CheckRightsToReadWrite()
        {
            try
            {
                // Пишем в файл hasfirstrun
                String hasfirstrun = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "hasfirstrun");

                // Пробуем открытие файла на чтение и запись
                using (FileStream file = File.Open(hasfirstrun, FileMode.Open, FileAccess.ReadWrite))
                {

                }
            }
            catch (Exception ex)
            {

                String message = String.Format("Часть функционала {0} может быть недоступна. Проверьте настройки доступа/безопасности папки приложения.", Application.ProductName);
                NotificationManager.AddSystemNotification(
                    message,
                    "https://help.vendor.example/help/start/teh_terms/plugin/",
                    NotificationType.SystemErrorMessage,
                    "CheckRightsToReadWrite: access fail");

                Log.WriteError("Запрет на чтение/запись:" + ex);
            }
        }
        #endregion

        #region Проверка была ли запущена программа ранее

        /// <summary>
        /// Returns true only when hasfirstrun does not exist. A file that exists but is empty,
        /// holds no valid GUID or cannot be read still counts as not a first run, but it is
        /// rewritten with a new GUID. When the file holds a valid GUID, InstallID is that GUID in
        /// the standard hyphenated form.
        /// </summary>
        private static bool _IsFirstRun()
        {
            #region Проверка первого запуска программы
            String hasfirstrun = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "hasfirstrun");
            Boolean isFirstRun = true;
            Boolean needCreateFile = false;

            // Reset first, so any failure below leaves InstallID empty rather than stale.
            InstallID = String.Empty;

            Log.WriteDebug(String.Format("Program: проверка hasfirstrun по пути \"{0}\"", hasfirstrun));

            if (File.Exists(hasfirstrun))
            {
                isFirstRun = false;

                try
                {
                    using (var _fileStream = File.OpenRead(hasfirstrun))
                    {
                        using (StreamReader _streamReader = new StreamReader(_fileStream))
                        {
                            String content = _streamReader.ReadToEnd();
                            if (String.IsNullOrEmpty(content))
                            {
                                needCreateFile = true;
                            }
                            else
                            {
                                try
                                {
                                    // The Guid constructor throws FormatException on unparseable
                                    // content. The catch turns that into a rewrite of the file.
                                    var _guid = new Guid(content);
                                    InstallID = _guid.ToString();
                                }
                                catch
                                {
                                    needCreateFile = true;
                                    Log.WriteDebug(String.Format("Program: файл {0} не содержит корректного InstallID.", hasfirstrun));
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteError(String.Format("Program: невозможно прочесть файл {0}. Ошибка: {1}", hasfirstrun, ex));
                    needCreateFile = true;
                }
            }
            else
            {
                isFirstRun = true;
                needCreateFile = true;
            }

            if (needCreateFile)
            {
                try
                {
                    // CreateText truncates an existing file, so invalid content is replaced.
                    using (StreamWriter _streamWriter = File.CreateText(hasfirstrun))
                    {
                        // The GUID is generated only after the file is opened. If CreateText
                        // throws, InstallID stays empty.
                        InstallID = Guid.NewGuid().ToString();
                        _streamWriter.Write(InstallID);
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteError(String.Format("Program.cs: невозможно создать файл {0}. Ошибка: {1}", hasfirstrun, ex));
                }
            }
            #endregion

            return isFirstRun;
        }
        #endregion

        /// <summary>
        /// Each socket entry point is tried separately, so a failure on one port does not stop the
        /// other. After both, the named pipe entry point is added whatever the socket results were.
        /// </summary>
        private static void _CreateListeners(int port, int secure_port)
        {
            try
            {
                //Создание слушателя обычного
                Dispatcher.AddEntryPoint(EntryPointType.WEB_SOCKET, port);
            }
            catch (SocketException ex)
            {
                LauncherService.LogAndCheckPort(port, "Program. _CreateListeners", ex.ToString());
            }
            try
            {
                //Создание защищеного слушателя
                Dispatcher.AddEntryPoint(EntryPointType.SECURE_WEB_SOCKET, secure_port);
            }
            catch (SocketException ex)
            {
                LauncherService.LogAndCheckPort(secure_port, "Program. _CreateListeners", ex.ToString());
            }

            Dispatcher.AddNamedPipeEntryPoint();
        }

        /// <summary>
        /// Starts the flash policy listener and removes any existing web socket entry points from
        /// the dispatcher list. It then recreates both on the standard ports. Main calls it
        /// directly when the working port is standard, and the mutex callback calls it once the
        /// standard ports free up.
        /// </summary>
        private static void _SwitchToMasterPort()
        {
            try
            {
                //Создание слушателя Flash Policy File Request
                _FlashPolicyListener = new FlashPolicyListener();
            }
            catch (SocketException ex)
            {
                LauncherService.LogAndCheckPort(FlashPolicyListener.POLICY_LISTENER_PORT, "FlashPolicyListener. FlashPolicyListener", ex.ToString());
            }

            Dispatcher.RemoveEntryPointFromList(EntryPointType.WEB_SOCKET);
            Dispatcher.RemoveEntryPointFromList(EntryPointType.SECURE_WEB_SOCKET);

            _CreateListeners(WebSocketListener.WEB_SOCKET_PORT,
                WebSocketListener.SECURE_WEB_SOCKET_PORT);

        }

        /// <summary>
        /// A caller that passed the flag check before it was set waits on the lock. It then runs
        /// its own loop, which exits at once if no old version is detected any more. The finally
        /// clears the flag even when the dialog throws.
        /// </summary>
        private static void _NeedUpdateNow()
        {
            // Если диалог уже показан
            if (_IsUpdateDialogShowed)
                return;

            // Делаем синхронизацию чтобы когда слушатели узнают что ЕСТЬ обновление
            // Показывать только 1 диалоговое окно
            lock (_SyncUpdate)
            {
                try
                {
                    _IsUpdateDialogShowed = true;
                    // Loops while an old version is detected. If the dispatcher can suppress
                    // requests, the update installs immediately. Otherwise the dialog decides:
                    // TryInstall checks again, ForceInstall installs anyway, and any other result
                    // leaves without installing.
                    while (UpdateService.IsOldVersionDetected())
                    {
                        // Если диалог закрыт - предложить установку обновления всем, кто сними связан

                        if (Dispatcher.TrySuppressRequests())
                        {
                            UpdateService.InstallCurrentUpdate(true);
                            break;
                        }

                        // Если приложение не может завершить запросы
                        using (FormInstallUpdateLater dialog = new FormInstallUpdateLater())
                        {
                            dialog.ShowDialog();
                            if (dialog.Result == FormInstallUpdateLater.ResultType.TryInstall) { continue; }
                            if (dialog.Result == FormInstallUpdateLater.ResultType.ForceInstall) { UpdateService.InstallCurrentUpdate(true); }
                        }
                        break;
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteError("Program: ошибка открытия диалога установки обнволения: " + ex.ToString());
                }
                finally
                {
                    _IsUpdateDialogShowed = false;
                }
            }
        }

        private static void _OnUpdateAccount(JsonObject eventInfo)
        {
            try
            {
                // A missing key, a value of another JSON type or an unknown enum name throws here.
                // The catch at the end then skips every later step for this event.
                var action = (AccountAction)Enum.Parse(typeof(AccountAction), ((JsonString)eventInfo["Action"]).Value);
                var @namespace = (AuthType)Enum.Parse(typeof(AuthType), ((JsonString)eventInfo["LoginType"]).Value);
                // The "added" message is shown only for accounts signed in by password. The disk
                // client is still told about every added, re-authorized or loaded account.
                if (action == AccountAction.AccountCreated && @namespace == AuthType.Password)
                    NotificationManager.AddSystemNotification(
                        String.Format("Добавлено подключение пользователя {0} к сайту {1}",
                            ((JsonString)eventInfo["Username"]).Value, ((JsonString)eventInfo["Domain"]).Value),
                        String.Empty, NotificationType.SystemInfoMessage, "AccountManager: user " + AccountID.Parse(((JsonString)eventInfo["AccountID"]).Value).ToString());

                // Created, SID-updated and loaded accounts are all forwarded to the global
                // context. Other actions are not.
                switch (action)
                {
                    case AccountAction.AccountCreated:
                    case AccountAction.AccountSidUpdated:
                    case AccountAction.AccountLoaded:
                        // Every field read here must be present. IsPersonalCabinet must be a JSON
                        // boolean and the others JSON strings, or the cast throws.
                        NormeVio.DomainModel.TORVOVIAPluginGlobalContext.Instance.AccountUpdated(((JsonString)eventInfo["Uuid"]).Value, ((JsonString)eventInfo["Sid"]).Value, ((JsonString)eventInfo["Domain"]).Value, ((JsonString)eventInfo["Surname"]).Value, ((JsonString)eventInfo["Name"]).Value, ((JsonString)eventInfo["Fathername"]).Value, ((JsonBoolean)eventInfo["IsPersonalCabinet"]).Value);
                        break;
                }

                // Extra services start only on add or re-authorization, not on load.
                if (action == AccountAction.AccountCreated || action == AccountAction.AccountSidUpdated)
                {
                    _RunTensorServices(eventInfo);
                }
            }
            catch (Exception ex)
            {
                Log.WriteError("Exception " + ex);
            }
        }

        /// <summary>
        /// Only for accounts whose parsed domain equals one fixed value. It requests two extensions
        /// by name and version with empty parameters and discards the returned objects. Errors are
        /// logged and not rethrown.
        /// </summary>
        private static void _RunTensorServices(JsonObject account)
        {
            try
            {
                if (AccountID.Parse(((JsonString)account["AccountID"]).Value).Domain == "inside.corp.example")
                {
                    Dispatcher.GetExtension("ActivityService", "1.0.0.0", new JsonObject());
                    Dispatcher.GetExtension("WorkplaceService", "1.0.0.8", new JsonObject());
                }
            }
            catch (Exception ex)
            {
                Log.WriteError("Exception " + ex);
            }
        }

        /// <summary>
        /// The presence of a Logout key, whatever its value, marks a user-initiated removal and
        /// shows a notification. Otherwise the earlier account notification is marked read, using
        /// the same subtype text that _OnUpdateAccount uses when adding it.
        /// </summary>
        private static void _OnRemoveAccount(JsonObject eventInfo)
        {
            try
            {
                AccountID uuid = AccountID.Parse(((JsonString)eventInfo["AccountID"]).Value);

                if (eventInfo.ContainsKey("Logout")) //пользователь сам вышел
                {
                    NotificationManager.AddSystemNotification(String.Format("Удалено подключение пользователя {0} к сайту {1}",
                        ((JsonString)eventInfo["Username"]).Value, uuid.Domain),
                        String.Empty, NotificationType.SystemInfoMessage, "AccountManager: user " + uuid.ToString());
                }
                else //удаление машинным способом
                {
                    // The identifier must match the one the notification was created with, so the
                    // subtype text must stay in step with the one built in _OnUpdateAccount.
                    var id = new NotificationID(global::Launcher.NotificationManager.SystemNotificationAccount,
                        NotificationType.SystemInfoMessage, "AccountManager: user " + uuid.ToString(), string.Empty);
                    NotificationManager.CallMarkNotificationRead(id);
                }

                // The global context is told about the removal in both branches.
                NormeVio.DomainModel.TORVOVIAPluginGlobalContext.Instance.AccountRemoved(uuid);
            }
            catch (Exception ex)
            {
                Log.WriteError("Exception " + ex);
            }
        }
        /// <summary>
        /// Maps the result code to a message. Codes not listed explicitly get the generic
        /// authorization-problem text. The message is attached to the account instead of being
        /// shown as a system notification.
        /// </summary>
        private static void _OnProblemWithAuthSystem(JsonObject eventInfo)
        {
            try
            {
                // A code name that AddAccountResults does not define throws in Enum.Parse. The
                // catch logs it and no message is added.
                AddAccountResults resultCode = (AddAccountResults)Enum.Parse(typeof(AddAccountResults), ((JsonString)eventInfo["AddAccountResults"]).Value);
                AccountID uuid = AccountID.Parse(((JsonString)eventInfo["AccountID"]).Value);
                string problemMessage = string.Empty;
                switch (resultCode)
                {
                    case AddAccountResults.AddedWithReauthProblem:
                        problemMessage += "Потеряна связь с серверами уведомлений. Новые уведомления могут не загружаться.";
                        break;
                    case AddAccountResults.AddedButAccessDeniedByIP:
                        problemMessage += "Доступ к серверам запрещен. IP-адрес заблокирован.";
                        break;
                    case AddAccountResults.AddedButUserBanned:
                        problemMessage += "Доступ к серверам запрещен. Пользователь заблокирован.";
                        break;
                    default:
                        problemMessage += "Обнаружены проблемы с подсистемой авторизации.";
                        break;
                }

                NotificationManager.AddAccountMessageNotification(uuid, problemMessage);
            }
            catch (Exception ex)
            {
                Log.WriteError("Exception " + ex);
            }
        }
    }
}
