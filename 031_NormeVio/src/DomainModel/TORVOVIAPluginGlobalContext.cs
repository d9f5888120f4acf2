/*
 * Keeps the account list and disk settings in memory and gives each account its own sync context.
 * Pause, resume, disconnect, folder-change, list-change and removal requests become named actions
 * that run later on the dispatcher. After each settings save, the synced folders are republished
 * to a shared memory map and a common file used by the icon overlay handler. Calls to the host
 * (messages, hotkeys, public-link status, dispatcher extensions, encoding) go through delegates
 * fetched by name from the application controller. Startup order is Initialization → InitSettings
 * → CheckAccounts → FillAllSyncContexts → publishing → SyncDispatcher.Run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using NormeVio.DomainModel.Logic;
using NormeVio.Common;
using NormeVio.DomainModel.Contracts;
using NormeVio.Presentation.Common;
using System.Threading;
using NormeVio.DomainModel.Models;
using System.IO;
using LongPath = System.IO.LongPath;
using Notifications = Lib.Notifications;
using Json;
using Lib;
using NormeVio.DomainModel.Logic.InvokedMethods;
using NormeVio.DomainModel.Logic.SyncTaskExecutors;
using NormeVio.Screenshot;
using QuadeBex;
using SynchronizationContext = NormeVio.DomainModel.Models.SynchronizationContext;

namespace NormeVio.DomainModel
{
    /// <summary>
    /// Process-wide singleton for the disk plugin. It owns one SynchronizationContext per account,
    /// keyed by TORVOVIADiskAccountID(). Account state changes are queued on SyncDispatcher as
    /// named actions instead of running on the caller's thread.
    /// </summary>
    public class TORVOVIAPluginGlobalContext : IGlobalContext
    {
        /// <summary>
        /// Queue for the account actions. Initialization starts it only when the disk feature is
        /// allowed, and only after every account has a context. OnExit stops it before it stops the
        /// contexts.
        /// </summary>
        public SyncDispatcher SyncDispatcher = new SyncDispatcher();
        /// <summary>
        /// The key is TORVOVIADiskAccountID(). An entry is added when the context is built in
        /// InitSyncContextForAccount and removed only by the queued "AccountRemoved" action.
        /// </summary>
        public Dictionary<string, SynchronizationContext> DicTORVOVIADiskAccountIDToSyncContexts = new Dictionary<string, SynchronizationContext>();
        /// <summary>
        /// Holds handlers for InvokeMethod. RegisterDefaultInvokedMethods stores its keys
        /// lower-cased, and InvokeMethod lower-cases the event type before the lookup, so only
        /// lower-case keys can be reached that way. Reads and writes happen under the static _lock.
        /// </summary>
        public Dictionary<string, BaseInvokeMethod> DicMethodNameToInvokeMethod = new Dictionary<string, BaseInvokeMethod>();
        /// <summary>
        /// Handle to the common file mapping. WriteBytesOfSharedMemoryAtOnce receives it by ref, so
        /// the first write can set it and later writes reuse it. CloseSharedMemory closes it.
        /// </summary>
        public IntPtr fileMapHandler;
        /// <summary>
        /// Held while Accounts is scanned or changed and while dispatcher actions are registered.
        /// The queued action bodies run later and do not take it. Monitor locks are re-entrant, so
        /// a method that already holds it can call another method that locks it again.
        /// </summary>
        public object AccountsLockObject = new object();
        /// <summary>
        /// Starts as true and is replaced in InitSettings. When it is false, OnExit, AccountRemoved
        /// and AccountUpdated return at once, because no contexts or dispatcher were started.
        /// </summary>
        private bool _TORVOVIADiskAllowed = true;
        /// <summary>
        /// Set only in Initialization, after the contexts are built and published. AccountUpdated
        /// reads it to decide whether a new account gets a context at once and whether settings are
        /// saved. TestInitialization never sets it.
        /// </summary>
        private bool isInit;

        /// <summary>
        /// Private, so the only way to get an instance is the Instance property.
        /// </summary>
        private TORVOVIAPluginGlobalContext(){}

        private static TORVOVIAPluginGlobalContext _instance = null;
        private static readonly object _lock = new object();
        /// <summary>
        /// Both shared-memory writes and common-file writes run under
        /// SharedMemoryHelper.MainLockKey on this lock, so those writes never overlap.
        /// </summary>
        private static ParameterizedLock parameterizedLock = new ParameterizedLock(2000);

        public static TORVOVIAPluginGlobalContext Instance
        { 
            get
            {
                // Creation and the Accounts assignment happen inside the same lock. Callers
                // therefore always get one instance with a non-null, possibly empty, account list,
                // even before Initialization.
                lock (_lock)
                {
                    if (_instance == null)
                    {
                        _instance = new TORVOVIAPluginGlobalContext();
                        _instance.Accounts = new List<TORVOVIADiskAccountInfo>();
                    }
                    
                    return _instance;
                }
            }
        }

        /// <summary>
        /// Shutdown order: the dispatcher stops first, then each context, then the shared memory is
        /// cleared and closed, and the log writer stops last so earlier failures can still be
        /// written.
        /// </summary>
        public void OnExit()
        {
            try
            {
                if (!TORVOVIADiskAllowed)
                    return;

                SyncDispatcher.Stop();
                // Each context is stopped inside its own try, so a failure in one account is
                // logged and the rest are still stopped.
                foreach (string key in DicTORVOVIADiskAccountIDToSyncContexts.Keys)
                {
                    try
                    {                        
                        DicTORVOVIADiskAccountIDToSyncContexts[key].Stop(); 
                    }
                    catch (Exception ex)
                    {
                        LogWriter.Instance.Write(ex);
                    }
                }
                CloseSharedMemory();
                LogWriter.Instance.Stop();
            }
            catch (Exception exception)
            {
                Log.WriteError("Error..." + exception);
            }
        }

        #region context's events

        #region IGlobalContext interface members

        public TORVOVIADiskSettings Settings { get; set; }
        
        public List<TORVOVIADiskAccountInfo> Accounts { get; set; }
        
        public event Action<string> OnAccountQuotaChange;
        public event Action<string> OnAddNewAccount;
        public event Action<string> OnUpdateAccount;
        public event Action<string> OnChangeSyncStatus;
        public event Action<string> OnDisconnectAccount;
        public event Action<string> OnChangeSynsFolder;
        public event Action<string> OnDeleteAccount;
        public event Action<TORVOVIADiskAccountInfo> OnUpdateNameAccount;

        /// <summary>
        /// Persists through the settings controller, not the host delegate used by the
        /// SaveSettings(bool) overload. The published folder data is refreshed even when Settings
        /// is null.
        /// </summary>
        public void SaveSettings()
        {
            if (Settings != null)
            {

                Settings.SetAccounts(Accounts);

                _SettingsController.SaveSettings(Settings);
            }

            FillAccountData();
        }

        /// <summary>
        /// Same as SaveSettings, except the account list is handed over with the single changed
        /// account through the two-argument SetAccounts overload.
        /// </summary>
        public void UpdateAccountSettings(TORVOVIADiskAccountInfo accountUpdate)
        {
            if (Settings != null)
            {              
                Settings.SetAccounts(accountUpdate, Accounts);
                _SettingsController.SaveSettings(Settings);
            }

            FillAccountData();
        }

        /// <summary>
        /// Does not call FillAccountData, because only the screenshot section changes and the
        /// published folder data does not depend on it.
        /// </summary>
        public void UpdateScreenshotSettings(TORVOVIADiskScreenshotSetting screenshotUpdate)
        {
            if (Settings != null)
            {
                Settings.SetScreenshotSetting(screenshotUpdate);
                _SettingsController.SaveSettings(Settings);
            }
        }

        /// <summary>
        /// Both published views are rebuilt from the same list: the shared memory map holds only
        /// running accounts, and the common file holds every account path that still exists.
        /// </summary>
        private void FillAccountData()
        {
            FillSharedMemory(Accounts);
            FillSyncPathCommonFile(Accounts);
        }

        /// <summary>
        /// ApplicationController must be set before InitSettings, because the delegate binding and
        /// the settings controller lookup read it.
        /// </summary>
        public void Initialization(IApplicationController appController, GlobalSettings globalSettings, string installID, bool TORVOVIADiskAllowed)
        {
            using (new PerformanceLogger())
            {
                ApplicationController = appController;              
                InitSettings(globalSettings, installID, TORVOVIADiskAllowed);              
                if (this.TORVOVIADiskAllowed)
                {
                    // Accounts are merged and de-duplicated before contexts are built, so
                    // FillAllSyncContexts creates at most one context per account ID.
                    CheckAccounts();
                    FillAllSyncContexts(Accounts);
                    FillSharedMemory(Accounts);
                    FillSyncPathCommonFile(Accounts);
                    // Set before the icon refresh and the dispatcher start. From here on,
                    // AccountUpdated builds contexts for accounts that appear later, instead of
                    // leaving them to FillAllSyncContexts.
                    isInit = true;
                    UpdateIconToSyncFolder();
                    // Queued actions index the context dictionary directly, so the dispatcher
                    // starts only after every context exists.
                    SyncDispatcher.Run();                    
                }
                // Runs on both branches, because the screenshot delegates are bound regardless of
                // TORVOVIADiskAllowed.
                ActivateScreenshotHotKeys();
            }                       
        }

        /// <summary>
        /// Registers one host hotkey per configured combination. Throws ArgumentNullException if
        /// the screenshot delegates were never bound, but InitSettings binds them on every path.
        /// </summary>
        public void ActivateScreenshotHotKeys()
        {
            if (Settings != null)
            {
                TORVOVIADiskScreenshotSetting settings = Settings.GetScreenshotSetting();
                List<TORVOVIADiskScreenshotSetting.ModifierKeysAndKeys> mKaKs = settings.GetHotKey();
                foreach (TORVOVIADiskScreenshotSetting.ModifierKeysAndKeys mKaK in mKaKs)
                {
                    SetScreenshotHotkey(mKaK.modifierKeys, mKaK.key, mKaK.screenTypes);
                }
            }
        }

        /// <summary>
        /// Hotkeys are removed by screen type only; the modifier and key of each entry are not
        /// needed.
        /// </summary>
        public void DeActivatedScreenshotHotKey()
        {
            if (Settings != null)
            {
                TORVOVIADiskScreenshotSetting settings = Settings.GetScreenshotSetting();
                List<TORVOVIADiskScreenshotSetting.ModifierKeysAndKeys> mKaKs = settings.GetHotKey();
                foreach (TORVOVIADiskScreenshotSetting.ModifierKeysAndKeys mKaK in mKaKs)
                {
                    DeleteScreenshotHotkey(mKaK.screenTypes);
                }
            }
        }

        /// <summary>
        /// The internetIsActive flag turns repeated open events into a single transition, so
        /// contexts are queued to run and the user is notified only once.
        /// </summary>
        private void internetChecker_OnInternetOpen()
        {
            if (!internetIsActive)
            {
                LogWriter.Instance.Write("Обнаружено подключение к сети. Запуск синхронизаций...", LogType.SyncDispatcher);
                internetIsActive = true;
                RunOrStopAllActiveSyncContexts(false);                
                AddSystemMessage ("Появился доступ к Интернету. Синхронизации будут возобновлены...", "", Notifications.NotificationType.SystemErrorMessage, "TorvoviaDisk: internet on");
            }
        }

        /// <summary>
        /// Mirrors the open handler: only the first close after an open queues stops and shows the
        /// offline notice.
        /// </summary>
        private void internetChecker_OnInternetClose()
        {
            if (internetIsActive)
            {
                LogWriter.Instance.Write("Связь прервана. Останавливаем синхронизации...", LogType.SyncDispatcher);
                internetIsActive = false;       
                RunOrStopAllActiveSyncContexts(true);
                AddSystemMessage ("Пропал доступ к Интернету. Синхронизации будут остановлены...", "", Notifications.NotificationType.SystemErrorMessage, "TorvoviaDisk: internet off");
            }
        }

        /// <summary>
        /// Only accounts that have a sync path, are not paused by the user and already have a
        /// context are affected, so a user pause survives network changes. One dispatcher action is
        /// queued per account.
        /// </summary>
        private void RunOrStopAllActiveSyncContexts(bool needToStop)
        {
            foreach (var someAccount in Accounts)
            {
                if (!string.IsNullOrEmpty(someAccount.SyncPath) && !someAccount.IsPaused && DicTORVOVIADiskAccountIDToSyncContexts.ContainsKey(someAccount.TORVOVIADiskAccountID()))
                {
                    if (needToStop)
                    {
                        SyncDispatcher.RegisterAction(new SyncDispatcherAction("Stop", someAccount.TORVOVIADiskAccountID(),
                            () =>
                        {
                            DicTORVOVIADiskAccountIDToSyncContexts[someAccount.TORVOVIADiskAccountID()].Stop();
                        }));
                    }
                    else
                    {
                        SyncDispatcher.RegisterAction(new SyncDispatcherAction("Run", someAccount.TORVOVIADiskAccountID(),
                            () =>
                            {
                                DicTORVOVIADiskAccountIDToSyncContexts[someAccount.TORVOVIADiskAccountID()].Run();
                            }));
                    }
                }
            }            
        }

        /// <summary>
        /// Получение списка директорий
        /// </summary>
        /// <param name="torvoviaDiskAccountID">идентификатор аккаунта</param>
        /// <returns>Возвращает перечень выбранных папок</returns>
        public string GetCustomFolders(string torvoviaDiskAccountID)
        {
            // Precondition: the ID must already have a context, because the dictionary indexer
            // throws KeyNotFoundException otherwise. The starting value is the nothing-selected
            // text.
            string result = "не выбрано"; 
            SynchronizationContext context = DicTORVOVIADiskAccountIDToSyncContexts[torvoviaDiskAccountID];
            if (context != null && context.SyncPath != null && context.FilePathChecker != null)
            {
                // With no white or black items, the all-folders text is returned.
                result = "все папки";
                List<FileListItem> whitePaths = context.FilePathChecker.GetWhitePathItems();
                if (whitePaths.Count > 0)//выбрали то что отображается
                {
                    result = string.Empty;
                    foreach (FileListItem fileListItem in whitePaths)
                    {
                        // Takes the second-to-last segment, which is the folder name when Path
                        // ends in a backslash. For example, "C:\Sync\Docs\" and "C:\Sync\Photos\"
                        // build "Docs, Photos, ", and the trailing ", " is then cut off to give
                        // "Docs, Photos".
                        string[] tmp = fileListItem.Path.Split('\\');
                        result += tmp[tmp.Length - 2] + ", ";
                    }
                    result = result.Remove(result.Length - 2);

                    
                }
                else if (context.FilePathChecker.GetBlackPathItems().Count > 0)
                {
                    // Only black items and no white ones: falls back to the nothing-selected text.
                    result = "не выбрано";
                }
            }
            return result;
        }

        /// <summary>
        /// Never returns null. Only the argument is lower-cased before the comparison, so the
        /// stored ID must already be lower-case to match. A missing account raises a plain
        /// Exception, and a null argument fails in ToLower.
        /// </summary>
        public TORVOVIADiskAccountInfo GetAccountByTORVOVIADiskAccoutID(string torvoviaDiskAccoutID)
        {
            foreach (TORVOVIADiskAccountInfo someAccount in Accounts)
            {
                if (someAccount.TORVOVIADiskAccountID() == torvoviaDiskAccoutID.ToLower())
                {
                    return someAccount;
                }
            }
            throw new Exception (string.Format("Аккаунт с указанным параметром( TorvoviaDiskAccoutID='{0}') пользователя не найден", torvoviaDiskAccoutID));
        }
               
        /// <summary>
        /// Only forwards to subscribers; nothing is recalculated here.
        /// </summary>
        public void UpdateQuota(string torvoviaDiskAccountID)
        {
            if (OnAccountQuotaChange != null)
                OnAccountQuotaChange(torvoviaDiskAccountID);
        }
        
        public void ChangeSyncStatus(string torvoviaDiskAccountID)
        {
            if (OnChangeSyncStatus != null)
                OnChangeSyncStatus(torvoviaDiskAccountID);
        }

        /// <summary>
        /// With init, the folder change is only queued, so the context switches later on the
        /// dispatcher. With run, icons are built right away from the new path. SaveSettings then
        /// runs before the queued change, and the queued change saves again after it sets SyncPath.
        /// The resume is queued after the change, so the dispatcher runs the change first and then
        /// the resume.
        /// </summary>
        public void UpdateAcccountSyncPath(string torvoviaDiskAccountID, string path, bool run = true, bool init = true)
        {
            if (init)
            {
                ChangeAccountSyncFolder(torvoviaDiskAccountID, path);
            }
                
            if (run)
            {
                TORVOVIADiskAccountInfo account = GetAccountByTORVOVIADiskAccoutID(torvoviaDiskAccountID);
                AddIconToSyncFolder(account.UUID, path, account.Domain);
            }

            SaveSettings();

            if (run)
            {
                ResumeAccountSync(torvoviaDiskAccountID);

                if (OnUpdateAccount != null) OnUpdateAccount(torvoviaDiskAccountID);
            }
        }

        /// <summary>
        /// Обновление иконок пользователей (+ добавление новой иконки при необходимости)
        /// </summary>
        public void UpdateIconToSyncFolder()
        {
            // Only accounts with a SID and with either a shortcut name or a sync path take part.
            // With none of them, nothing happens.
            var accounts = Accounts.FindAll(
                    x => (!string.IsNullOrEmpty(x.NameLink)
                    || !string.IsNullOrEmpty(x.SyncPath))
                    && !string.IsNullOrEmpty(x.SID)
                    );

            var needToUpdateWithRename = false;
            // With several accounts, each link is named default name plus full name. For a full
            // name "A B" the checked name is "<default name> A B". One outdated link is enough to
            // rebuild all of them.
            if (accounts.Count > 1)
            {
                foreach (var account in accounts)
                {
                    if (IconHelper.IsNeedUdpateVersionLink(string.Format("{1} {0}", account.GetFullName(), "СБИС.Диск"), false))
                    {
                        needToUpdateWithRename = true;
                        break;
                    }
                }
            }
            
            // With exactly one account, only the default link name is checked. The true argument
            // differs from the multi-account check.
            if (accounts.Count == 1)
            {
                //для одного пользователя имя лнк - всегда product
                needToUpdateWithRename = IconHelper.IsNeedUdpateVersionLink("СБИС.Диск", true);
            }
            
            // Rebuilding removes the old shortcut set first, then deletes and recreates each
            // account's shortcuts, so no stale name is left beside a new one.
            if (needToUpdateWithRename)//если версия ярлыков не та - необходимо пересоздать ярлыки
            {
                IconHelper.DeleteOldShortCutIcons();
                foreach (var account in accounts)
                {
                    DeleteShortCutIcons(account.TORVOVIADiskAccountID());
                    AddIconToSyncFolder(account.UUID, account.SyncPath, account.Domain); //добавляем иконки             
                }
            }
        }

        /// <summary>
        /// Wrapper that never throws. A missing-permission error is logged with its own message
        /// before the exception; any other error is logged as is.
        /// </summary>
        private void AddIconToSyncFolder(string uuid, string path, string domain)
        {
            try
            {
                AddIconsOnSyncFolder(uuid, path, domain); 
            }
            catch (UnauthorizedAccessException unauthorizedAccessException)
            {
                LogWriter.Instance.Write("У пользователя не достаточно прав на создание иконок", LogType.Error);
                LogWriter.Instance.Write(unauthorizedAccessException);
            }
            catch (Exception exception)
            {
                LogWriter.Instance.Write(exception);
            }
        }

        /// <summary>
        /// Runs through Instance but works on this same singleton. The link count is taken before
        /// anything is renamed, so it shows whether other accounts already had links.
        /// </summary>
        private void AddIconsOnSyncFolder(string uuid, string path, string domain)
        {
            try
            {
                var nameLinkCount = Instance.Accounts.FindAll(x => !string.IsNullOrEmpty(x.NameLink)).Count;
                var account = Instance.Accounts.Find(x => x.UUID == uuid // должна быть проверка домена т.к. синхронизировать соседние папки может любой клиент
                             && x.Domain == domain);
                var accountWithVK = Instance.Accounts.Find(x => x.NameLink == "СБИС.Диск");
                IconHelper.TryToInstallFolderIcons();

                // Once any account has a link, a holder of the single-user default name gets its
                // per-account name, which leaves the default name free. Example: one account
                // already linked under the default name and a second being added gives
                // nameLinkCount = 1, so the first is renamed and the second gets GetLinkName.
                if (nameLinkCount > 0 && accountWithVK != null)
                {
                    var newNameLink = IconHelper.GetLinkName(accountWithVK);
                    IconHelper.RenameLNK("СБИС.Диск", newNameLink, accountWithVK.UUID); //переименовываем в новую версию
                    accountWithVK.NameLink = newNameLink;
                }

                if (account != null)
                {
                    // The very first account with no link anywhere gets the default name; later
                    // accounts get per-account names.
                    var nameLink = nameLinkCount > 0
                                       ? IconHelper.GetLinkName(account)
                                       : "СБИС.Диск";
                    IconHelper.CreateLinksSendTo(path,
                        IconHelper.IconProgramPath, IconHelper.IconDiskPath, nameLink, uuid);

                    account.NameLink = nameLink;
                }
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (Exception e)
            {
                LogWriter.Instance.Write("Не удалось изменить иконки пользователя", LogType.Error);
                LogWriter.Instance.Write(e);
            }
        }

        /// <summary>
        /// Returns false after logging any failure, including an unknown ID reported by
        /// GetAccountByTORVOVIADiskAccoutID. Only a thread abort escapes.
        /// </summary>
        public bool DeleteShortCutIcons(string torvoviaDiskAccountID, bool deleteAction = false)
        {
            try
            {
                var account = GetAccountByTORVOVIADiskAccoutID(torvoviaDiskAccountID);
                var nameLinkAccs = Accounts.FindAll(x => !string.IsNullOrEmpty(x.NameLink));
                IconHelper.DeleteShortcutIcons(torvoviaDiskAccountID, account, nameLinkAccs);
                
                return true;
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (Exception e)
            {
                LogWriter.Instance.Write(e);
                return false;
            }
        }
        
        /// <summary>
        /// The account is not removed. Its context is stopped and told to forget its sync state but
        /// stays in the dictionary, and the account is kept with an empty path, paused and marked
        /// not used. The save then drops it from the shared memory map.
        /// </summary>
        public void DisconnectAccountFromTORVOVIADisk(string torvoviaDiskAccountID)
        {
            using (new PerformanceLogger())
            {
                lock (AccountsLockObject)
                {
                    SyncDispatcher.RegisterAction(new SyncDispatcherAction("DisconnectAccount", torvoviaDiskAccountID, 
                        () =>
                    {
                        if (DicTORVOVIADiskAccountIDToSyncContexts.ContainsKey(torvoviaDiskAccountID))
                        {
                            DicTORVOVIADiskAccountIDToSyncContexts[torvoviaDiskAccountID].Stop();
                            DicTORVOVIADiskAccountIDToSyncContexts[torvoviaDiskAccountID].ForgetAboutSync();
                            // Raised only when a context existed; the account fields below are
                            // reset either way.
                            if (OnDisconnectAccount != null) OnDisconnectAccount(torvoviaDiskAccountID);
                        }
                        TORVOVIADiskAccountInfo account = GetAccountByTORVOVIADiskAccoutID(torvoviaDiskAccountID);
                        account.SyncPath = string.Empty;
                        account.IsPaused = true;
                        account.NotUsed = true;
                        SaveSettings();
                    }));
                }
            }
        }

        /// <summary>
        /// Test-only setup. With local set, it swaps in test file-monitor and sync-provider
        /// factories. It never builds contexts, publishes folders or starts the dispatcher, so
        /// isInit stays false.
        /// </summary>
        public void TestInitialization(IApplicationController appController, GlobalSettings globalSettings, bool local = true)
        {
            ApplicationController = appController;

            if (local)
            {
                ApplicationController.RegisterService<IFileMonitorFactory, ForTest_FileMonitorFactory>();
                ApplicationController.RegisterService<ISyncProviderFactory, ForTest_SyncProviderFactory>();
                ApplicationController.RegisterService<ISyncTaskExecutor, SyncTaskExecutor>();
            }

            InitSettings(globalSettings, string.Empty, true);
        }

        /// <summary>
        /// Public entry that takes AccountsLockObject. AccountUpdated calls the lock-free variant
        /// because it already holds the lock.
        /// </summary>
        public void ResumeAccountSync(string torvoviaDiskAccountID)
        {
            using (new PerformanceLogger())
            {
                lock (AccountsLockObject)
                {
                    ResumeAccountSyncWithoutLock(torvoviaDiskAccountID);
                }
            }
        }

        /// <summary>
        /// The visible status changes at once, so the UI shows the file-list update before the
        /// queued Run happens. IsPaused is cleared only after Run. needToSave is false when the
        /// caller saves on its own.
        /// </summary>
        private void ResumeAccountSyncWithoutLock(string torvoviaDiskAccountID, bool needToSave = true)
        {
            SetVisibleSyncStatus(torvoviaDiskAccountID, SyncStatus.UpdateFileList);
            SyncDispatcher.RegisterAction(new SyncDispatcherAction("ResumeAccountSyncWithoutLock", torvoviaDiskAccountID, 
                () =>
                    {
                        DicTORVOVIADiskAccountIDToSyncContexts[torvoviaDiskAccountID].Run();
                        GetAccountByTORVOVIADiskAccoutID(torvoviaDiskAccountID).IsPaused = false;
                        if (needToSave) SaveSettings();
                    }));
        }

        /// <summary>
        /// Returns null both when the account has no context and when the context fails; failures
        /// are logged, not thrown.
        /// </summary>
        public SyncSummaryInfo GetSyncSummaryInfo(string torvoviaDiskAccountID)
        {
            using (new PerformanceLogger())
            {
                try
                {
                    return DicTORVOVIADiskAccountIDToSyncContexts.ContainsKey(torvoviaDiskAccountID)
                               ? DicTORVOVIADiskAccountIDToSyncContexts[torvoviaDiskAccountID].GetSyncSummaryInfo()
                               : null;
                }
                catch (Exception)
                {
                    LogWriter.Instance.Write(string.Format("Не удалось получить SyncSummaryInfo у {0}",
                                                           torvoviaDiskAccountID));
                    return null;
                }
            }
        }

        /// <summary>
        /// Mirrors ResumeAccountSyncWithoutLock: the visible status becomes Paused at once, and the
        /// stop and the IsPaused flag follow on the dispatcher. AccountRemoved passes needToSave =
        /// false because it saves through UpdateAccountSettings.
        /// </summary>
        public void PauseAccountSync(string torvoviaDiskAccountID, bool needToSave = true)
        {
            using (new PerformanceLogger())
            {
                lock (AccountsLockObject)
                {
                    SetVisibleSyncStatus(torvoviaDiskAccountID, SyncStatus.Paused);
                    SyncDispatcher.RegisterAction(new SyncDispatcherAction("PauseAccountSync", torvoviaDiskAccountID, 
                        () =>
                    {
                        DicTORVOVIADiskAccountIDToSyncContexts[torvoviaDiskAccountID].Stop();
                        GetAccountByTORVOVIADiskAccoutID(torvoviaDiskAccountID).IsPaused = true;
                        if (needToSave) SaveSettings();
                    }));
                }
            }
        }

        /// <summary>
        /// Inside the action, the real status is read before Stop, so the decision to restart
        /// reflects the state before this change. For example, an account that was syncing is
        /// stopped, gets its lists saved, is re-initialised and runs again, while a paused account
        /// stays stopped after Init.
        /// </summary>
        public void ChangeAccountBlackAndWhiteLists(string torvoviaDiskAccountID, string[] blackList, string[] whiteList)
        {
            using (new PerformanceLogger())
            {
                lock (AccountsLockObject)
                {
                    SyncDispatcher.RegisterAction(new SyncDispatcherAction("ChangeAccountBlackAndWhiteLists", torvoviaDiskAccountID, 
                                        () =>
                    {
                        var lastSyncStatus = GetRealSyncStatus(torvoviaDiskAccountID);
                        DicTORVOVIADiskAccountIDToSyncContexts[torvoviaDiskAccountID].Stop();
                        DicTORVOVIADiskAccountIDToSyncContexts[torvoviaDiskAccountID].SaveBlackAndWhiteLists(blackList, whiteList);
                        DicTORVOVIADiskAccountIDToSyncContexts[torvoviaDiskAccountID].Init();
                        if (SynchronizationContext.IsActiveSyncStatus(lastSyncStatus))
                        {
                            DicTORVOVIADiskAccountIDToSyncContexts[torvoviaDiskAccountID].Run();
                            
                        }
                        if (OnUpdateAccount != null) OnUpdateAccount(torvoviaDiskAccountID);                        
                    }));
                }
            }
        }

        /// <summary>
        /// Three outcomes: the context's visible status, None when the account has no context, or
        /// null when reading fails.
        /// </summary>
        public SyncStatus? GetVisibleSyncStatus(string torvoviaDiskAccountID)
        {
            try
            {
                return DicTORVOVIADiskAccountIDToSyncContexts.ContainsKey(torvoviaDiskAccountID)
                           ? DicTORVOVIADiskAccountIDToSyncContexts[torvoviaDiskAccountID].VisibleSyncStatus
                           : SyncStatus.None;
            }
            catch (Exception)
            {
                LogWriter.Instance.Write(string.Format("Не удалось получить статус для отображения (torvoviaDiskAccountID= {0})", torvoviaDiskAccountID));
                return null;
            }
        }

        /// <summary>
        /// Unknown IDs are ignored without a log entry; only exceptions are logged.
        /// </summary>
        public void SetVisibleSyncStatus(string torvoviaDiskAccountID, SyncStatus syncStatus)
        {
            try
            {
                if (DicTORVOVIADiskAccountIDToSyncContexts.ContainsKey(torvoviaDiskAccountID))
                {
                    DicTORVOVIADiskAccountIDToSyncContexts[torvoviaDiskAccountID].VisibleSyncStatus = syncStatus;
                }
            }
            catch (Exception)
            {
                LogWriter.Instance.Write(string.Format("Не удалось установить статус для отображения (torvoviaDiskAccountID= {0})", torvoviaDiskAccountID));
            }
        }

        /// <summary>
        /// Unlike the visible status, which callers set ahead of queued actions, this reads the
        /// context's own SyncStatus. It returns None without a context and null on failure.
        /// </summary>
        public SyncStatus? GetRealSyncStatus(string torvoviaDiskAccountID)
        {
            try
            {
                SyncStatus? result = SyncStatus.None;
                if (DicTORVOVIADiskAccountIDToSyncContexts.ContainsKey(torvoviaDiskAccountID))
                {
                    result = DicTORVOVIADiskAccountIDToSyncContexts[torvoviaDiskAccountID].SyncStatus;
                }
                return result;
            }
            catch (Exception)
            {
                LogWriter.Instance.Write(string.Format("Не удалось получить статус синхронизации у {0}", torvoviaDiskAccountID));
                return null;
            }
        }

        /// <summary>
        /// Queued steps: record the real status, stop, forget the old sync state, store the new
        /// path, save (which also republishes the folder data), re-initialise, and run again only
        /// if the account was active before.
        /// </summary>
        public void ChangeAccountSyncFolder(string torvoviaDiskAccountID, string syncpath)
        {
            using (new PerformanceLogger())
            {
                lock (AccountsLockObject)
                {
                    SyncDispatcher.RegisterAction(new SyncDispatcherAction("ChangeAccountSyncFolder", torvoviaDiskAccountID, 
                        () =>
                        {
                            var lastSyncStatus = GetRealSyncStatus(torvoviaDiskAccountID);
                            DicTORVOVIADiskAccountIDToSyncContexts[torvoviaDiskAccountID].Stop();
                            DicTORVOVIADiskAccountIDToSyncContexts[torvoviaDiskAccountID].ForgetAboutSync();
                            GetAccountByTORVOVIADiskAccoutID(torvoviaDiskAccountID).SyncPath = syncpath;
                            SaveSettings();
                            DicTORVOVIADiskAccountIDToSyncContexts[torvoviaDiskAccountID].Init();
                            
                            if (SynchronizationContext.IsActiveSyncStatus(lastSyncStatus))
                            {
                                DicTORVOVIADiskAccountIDToSyncContexts[torvoviaDiskAccountID].Run();
                            }
                            
                            if (OnChangeSynsFolder != null) OnChangeSynsFolder(torvoviaDiskAccountID);
                        }));
                }
            }
        }

        /// <summary>
        /// True when any account has a sync path, paused or not.
        /// </summary>
        public bool IsConnectedAccounts()
        {
            TORVOVIADiskAccountInfo account = null;
            lock (AccountsLockObject)
            {
                account = Accounts.Find(c => !string.IsNullOrEmpty(c.SyncPath));
            }
            return account != null;
        }

        /// <summary>
        /// Counts accounts with a sync path under the accounts lock. Returns 0 when the list is
        /// null.
        /// </summary>
        public int GetCountOfConnectedTORVOVIADiskAccounts()
        {
            List<TORVOVIADiskAccountInfo> accounts = null;
            lock (AccountsLockObject)
            {
                if (Accounts != null)
                {
                    accounts = Accounts.FindAll(c => !string.IsNullOrEmpty(c.SyncPath));
                }
            }
            if (accounts != null)
                return accounts.Count;

            return 0;
        }

        /// <summary>
        /// Accounts without a SID are skipped, because the match is made by building an AccountID
        /// from SID and domain. Nothing is done unless the account also has a context.
        /// </summary>
        public void AccountRemoved(AccountID accountID)
        {
            try
            {
                if (!TORVOVIADiskAllowed)
                    return;

                TORVOVIADiskAccountInfo someAccount = null;
                lock (AccountsLockObject)
                {
                    someAccount = Accounts.Find(c => !string.IsNullOrEmpty(c.SID) && new AccountID(new Sid(c.SID), c.Domain) == accountID);
                }

                if (someAccount != null && DicTORVOVIADiskAccountIDToSyncContexts.ContainsKey(someAccount.TORVOVIADiskAccountID()))
                {
                    if (SynchronizationContext.IsActiveSyncStatus(GetRealSyncStatus(someAccount.TORVOVIADiskAccountID()))) // если аккаунт запущен, ставим на паузу
                    {
                        // Queued without saving; UpdateAccountSettings below saves right away.
                        PauseAccountSync(someAccount.TORVOVIADiskAccountID(), false);
                    }
                    DeleteShortCutIcons(someAccount.TORVOVIADiskAccountID(), true);
                    UpdateAccountSettings(someAccount);
                    
                    // выполняем удаление
                    lock (AccountsLockObject)
                    {
                        // Registers the disconnect and the removal back to back under
                        // AccountsLockObject; the nested lock inside the disconnect method is
                        // re-entrant. The queue ends up as pause (if it was needed), disconnect,
                        // then removal.
                        DisconnectAccountFromTORVOVIADisk(someAccount.TORVOVIADiskAccountID());
                        SyncDispatcher.RegisterAction(
                            new SyncDispatcherAction("AccountRemoved", someAccount.TORVOVIADiskAccountID(),
                                () =>
                                    {
                                        // Runs after the disconnect action, so the context has
                                        // already been stopped when its entry and the account are
                                        // dropped and settings are saved without it.
                                        DicTORVOVIADiskAccountIDToSyncContexts.Remove(someAccount.TORVOVIADiskAccountID());
                                        Accounts.Remove(someAccount);
                                        SaveSettings();
                                        if (OnDeleteAccount != null) OnDeleteAccount(someAccount.TORVOVIADiskAccountID());
                                    }));
                    }
                }
            }
            catch (Exception e)
            {
                LogWriter.Instance.Write(e);
            }
        }

        public void AccountUpdated(string uuid, string sid, string domain, string surname, string name, string fathername, bool isPersonalCabinet)
        {
            try
            {
                if (!TORVOVIADiskAllowed)
                    return;

                // Logs only the SID length, never the SID itself.
                LogWriter.Instance.Write(string.Format("Аккаунт был обновлен. UUID: {0} - SID (длина в символах): {1} - DOMAIN: {2} - SURNAME: {3} - NAME: {4} - FATHERNAME: {5}", uuid, sid != null ? sid.Length.ToString() : "null", domain, surname, name, fathername));

                bool needToResume = false;
                // The key is built from UUID, domain and the personal-cabinet flag. An empty
                // result ends the call inside the lock.
                string torvoviaDiskAccountID = TORVOVIADiskAccountInfo.GetTORVOVIADiskAccountID(uuid, domain, isPersonalCabinet);

                using (new PerformanceLogger())
                {
                    lock (AccountsLockObject)
                    {
                        if (string.IsNullOrEmpty(torvoviaDiskAccountID))
                            return;

                        TORVOVIADiskAccountInfo existingAccount = Accounts.Find(c => c.TORVOVIADiskAccountID() == torvoviaDiskAccountID);
                        if (existingAccount != null)
                        {
                            // Updates SID, domain and names in place; a name change is reported
                            // through OnUpdateNameAccount.
                            var fullNameIsChanged = CheckUpdatedAccount(sid, domain, surname, name, fathername, existingAccount);
                            if (fullNameIsChanged)
                            {
                                fullNameIsChanged = false;
                                if (OnUpdateNameAccount != null) OnUpdateNameAccount(existingAccount);
                            }

                            // Raised for existing accounts as well as new ones, so subscribers
                            // refresh either way.
                            if (OnAddNewAccount != null) OnAddNewAccount(existingAccount.TORVOVIADiskAccountID());

                            // ReadSettings also replaces the Settings property with the object it
                            // has just read from storage.
                            TORVOVIADiskSettings localSaveSettings = ReadSettings();

                            if (localSaveSettings != null && localSaveSettings.GetAccounts() != null)
                            {
                                TORVOVIADiskAccountInfo savedAccount = localSaveSettings.GetAccounts().Find(c => c.TORVOVIADiskAccountID() == existingAccount.TORVOVIADiskAccountID() && !string.IsNullOrEmpty(c.UUID));
                                UpdateIconToSyncFolder();
                                // Resume only an account that, both on disk and in memory, is
                                // unpaused with a saved path, has a context and is not currently
                                // active, i.e. one that should be syncing but is not.
                                if (savedAccount != null
                                    && savedAccount.IsPaused == existingAccount.IsPaused
                                    && !savedAccount.IsPaused
                                    && !string.IsNullOrEmpty(savedAccount.SyncPath)
                                    && DicTORVOVIADiskAccountIDToSyncContexts.ContainsKey(existingAccount.TORVOVIADiskAccountID())
                                    &&
                                    DicTORVOVIADiskAccountIDToSyncContexts[existingAccount.TORVOVIADiskAccountID()] != null
                                    &&
                                    !SynchronizationContext.IsActiveSyncStatus(
                                        GetRealSyncStatus(existingAccount.TORVOVIADiskAccountID())))
                                {
                                    needToResume = true;
                                }
                            }
                        }
                        else // добавление нового
                        {
                            // Before Initialization no context is built; FillAllSyncContexts will
                            // create it after CheckAccounts merges this account with the saved
                            // ones.
                            var newAccount = new TORVOVIADiskAccountInfo(uuid, sid, domain, surname, name, fathername, isPersonalCabinet);
                            Accounts.Add(newAccount);
                            if (isInit) 
                                InitSyncContextForAccount(newAccount);

                            if (OnAddNewAccount != null) OnAddNewAccount(newAccount.TORVOVIADiskAccountID());
                        }

                        // Before Initialization nothing is saved, so CheckAccounts performs the
                        // first save.
                        if (isInit)
                        {
                            SaveSettings();
                            if (needToResume)
                            {
                                // needToSave is false because SaveSettings has just run; the
                                // lock-free variant is used because AccountsLockObject is already
                                // held.
                                ResumeAccountSyncWithoutLock(existingAccount.TORVOVIADiskAccountID(), false);    
                            }                            
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                LogWriter.Instance.Write(exception);
            }
        }

        /// <summary>
        /// The SID is always overwritten, even with null or empty. Domain and names change only
        /// when the new value is non-empty. Only name changes set the result. Example: FirstName
        /// "A" with name "B" gives true; name "" leaves "A" and gives false.
        /// </summary>
        private static bool CheckUpdatedAccount(string sid, string domain, string surname, string name, string fathername, TORVOVIADiskAccountInfo existingAccount)
        {
            var fullNameIsChanged = false;
            existingAccount.SID = sid;
            if (!string.IsNullOrEmpty(domain)) existingAccount.Domain = domain;
            if (!string.IsNullOrEmpty(name))
            {                
                fullNameIsChanged = existingAccount.FirstName != name || fullNameIsChanged;
                existingAccount.FirstName = name;
            }
            if (!string.IsNullOrEmpty(surname))
            {                
                fullNameIsChanged = existingAccount.LastName != surname || fullNameIsChanged;
                existingAccount.LastName = surname;
            }
            if (!string.IsNullOrEmpty(fathername))
            {                
                fullNameIsChanged = existingAccount.MiddleName != fathername || fullNameIsChanged;
                existingAccount.MiddleName = fathername;
            }
            return fullNameIsChanged;
        }

        #endregion
        #endregion

        #region delegates

        /// <summary>
        /// Set by BindTORVOVIADiskDelegates, so it stays null when the disk feature is not allowed.
        /// </summary>
        public String InstallID
        {
            get { return _InstallID; }
        }
       
        public NormeVio.DomainModel.Logic.InternetChecker internetChecker { get; set; }
        
        /// <summary>
        /// Starts as false, so the first open event from the checker is treated as a transition.
        /// </summary>
        public bool internetIsActive { get; set; }

        /// <summary>
        /// Делегат для вызова TShowSendToForm
        /// </summary>        
        private Delegate _showSendToForm;

        /// <summary>
        /// Делегат метода encodeString
        /// </summary>        
        Delegate _encodeString;

        /// <summary>
        /// Делегат метода decodeString
        /// </summary>        
        Delegate _decodeString;
        /// <summary>
        /// Делегат метода AddSystemMessage
        /// </summary>
        private Delegate _addSystemMessage;

        /// <summary>
        /// Делегат метода DeleteSystemMessage
        /// </summary>
        private Delegate _deleteSystemMessage;

        /// <summary>
        /// Делегат метода saveSettings
        /// </summary>        
        private Delegate _saveSettings;

        /// <summary>
        /// Делегат метода dispatcherSubscribe
        /// </summary>        
        private Delegate _dispatcherSubscribe;

        /// <summary>
        /// Делегат метода dispatcherGetExtension
        /// </summary>
        private Delegate _dispatcherGetExtension;

        /// <summary>
        /// Делегат метода dispatcherCallExtensionMethod
        /// </summary>
        private Delegate _dispatcherCallExtensionMethod;

        /// <summary>
        /// Делегат метода dispatcherReleaseExtension
        /// </summary>
        private Delegate _dispatcherReleaseExtension;

        /// <summary>
        /// Делегат метода setScreenshotHotkey
        /// </summary>
        private Delegate _setScreenshotHotkey;

        /// <summary>
        /// Делегат метода deleteScreenshotHotkey
        /// </summary>
        private Delegate _deleteScreenshotHotkey;

        /// <summary>
        /// Делегат метода updatePublicLinkStatus
        /// </summary>
        private Delegate _updatePublicLinkStatus;

        /// <summary>
        /// Делегат метода runPublicLinkStatus
        /// </summary>
        private Delegate _runPublicLinkStatus;
        #endregion delegates

        #region .ctor locals

        /// <summary>
        /// GUID установки
        /// </summary>
        String _InstallID;

        #endregion .ctor locals

        #region Context's methods

        #region  IGlobalContext interface members
        
        /// <summary>
        /// Must be set before InitSettings, because delegate binding and ReadSettings read it.
        /// </summary>
        public IApplicationController ApplicationController { get; set; }
        public bool TORVOVIADiskAllowed
        {
            get { return _TORVOVIADiskAllowed; }
        }

        /// <summary>
        /// Work runs on a background thread so the caller is not blocked. With a known account, the
        /// screenshot is saved into the account's screenshot folder and upload and share tasks are
        /// queued. Otherwise it is saved to a temp file and the clipboard.
        /// </summary>
        public void SaveScreenshotInTORVOVIADisk(string torvoviaDiskAccountID, string base64Img)
        {
            Thread saveScreenshotThread = new Thread(delegate()
            {
                SynchronizationContext synchronizationContext = null;
                if (DicTORVOVIADiskAccountIDToSyncContexts.TryGetValue(torvoviaDiskAccountID, out synchronizationContext)) 
                {
                    try
                    {
                        string screenshotAbsoluteDirPath = FilePathChecker.GetAbsolutePath(SysFolder.ScreenshotsFolder, synchronizationContext.SyncPath);
                        var createScreenshotDir = !LongPath.Directory.Exists(screenshotAbsoluteDirPath);
                        // An active context is indexing. Its local monitor then receives skipped
                        // events for the file and folder created here, because the upload is
                        // queued explicitly as tasks.
                        var indexing = SynchronizationContext.IsActiveSyncStatus(synchronizationContext.SyncStatus);
                        var screenshotRelativeDirPath = FileHelper.GetRelativePath(screenshotAbsoluteDirPath, synchronizationContext.SyncPath, false);
                        var screenshotFileName = ScreenshotHelper.GetFileName(base64Img);
                        //calculate skipped events
                        var skippedEvents = new List<FileMonitorEventArgs>(BaseSyncStrategy.GetSkippedEventsOnAddFile(screenshotRelativeDirPath, screenshotFileName));

                        // Skipped events are also added for the screenshot folder's own relative
                        // path and name, so creating that folder is ignored as well.
                        var tempRelativGuidView = FilePathChecker.GetRelativePath(SysFolder.ScreenshotsFolder); // получили относительный путь предыдущей папки
                        var tempGuidFolderName = FileHelper.GetNameOfFileOrFoderByPath(tempRelativGuidView);

                        skippedEvents.AddRange(new List<FileMonitorEventArgs>(BaseSyncStrategy.GetSkippedEventsOnAddFolder(tempRelativGuidView, tempGuidFolderName))); //добавляем обработки событий для папки, в которой лежит скриш

                        if (indexing) //skip events need while indexing
                        {
                            foreach (var skippedEvent in skippedEvents)
                            {
                                synchronizationContext.FileMonitors[FileMonitorType.Local].AddSkippedEvent(skippedEvent);
                            }  
                        }
                        
                        // Without a task controller, no file is written and no task is queued; the
                        // resume or cleanup below still runs.
                        if (synchronizationContext.SyncTaskContoller != null)
                        {
                            // The GUID returned by the host is later passed to the share task as
                            // FormGUID.
                            var tempGuid = Instance.RunPublicLinkStatus( screenshotFileName, false );
                            // Attaching nodes and registering tasks happen under InitTreeLock, so
                            // they do not interleave with the context building its tree.
                            lock (synchronizationContext.InitTreeLock)
                            {
                                var tasks = new List<SyncTask>();
                                // The folder task is added first, so the folder exists remotely
                                // before the file tasks that follow it in the list.
                                if (createScreenshotDir)
                                {
                                    FilePathChecker.CreateSysFolder(SysFolder.ScreenshotsFolder, synchronizationContext.SyncPath);
                                    LongPath.FileSystemInfo screenshotDir = LongPath.FileSystemInfo.GetFileInfo(FilePathChecker.GetAbsolutePath(SysFolder.ScreenshotsFolder, synchronizationContext.SyncPath));
                                    LSRTreeNode screenshotDirNode = synchronizationContext.AttachLocalFileObject(FilePathChecker.GetAbsolutePath(SysFolder.ScreenshotsFolder, synchronizationContext.SyncPath));
                                    LinkedNodes addFolderInRemoteSystemForPublicLink = new LinkedNodes { SyncTaskType = SyncTaskType.AddFolderInRemoteSystem };
                                    addFolderInRemoteSystemForPublicLink.Add(screenshotDirNode);
                                    SyncTask addFolderInRemoteSystemForPublicLinkTask = new SyncTask(SyncTaskBasePriority.AddFolder, new SingleNodeSyncStrategy(), synchronizationContext.LSRTree, addFolderInRemoteSystemForPublicLink);
                                    tasks.Add(addFolderInRemoteSystemForPublicLinkTask);
                                }
                                
                                var screenShotAbsPath = ScreenshotHelper.SaveScreenShot(screenshotAbsoluteDirPath, screenshotFileName, base64Img);
                                var screenShotLSR = synchronizationContext.AttachLocalFileObject(screenShotAbsPath);
                                LinkedNodes addFileInRemoteSystemForPublicLink = new LinkedNodes { SyncTaskType = SyncTaskType.AddFileInRemoteSystem };
                                LinkedNodes shareFileObjectForPublicLink = new LinkedNodes { SyncTaskType = SyncTaskType.ShareFileObject };
                                addFileInRemoteSystemForPublicLink.Add(screenShotLSR);
                                shareFileObjectForPublicLink.Add(screenShotLSR);

                                // Both file tasks refer to the same attached node: one uploads,
                                // the other shares.
                                SyncTask addFileInRemoteSystemForPublicLinkTask = new SyncTask(SyncTaskBasePriority.AddFile, new SingleNodeSyncStrategy(), synchronizationContext.LSRTree, addFileInRemoteSystemForPublicLink);

                                SyncTask shareFileObjectForPublicLinkTask = new SyncTask(SyncTaskBasePriority.ShareFileObject, new ShareFileObjectSyncStrategy(), synchronizationContext.LSRTree, shareFileObjectForPublicLink);

                                //showing notifications about public links should be enabled only for the last one of high priority sync tasks
                                shareFileObjectForPublicLinkTask.SetAdditionalParameter(SyncTaskAdditionalParameters.NotificationAllowed, true);                                
                                shareFileObjectForPublicLinkTask.SetAdditionalParameter(SyncTaskAdditionalParameters.NeedToUploadInTORVOVIABuffer, true);
                                shareFileObjectForPublicLinkTask.SetAdditionalParameter(SyncTaskAdditionalParameters.FormGUID, tempGuid);
                                // Notifications are switched off on every already queued
                                // high-priority task before the new ones are added, so only this
                                // share task shows its notice.
                                synchronizationContext.SyncTaskContoller.ReplaceAdditionalParameterForAllHighPriorityTasks(SyncTaskAdditionalParameters.NotificationAllowed, false);                                
                                tasks.Add(addFileInRemoteSystemForPublicLinkTask);
                                tasks.Add(shareFileObjectForPublicLinkTask);
                                synchronizationContext.SyncTaskContoller.RegisterHighPrioritySyncTasks(tasks);
                            }
                        }
                        
                        // An inactive context gets a queued resume so the new tasks are processed.
                        // An active one only has its skipped events removed again.
                        if (!indexing)
                        {
                            ResumeAccountSync(torvoviaDiskAccountID);
                        }
                        else
                        {
                            foreach (var skippedEvent in skippedEvents)
                            {
                                synchronizationContext.FileMonitors[FileMonitorType.Local].RemoveSkippedEvent(skippedEvent);
                            }  
                        }
                    }
                    catch(Exception ex)
                    {
                        LogWriter.Instance.Write(ex);
                    }
                }
                else // save screenshot only to Clipboard
                {
                    try
                    {
                        // Status code 3 is reported below with the GUID obtained for this temp
                        // file.
                        string fileName = ScreenshotHelper.GetTempFileName(base64Img);
                        ScreenshotHelper.SaveScreenShotToClipboard(Path.GetTempPath(), fileName, base64Img);
                        var tempGuid = Instance.RunPublicLinkStatus(fileName,false);
                        Instance.UpdatePublicLinkStatus(3, fileName, tempGuid);

                    }
                    catch (Exception ex)
                    {
                        LogWriter.Instance.Write(ex);
                    }
                }
            });
            // The clipboard needs a single-threaded apartment, so STA is set when no account ID
            // was given. It has to be set before Start.
            if (string.IsNullOrEmpty(torvoviaDiskAccountID))
            {
                saveScreenshotThread.SetApartmentState(ApartmentState.STA);
            }
            saveScreenshotThread.IsBackground = true;
            saveScreenshotThread.Start();
        }

        /// <summary>
        /// The first registration wins: a duplicate key returns false and leaves the existing
        /// handler in place. The lock is shared with the Instance getter.
        /// </summary>
        public bool RegisterInvokeMethod(string event_type, BaseInvokeMethod invokeMethod)
        {
            lock (_lock)
            {
                if (DicMethodNameToInvokeMethod.ContainsKey(event_type))
                    return false;

                DicMethodNameToInvokeMethod[event_type] = invokeMethod;
                return true;
            }
        }

        /// <summary>
        /// Returns null when no handler is registered or when it throws. Only a thread abort
        /// escapes to the caller.
        /// </summary>
        public object InvokeMethod(string event_type, JsonObject event_info)
        {
            BaseInvokeMethod method = GetInvokeMethod(event_type.ToLower());
            try
            {
                if (method != null)
                {
                    return method.Execute(event_type, event_info);     
                }                
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
            }
            return null;
        }

        #endregion

        #region Plugin.IMessageContext

        /// <summary>
        /// Each forwarder below throws ArgumentNullException when its delegate was never bound, and
        /// calls the host through DynamicInvoke. Argument types are therefore checked only at run
        /// time, and exceptions from the host arrive wrapped in TargetInvocationException.
        /// </summary>
        public Plugin.TORVOVIAObject DispatcherGetExtension(string name, string version, JsonObject Params)
        {
            if (_dispatcherGetExtension == null)
                throw new ArgumentNullException("_dispatcherGetExtension не должен быть null. Не произошла начальная инициализация");

            // The host's return value is cast directly, so a different type raises
            // InvalidCastException.
            return (Plugin.TORVOVIAObject)_dispatcherGetExtension.DynamicInvoke(name, version, Params);
        }

        public void DispatcherReleaseExtension(Plugin.TORVOVIAObject extension)
        { 
            if (_dispatcherReleaseExtension == null)
                throw new ArgumentNullException("_dispatcherReleaseExtension не должен быть null. Не произошла начальная инициализация");

            _dispatcherReleaseExtension.DynamicInvoke(extension);
        }

        /// <summary>
        /// Bound on every path by BindScreenshotDelegates, so this works even when the disk feature
        /// is not allowed.
        /// </summary>
        public void SetScreenshotHotkey(ModifierKeys modifier, System.Windows.Forms.Keys key, ScreenTypes screenType)
        {
            if (_setScreenshotHotkey == null)
                throw new ArgumentNullException("_setScreenshotHotkey не должен быть null. Не произошла начальная инициализация");

            _setScreenshotHotkey.DynamicInvoke(modifier, key, screenType);
        }

        public void DeleteScreenshotHotkey(ScreenTypes screenType)
        {
            if (_deleteScreenshotHotkey == null)
                throw new ArgumentNullException("_setScreenshotHotkey не должен быть null. Не произошла начальная инициализация");

            _deleteScreenshotHotkey.DynamicInvoke(screenType);
        }

        public void UpdatePublicLinkStatus(int type, string filename, string guid)
        {
            if (_updatePublicLinkStatus == null)
                throw new ArgumentNullException("_updatePublicLinkStatus не должен быть null. Не произошла начальная инициализация");

            _updatePublicLinkStatus.DynamicInvoke(type, filename, guid);
        }

        /// <summary>
        /// Returns the GUID string that SaveScreenshotInTORVOVIADisk attaches to share tasks and
        /// passes back to UpdatePublicLinkStatus.
        /// </summary>
        public string RunPublicLinkStatus(string fileName, bool isFolder)
        {
            if (_runPublicLinkStatus == null)
                throw new ArgumentNullException("_runPublicLinkStatus не должен быть null. Не произошла начальная инициализация");

            return (string)_runPublicLinkStatus.DynamicInvoke(fileName, isFolder);
        }       

        public void DispatcherSubscribe(string eventType, Plugin.AcceptEventHandler acceptEventHandler)
        {
            if (_dispatcherSubscribe == null)
                throw new ArgumentNullException("_dispatcherSubscribe не должен быть null. Не произошла начальная инициализация");

            _dispatcherSubscribe.DynamicInvoke(eventType, acceptEventHandler);
        }

        public object DispatcherCallExtensionMethod(Plugin.TORVOVIAObject extension, string method, params object[] args)
        {
            if (_dispatcherCallExtensionMethod == null)
                throw new ArgumentNullException("_dispatcherCallExtensionMethod не должен быть null. Не произошла начальная инициализация");

            return _dispatcherCallExtensionMethod.DynamicInvoke(extension, method, args);
        }

        public string EncodeString(string data)
        {
            if (_encodeString == null)
                throw new ArgumentNullException("_encodeString не должен быть null. Не произошла начальная инициализация");

            return (string)_encodeString.DynamicInvoke(data);
        }

        public void ShowSendToForm(JsonObject eventInfo)
        {
            if (eventInfo == null)
                throw new ArgumentNullException("eventInfo не должен быть null. Не произошла начальная инициализация");

            _showSendToForm.DynamicInvoke(eventInfo);
        }

        public string DecodeString(string data)
        {
            if (_decodeString == null)
                throw new ArgumentNullException("_decodeString не должен быть null. Не произошла начальная инициализация");

            return (string)_decodeString.DynamicInvoke(data);
        }

        /// <summary>
        /// The subType acts as the message key, for example the per-account crash-sync subtype
        /// built in InitSyncContextForAccount or the internet on/off subtypes.
        /// </summary>
        public void AddSystemMessage(String message, String link, Notifications.NotificationType nType, String subType)
        {
            if (_addSystemMessage == null)
                throw new ArgumentNullException("_addSystemMessage не должен быть null. Не произошла начальная инициализация");

            _addSystemMessage.DynamicInvoke(message, link, nType, subType);
        }

        /// <summary>
        /// Builds a NotificationID with an empty AccountID and the system-error type, so the
        /// subType must match the one passed to AddSystemMessage.
        /// </summary>
        public void DeleteSystemErrorMessage(String subType)
        {
            if (_deleteSystemMessage == null)
                throw new ArgumentNullException("_deleteSystemMessage не должен быть null. Не произошла начальная инициализация");

            var notification = new Notifications.NotificationID(new Lib.AccountID(), Notifications.NotificationType.SystemErrorMessage, subType, string.Empty);
            _deleteSystemMessage.DynamicInvoke(notification);
        }

        /// <summary>
        /// Calls the host's save operation with no arguments and returns its result as bool.
        /// </summary>
        public bool SaveSettings(bool reRead)
        {
            if (_saveSettings == null)
                throw new ArgumentNullException("_saveSettings не должен быть null. Не произошла начальная инициализация");

            return (bool)_saveSettings.DynamicInvoke();
        }

        #endregion Plugin.IMessageContext

        #region private methods

        /// <summary>
        /// Merges the paths already in the common file with the current accounts' paths. It keeps
        /// only paths that still contain a ".TORVOVIADisk" folder, removes duplicates, and writes
        /// them as ";path;" entries.
        /// </summary>
        private void FillSyncPathCommonFile(List<TORVOVIADiskAccountInfo> Accounts)
        {
            try
            {
                // Starts from the paths already in the common file and appends each account's
                // non-empty path, so folders of other processes or earlier runs are kept.
                List<string> allPaths = new List<string>(QuadeBex.BaseIconOverlayHandler.GetSyncPathsFromCommonFile());
                foreach (var account in Accounts)
                {
                    if (!string.IsNullOrEmpty(account.SyncPath))
                    {
                        allPaths.Add(account.SyncPath);
                    }
                }

                // With nothing to merge, the file is left as it is rather than emptied.
                if (allPaths.Count == 0) return;

                StringBuilder strBuilder = new StringBuilder("");

                List<string> newPaths = new List<string>();

                // Walks backwards so RemoveAt does not shift unvisited items. Example: [C:\A,
                // C:\B, C:\A], all with the marker folder, gives newPaths [C:\A, C:\B] and the
                // text ";C:\A;;C:\B;". If no path has the marker, an empty file is written.
                for (int i = allPaths.Count - 1; i >= 0; i--)
                {
                    var curPath = allPaths[i];
                    if (!Directory.Exists(string.Format("{0}\\.TORVOVIADisk", curPath)))
                    {
                        allPaths.RemoveAt(i);
                    }
                    else if (!newPaths.Contains(curPath))
                    {
                        newPaths.Add(curPath);
                    }
                }

                newPaths.ForEach((string c) => { strBuilder.Append(string.Format("{0}{1}{0}", ';', c)); });

                // The target folder is created first because WriteAllText does not create
                // directories.
                if (!Directory.Exists(QuadeBex.BaseIconOverlayHandler.DefaultPath))
                    Directory.CreateDirectory(QuadeBex.BaseIconOverlayHandler.DefaultPath);

                parameterizedLock.RunWithLock(
                    SharedMemoryHelper.MainLockKey,
                    () => File.WriteAllText(BaseIconOverlayHandler.PathToFileWithSyncFolders, strBuilder.ToString()));
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
            }
        }

        private void FillSharedMemory(List<TORVOVIADiskAccountInfo> Accounts)
        {
            try
            {
                // Lists only running accounts (not paused, with a path) as ";path|mapName;". The
                // map name comes from the template and the MD5 hash of the account ID, so each
                // account's name stays the same between runs.
                parameterizedLock.RunWithLock(SharedMemoryHelper.MainLockKey, () => //блок
                {
                    StringBuilder strBuilder = new StringBuilder("");
                    String sid_md5;
                    foreach (var account in Accounts)
                    {
                        if (!account.IsPaused && !string.IsNullOrEmpty(account.SyncPath))
                        {
                            sid_md5 = BaseIconOverlayHandler.GetMd5HashOfString(account.TORVOVIADiskAccountID());
                            strBuilder.Append(
                                string.Format(";{0}|{1};", account.SyncPath,
                                              string.Format(SharedMemoryHelper.UserFileMapNameTemplate, sid_md5)));
                        }
                    }

                    byte[] inputBytes = EncodeHelper.GetBytesFromUnicodeString(strBuilder.ToString());

                    // A zeroed buffer of 10,485,760 bytes (10 MiB) is written in one piece, so the
                    // previous content past the new entries is cleared. Input longer than that
                    // makes Array.Copy throw, and the outer catch logs it.
                    byte[] newBytes = new byte[10485760]; //новый массив с размерами вместимости ФМ
                    Array.Copy(inputBytes, 0, newBytes, 0, inputBytes.Length);

                    SharedMemoryHelper.WriteBytesOfSharedMemoryAtOnce(SharedMemoryHelper.CommonFileMapName, newBytes, ref fileMapHandler);
                });
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
            }
        }

        /// <summary>
        /// Overwrites the map with zeros before closing the handle, so readers of the map find no
        /// folder entries.
        /// </summary>
        private void CloseSharedMemory()
        {
            try
            {
                parameterizedLock.RunWithLock(SharedMemoryHelper.MainLockKey, () => 
                {
                    SharedMemoryHelper.WriteBytesOfSharedMemoryAtOnce(SharedMemoryHelper.CommonFileMapName, new byte[10485760], ref fileMapHandler);
                    SharedMemoryHelper.CloseHandle(fileMapHandler);
                });
            }
            catch(Exception ex)
            {
                LogWriter.Instance.Write(ex);
            } 
        }

        /// <summary>
        /// Registers the built-in handlers under their lower-cased method names; only called when
        /// the disk feature is allowed.
        /// </summary>
        private void RegisterDefaultInvokedMethods()
        {
            List<BaseInvokeMethod> methodList = new List<BaseInvokeMethod>{
                                                        new CheckSyncFileObject(), 
                                                        new OpenFileObjectInBrowser(), 
                                                        new ShareFileObject(),
                                                        new OpenSendToForm()
                                                    };

            foreach (var method in methodList)
            {
                RegisterInvokeMethod(method.GetMethodName().ToLower(), method);
            }
        }

        private BaseInvokeMethod GetInvokeMethod(string event_type)
        {
            lock (_lock)
            {
                if (DicMethodNameToInvokeMethod.ContainsKey(event_type))
                    return DicMethodNameToInvokeMethod[event_type];
                return null;
            }
        }

        /// <summary>
        /// Merges the saved accounts with those AccountUpdated added before Initialization, drops
        /// duplicates and accounts without a UUID, and saves the result at once. Settings is
        /// assumed non-null here.
        /// </summary>
        private void CheckAccounts()
        {
            lock (AccountsLockObject)
            {
                if (Settings != null && Settings.SettingsAccounts != null)
                {
                    Accounts = _mergeAccounts(Settings.GetAccounts(), Accounts);
                }
                _filterAccounts();
                Settings.SetAccounts(Accounts);
                _SettingsController.SaveSettings(Settings);
            }           
        }

        /// <summary>
        /// Удаление дубликатов аккаунтов по ключу torvoviaDiskAccountID
        /// и аккаунтов без UUID, остаётся первый найденный аккаунт
        /// </summary>
        private void _filterAccounts()
        {
            // Keyed by account ID: the first account with a UUID is kept for each ID. Example: [X,
            // X again, Y without UUID] becomes [X].
            Dictionary<string, TORVOVIADiskAccountInfo> dictAccounts = new Dictionary<string, TORVOVIADiskAccountInfo>();

            foreach (var account in Accounts)
            {
                if (!string.IsNullOrEmpty(account.UUID) && !dictAccounts.ContainsKey(account.TORVOVIADiskAccountID()))
                {
                    dictAccounts.Add(account.TORVOVIADiskAccountID(), account);
                }
            }
            Accounts.Clear();
            foreach (string key in dictAccounts.Keys)
            {
                Accounts.Add(dictAccounts[key]);
            }
        }

        /// <summary>
        /// выполняет слияние списков oldSaved и newAccounts,
        /// при наличии в oldSaved аккаунта с torvoviaDiskAccountID как в newAccounts у него обновляются домен и SID,
        /// если новые значения не пусты, иначе аккаунт добавляется в oldSaved
        /// </summary>
        private List<TORVOVIADiskAccountInfo> _mergeAccounts(List<TORVOVIADiskAccountInfo> oldSaved, List<TORVOVIADiskAccountInfo> newAccounts)
        {
            // The saved list is the base and is changed in place. A matching account gets the
            // incoming domain and SID only when they are non-empty, and an unknown account is
            // appended.
            foreach (var newAccount in newAccounts)
            {
                TORVOVIADiskAccountInfo existedAccount = oldSaved.Find(c => c.TORVOVIADiskAccountID() == newAccount.TORVOVIADiskAccountID());
                if (existedAccount != null)
                {
                    existedAccount.Domain = !string.IsNullOrEmpty(newAccount.Domain) ? newAccount.Domain : existedAccount.Domain;
                    existedAccount.SID = !string.IsNullOrEmpty(newAccount.SID) ? newAccount.SID: existedAccount.SID;
                }
                else
                {
                    oldSaved.Add(newAccount);
                }
            }

            return oldSaved;
        }

        private ISettingsController _SettingsController
        {
            get;
            set;
        }

        private void FillAllSyncContexts(List<TORVOVIADiskAccountInfo> Accounts)
        {
            foreach (var account in Accounts)
            {
                InitSyncContextForAccount(account);
            }
        }

        /// <summary>
        /// Replaces any existing context for the same key.
        /// </summary>
        private void InitSyncContextForAccount(TORVOVIADiskAccountInfo newAccount)
        {
            var mustSync = false;
            var key = newAccount.TORVOVIADiskAccountID();
            DicTORVOVIADiskAccountIDToSyncContexts[key] = new SynchronizationContext(newAccount, Settings.GetGlobalSettings(), out mustSync);
            if (!newAccount.IsPaused && !string.IsNullOrEmpty(newAccount.SyncPath))
            {
                if (mustSync)
                {
                    DicTORVOVIADiskAccountIDToSyncContexts[key].Run(); //запускаем только если не бьются id
                }
            }
            // Each account's crash notice uses its own subtype containing the account ID, so
            // notices of different accounts stay separate. The user label is the full name when it
            // is valid, otherwise the domain/user string.
            DicTORVOVIADiskAccountIDToSyncContexts[key].SynchronizationCrashed += (_obj, _info) =>
            {
                TORVOVIADiskAccountInfo _account = GetAccountByTORVOVIADiskAccoutID(_info.TORVOVIADiskAccountID);

                if (_account.FullNameIsValid())
                    AddSystemMessage(_account.GetFullName() + " " + _info.UserFriendlyMessage, "", Notifications.NotificationType.SystemErrorMessage, string.Format("TorvoviaDisk: crash sync {0}", _info.TORVOVIADiskAccountID));
                else
                    AddSystemMessage(_account.GetDomainUserString() + " " + _info.UserFriendlyMessage, "", Notifications.NotificationType.SystemErrorMessage, string.Format("TorvoviaDisk: crash sync {0}", _info.TORVOVIADiskAccountID));
            };
        }

        /// <summary>
        /// Resolves the settings controller on first use. A null read becomes empty settings, and
        /// the result replaces Settings. Returns null only when there is no controller.
        /// </summary>
        private TORVOVIADiskSettings ReadSettings(bool readAccounts = true)
        {
            _SettingsController = _SettingsController ?? ApplicationController.GetInstance<ISettingsController>();

            if (_SettingsController != null)
            {
                var res = _SettingsController.ReadSettings(readAccounts) ?? new TORVOVIADiskSettings();

                Settings = res;

                return res;
            }

            return null;
        }

        /// <summary>
        /// InitSettings passes ApplicationController as appController, so the parameter and the
        /// property are the same controller here.
        /// </summary>
        private void BindTORVOVIADiskDelegates(IApplicationController appController, String installID)
        {           
            _InstallID = installID;
            
            _encodeString = appController.GetOperation("encode");
            _decodeString = appController.GetOperation("decode");
            _dispatcherSubscribe = appController.GetOperation("dispatcher->subscribe");
            _dispatcherReleaseExtension = appController.GetOperation("dispatcher->releaseextension");
            _dispatcherGetExtension = appController.GetOperation("dispatcher->getextension");
            _dispatcherCallExtensionMethod = appController.GetOperation("dispatcher->сallextensionmethod");
            _updatePublicLinkStatus = ApplicationController.GetOperation("guigateway->updatepubliclink");
            _runPublicLinkStatus = ApplicationController.GetOperation("guigateway->runpubliclink");
            _showSendToForm = ApplicationController.GetOperation("showsendtoform");
        }

        /// <summary>
        /// Bound on every path, before the allowed check, because hotkeys, messages and the host
        /// save must work without the disk feature.
        /// </summary>
        private void BindScreenshotDelegates(IApplicationController appController, String installID)
        {           
            _saveSettings = appController.GetOperation("savesettings");
            _addSystemMessage = appController.GetOperation("showmessage");
            _deleteSystemMessage = appController.GetOperation("deletemessage");
            _setScreenshotHotkey = ApplicationController.GetOperation("guigateway->setscreenshothotkey");
            _deleteScreenshotHotkey = ApplicationController.GetOperation("guigateway->deletescreenshothotkey");
        }

        private void InitSettings(GlobalSettings globalSettings, string installID, bool TORVOVIADiskAllowed)
        {
            BindScreenshotDelegates(ApplicationController, installID); // не зависит ни от чего, потому должно работать во всяком случае, независимо чем обусловлена инициализация               

            _TORVOVIADiskAllowed = TORVOVIADiskAllowed;
            if (_TORVOVIADiskAllowed)
            {
                BindTORVOVIADiskDelegates(ApplicationController, installID);
                RegisterDefaultInvokedMethods();
            }

            // Accounts are read only when the disk feature is allowed.
            Settings = ReadSettings(_TORVOVIADiskAllowed);

            if (Settings != null && _TORVOVIADiskAllowed)
            {
                // The host's global settings are wrapped and stored before any context is built,
                // because InitSyncContextForAccount passes Settings.GetGlobalSettings() to each
                // new context.
                var diskGlobalSettings = new TORVOVIADiskGlobalSettings(globalSettings);
                Settings.SetGlobalSettings(diskGlobalSettings);

                // Subscribed only when the disk feature is allowed. Reacts only to accounts in the
                // list whose full name is valid. If a link named after the domain/user string
                // exists, it is renamed: to the default name when exactly one account has a sync
                // path, otherwise to the account's full name.
                OnUpdateNameAccount += (_object) =>
                {
                    if (Accounts.Contains(_object))
                    {
                        List<TORVOVIADiskAccountInfo> accounts = Accounts.FindAll(x => !string.IsNullOrEmpty(x.SyncPath));
                        if (_object.FullNameIsValid()) //произошло обновление данных юзера, пересчитываем LinkNameName
                        {
                            IconHelper.Language language = IconHelper.Language.Undefined;
                            if (IconHelper.IsExists(accounts.Count == 1, _object.GetDomainUserString(), out language))//если ярлык с таким именем уже есть - то коллизия
                            {
                                if (accounts.Count == 1) //синхронизируется только 1 юзер, присваиваем ему всегда Product
                                {
                                    if (accounts.Count != 0)
                                    {
                                        IconHelper.RenameLNK(_object.GetDomainUserString(), "СБИС.Диск", _object.UUID); // переименовываем
                                    }
                                }
                                else
                                {
                                    IconHelper.RenameLNK(_object.GetDomainUserString(), _object.GetFullName(), _object.UUID); // переименовываем
                                }
                            }
                        }
                    }
                };
            }
        }

        #endregion

        #endregion
    }
}
