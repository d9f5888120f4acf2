/*
 * Runs one account's two-way sync between a local folder and the remote store, built around an
 * LSRTree whose nodes carry Local, Remote and Sync values for each path. The constructor calls
 * Init, which opens the repository, takes the folder lock, sets up shared memory for the shell
 * extension, and creates the providers, file monitors, task controller and event gluer. Run starts
 * a background thread whose loop glues monitor events into the tree, resolves conflicts, hands
 * tasks to executors, saves state, may rebuild the tree, and then sleeps. The file monitors feed
 * that loop by passing their events to the gluer. The loop ends when _exitFromMainThread is set,
 * either by StopSynchronization or by HaltSync, which marks the sync Crashed and schedules a Run
 * retry ten minutes later.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.LongPath;
using System.Linq;
using System.Threading;
using QuadeBex;
using NormeVio.Common;
using NormeVio.DomainModel.Contracts;
using NormeVio.DomainModel.Data;
using NormeVio.DomainModel.Logic;
using NormeVio.DomainModel.Logic.Common;
using NormeVio.DomainModel.Logic.SyncTaskExecutors;
using NormeVio.DomainModel.Models.Common;
using FileSystemInfo = System.IO.LongPath.FileSystemInfo;

namespace NormeVio.DomainModel.Models
{
    /// <summary>
    /// Контекст синхронизации
    /// </summary>
    public class SynchronizationContext
    {
        /// <summary>
        /// Account settings for the synced folder. SyncPath, identity fields and the quota flag are
        /// read from them. InitializeLSRTree and ForgetAboutSync write UsedSpaceSize, and
        /// ForgetAboutSync clears SyncPath to an empty string.
        /// </summary>
        private TORVOVIADiskAccountInfo _accountSettings;
        /// <summary>
        /// Global settings passed to providers, monitors and the task environment; CountOfExecutors
        /// is compared with the crashed-executor count in MakeSynchronizationOfNodes.
        /// </summary>
        private TORVOVIADiskGlobalSettings _globalSettings;

        /// <summary>
        /// Replaced on every InitDB call. Holds the sync info row, stored metadata, last-sync
        /// objects, black/white list items and chunked-file records. Most callers turn a
        /// TORVOVIADiskRepositoryException from it into HaltSync.
        /// </summary>
        private LastSyncRepository _syncRepository;

        /// <summary>
        /// Признак того, что поток синхронизации вышел из цикла синхронизации
        /// </summary>
        private bool _exitFromMainThread;

        /// <summary>
        /// Set to true only when Init runs to its end. HaltSync sets it back to false, including
        /// the halt raised by a failed folder lock, so the next RunSynchronization does a full Init
        /// again. The constructor reports it through its out parameter.
        /// </summary>
        private bool isInit;
        
        /// <summary>
        /// Quota flag seen on the previous CheckQuota call, kept so that the warning is raised once
        /// per change from not exceeded to exceeded.
        /// </summary>
        private bool _prevIsQuotaExceeded;
        
        /// <summary>
        /// Metadata cache shared with the providers and executors. InitDB points it at the account
        /// database, ReadCachedData loads it, and SaveCachedFileMetaData trims it and writes it
        /// back.
        /// </summary>
        private CacheFileMetaDataController _cacheFileMetaDataController = new CacheFileMetaDataController();

        /// <summary>
        /// Guards the tree while it is saved, glued, checked and summarized. A Full rebuild passes
        /// it to the new LSRTree.
        /// </summary>
        private object _syncRoot = new object();
        /// <summary>
        /// Serializes Run calls and the creation and disposal of the icon overlay timer.
        /// </summary>
        private object _runLock = new object();
        /// <summary>
        /// Status held before the latest assignment to SyncStatus, even when that assignment did
        /// not change the value; AssignSyncTasks reads it to detect the first pass that lands in
        /// Complete or Error.
        /// </summary>
        private SyncStatus _prevSyncStatus = SyncStatus.Stopped;
        private SyncStatus _syncStatus = SyncStatus.Stopped;
        /// <summary>
        /// Receives the nodes of each assigned task, turns failing nodes into broken nodes with
        /// error messages in CheckTree, and is cleared on halt, stop and rebuild.
        /// </summary>
        private CrashedNodesInspector _crashedNodesInspector = new CrashedNodesInspector();
        /// <summary>
        /// Last summary built by GetSyncSummaryInfo; a clone of it is returned whenever the locks
        /// cannot be taken in time.
        /// </summary>
        private SyncSummaryInfo _syncSummaryInfo;

        /// <summary>
        /// One-shot timer that HaltSync creates to call Run(object) after ten minutes.
        /// </summary>
        private System.Threading.Timer _RestartTimer;
        /// <summary>
        /// One-shot timer that fires RefreshIcons 3100 ms after it is created; RefreshIcons
        /// disposes it, so at most one refresh is pending at a time.
        /// </summary>
        private System.Threading.Timer _IconOverlayTimer;
        /// <summary>
        /// Created in the constructor before Init, because InitIconOverlayTimer can be reached from
        /// Init through HaltSync.
        /// </summary>
        private System.Threading.TimerCallback _IconOverlayTimerCallback;

        /// <summary>
        /// Callback for the restart timer, pointing at the private Run(object) overload.
        /// </summary>
        private System.Threading.TimerCallback _RestartTimerCallback;

        /// <summary>
        /// True while InitializeLSRTree is rebuilding the tree; GetSyncSummaryInfo does not touch
        /// the tree and StopSynchronization does not wait for the thread while it is set.
        /// </summary>
        private bool TreeInitialization = false;
        /// <summary>
        /// True while FindAndResolveConflicts holds _syncRoot; StopSynchronization then aborts the
        /// thread without the 200 ms join.
        /// </summary>
        private bool ResolvingConflicts = false;

        #region Доступные для GUI-части свойства
        
        /// <summary>
        /// Serializes InitializeLSRTree, so two rebuilds never interleave.
        /// </summary>
        public object InitTreeLock = new object();
        /// <summary>
        /// Built from the stored black/white list items by InitFilePathChecker and handed to
        /// providers and monitors when they are initialized.
        /// </summary>
        public FilePathChecker FilePathChecker { get; set; }
        /// <summary>
        /// Tree LastChangeDate recorded after the last conflict pass; NeedToSyncNodes skips
        /// conflict search while the tree still carries this same value.
        /// </summary>
        public DateTime PrevValueOfLSRTreeLastChangeDate { get; set; }

        /// <summary>
        /// Имя файла-маппинга общей памяти, используемого для расширения оболочки.
        /// Для каждого пользователя имя свое, т.к. каждый пользователь может синхронизироваться в своей папке.
        /// </summary>
        public string UserFileMapName = "";

        /// <summary>
        /// Хэндл файла-маппинга в Windows объектах, содержащих информацию о состоянии синхронизации для расширения оболочки.
        /// </summary>
        public IntPtr SharedMemoryFileHandler;

        /// <summary>
        /// Поток, в котором осуществляется синхронизация
        /// </summary>
        public Thread MainThread;

        /// <summary>
        /// Список мониторов процессов, каждый из которых отвечает за получение информации об изменениях
        /// файлов на клиенте.
        /// </summary>
        public Dictionary<FileMonitorType, IFileMonitor> FileMonitors = new Dictionary<FileMonitorType, IFileMonitor>();

        /// <summary>
        /// Провайдер синхронизации. Каждый из которых отвечает за синхронизацию(добавление, удаление.....) определенного
        /// типа файла.
        /// </summary>
        public Dictionary<SyncProviderType, ISyncProvider> SyncProviders = new Dictionary<SyncProviderType,ISyncProvider>();
 
        /// <summary>
        /// Дерево синхронизации. В его узлах хранится вся информация о синхронизации, а так же метаданные файлов
        /// на клиенте и сервере, чтобы сравнить эти данные и синхронизировать данные.
        /// </summary>
        public LSRTree LSRTree;

        /// <summary>
        /// Контроллер конфликтов, инициализируется разработчиком определенной системы.
        /// </summary>
        public IConflictResolver ConflictResolver;

        /// <summary>
        /// Контроллер задач синхронизации. Содержит множество исполнителей, которые занимаются синхронизацией
        /// определенных объектов дерева синхронизации.
        /// </summary>
        public SyncTaskController SyncTaskContoller;

        /// <summary>
        /// Дата, когда было последнее сохранение дерева синхронизации в базу.
        /// </summary>
        public DateTime DateOfLastSave = DateTime.UtcNow;

        /// <summary>
        /// Earliest UTC time at which an OnlyLocal rebuild may run; TryReInitLSRTree defers such a
        /// rebuild until it passes. Example: set at t=0 s it holds t=10 s; if events are glued at
        /// t=5 s, FindAndResolveConflicts moves it to t=15 s. A status change, Init and
        /// InitializeLSRTree reset it to null.
        /// </summary>
        public DateTime? DateTimeOfLocalReInit = null;

        /// <summary>
        /// Отвечает за склеивание событий в дерево синхронизации. В зависимости от настроек синхронизации, зависит от
        /// того, как будет проходить сборка синхронизации(в зв, в зп)
        /// </summary>
        public IEventGluer EventGluer { get; set; }


        /// <summary>
        /// Событие исключения, выбрасывается при выявлении различных ошибок, например, отсутсвие доступа к серверу,
        /// неверный логин/пароль, запрет на использование метода,
        /// </summary>
        public event EventHandler<AlertInfo> SynchronizationCrashed;

        /// <summary>
        /// Локальный мьютекс, построенный на файле, для контроля того, что с папкой работает только один процесс
        /// </summary>
        public FileLock FileLock { get; set; }

        /// <summary>
        /// Синхронизируемый домен.
        /// </summary>
        public string Domain
        {
            // Returns null both when settings are missing and when the domain is empty, so callers
            // never receive an empty string; a NullReferenceException is logged and also mapped to
            // null.
            get
            {
                try
                {
                    return _accountSettings != null && !String.IsNullOrEmpty(_accountSettings.Domain)
                               ? _accountSettings.Domain
                               : null; 
                }
                catch (NullReferenceException ex)
                {
                    LogWriter.Instance.Write(ex);
                    return null;
                }
            }
        }


        /// <summary>
        /// Корневая директория, в которой будет синхронизироваться пользователь
        /// </summary>
        public string SyncPath
        {
            // Same rule as Domain: an empty SyncPath, such as the one left by ForgetAboutSync,
            // reads as null.
            get
            {
                try
                {
                    return _accountSettings != null && !String.IsNullOrEmpty(_accountSettings.SyncPath)
                               ? _accountSettings.SyncPath
                               : null;
                }
                catch (NullReferenceException ex)
                {
                    LogWriter.Instance.Write(ex);
                    return null; }
            }
        }

        /// <summary>
        /// Состояние синхронизации. От него зависит то, как будет выглядеть иконка на рабочем столе и в трее.
        /// </summary>
        public SyncStatus SyncStatus
        {
            get { return _syncStatus; }
            // Every assignment copies the old value into _prevSyncStatus first, even when the
            // value is unchanged. Example: assigning Complete twice leaves _prevSyncStatus equal
            // to Complete after the second call, which AssignSyncTasks relies on. Only a real
            // change resets DateTimeOfLocalReInit, logs the change and notifies the global
            // context.
            set
            {
                _prevSyncStatus = _syncStatus;
                VisibleSyncStatus = _syncStatus = value;

                if (_prevSyncStatus != _syncStatus)
                {
                    DateTimeOfLocalReInit = null;
                    LogWriter.Instance.Write(String.Format("SyncStatus изменился с '{0}' на '{1}'",
                                                           _prevSyncStatus.ToString(),  _syncStatus.ToString()),
                                             LogType.Performance);

                    // Needs _accountSettings to be set; the global context is told which account
                    // changed status so it can update the shared indicators.
                    TORVOVIAPluginGlobalContext.Instance.ChangeSyncStatus(_accountSettings.TORVOVIADiskAccountID());
                }
            }
        }

        /// <summary>
        /// Public copy of the status, updated by every assignment to SyncStatus.
        /// </summary>
        public SyncStatus VisibleSyncStatus = SyncStatus.Stopped;

        #endregion

        #region Конструкторы/деструкторы

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="accountSettings">Параметры аккаунта</param>
        /// <param name="globalSettings">глобальные настройки</param>
        public SynchronizationContext(TORVOVIADiskAccountInfo accountSettings, TORVOVIADiskGlobalSettings globalSettings, out bool isOk)
        {
            // The callback must exist before Init, since a failed folder lock inside Init reaches
            // HaltSync and from there InitIconOverlayTimer.
            _syncRoot = new object();
            _IconOverlayTimerCallback = new TimerCallback(RefreshIcons);
            _accountSettings = accountSettings;
            _globalSettings = globalSettings;
            
            // MainThread is assigned before Init because HaltSync, which Init can reach, calls
            // MainThread.Abort. The thread is only started by Run.
            MainThread = new Thread(RunSynchronization) {Name = GetThreadName(), Priority=ThreadPriority.BelowNormal};

            // The outcome of Init is passed to the caller through isOk.
            Init();
            isOk = isInit;
        }

        private string GetThreadName()
        {
            // Thread names include the account's last name, so that log lines from several
            // accounts can be told apart.
            return "Main synccontext thread ("+_accountSettings.LastName+")";
        }

        ~SynchronizationContext()
        {
            // Runs on the finalizer thread: it stops the sync as a normal stop would and disposes
            // the restart timer.
            StopSynchronization();
            DisposeTimers();
        }

        #endregion

        #region Запуск/остановка синхронизации

        /// <summary>
        /// Запустить синхронизацию
        /// </summary>
        public virtual void Run()
        {
            // Both the GUI and the restart timer call Run, so the lock keeps two callers from
            // starting two threads.
            lock (_runLock)
            {
                using (new PerformanceLogger())
                {
                    // Run does nothing unless the status is Stopped or Crashed; calling it during
                    // an active sync is a no-op.
                    if (SyncStatus == SyncStatus.Stopped || SyncStatus == SyncStatus.Crashed)
                    {
                        try
                        {
                            SyncStatus = SyncStatus.Sync;

                            // A Thread can be started only once. The existing object is reused
                            // only while it is not stopped, aborted or abort-requested; otherwise
                            // a fresh thread with the same name and priority is built. Starting a
                            // thread that is already running throws a ThreadStateException, which
                            // is caught below.
                            if (MainThread != null && !(IsContainsThreadState(MainThread.ThreadState, ThreadState.Stopped) || IsContainsThreadState(MainThread.ThreadState, ThreadState.Aborted) || IsContainsThreadState(MainThread.ThreadState, ThreadState.AbortRequested)))
                            {
                                MainThread.Start();
                            }
                            else
                            {
                                MainThread = new Thread(RunSynchronization)
                                                      {
                                                          Name = GetThreadName(),
                                                          Priority = ThreadPriority.BelowNormal
                                                      };
                                MainThread.Start();
                            }
                        }
                        catch (ThreadStateException ex)
                        {
                            // A failed start is logged together with the thread state, which helps
                            // to see why Start was refused.
                            LogWriter.Instance.Write(ex);

                            if (MainThread != null)
                            {
                                LogWriter.Instance.Write("Main thread state =" + MainThread.ThreadState.ToString(), LogType.ErrorPerformance);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Остановить синхронизацию
        /// </summary>
        public virtual void Stop()
        {
            // Only Complete, Sync and Error count as active; from Stopped, Crashed or NotDefined
            // nothing is stopped. The tree is dropped in every case, so the next
            // RunSynchronization builds a Full tree.
            if (IsActiveSyncStatus(SyncStatus))
            {
                StopSynchronization();
                SyncStatus = SyncStatus.Stopped;
            }
            LSRTree = null;
        }
        
        public static bool IsActiveSyncStatus(SyncStatus? syncStatus)
        {
            // A null argument matches none of the three values, so the result is false.
            return syncStatus == SyncStatus.Complete
                   || syncStatus == SyncStatus.Sync
                   || syncStatus == SyncStatus.Error;   
        }

        #endregion

        /// <summary>
        /// Инициализация
        /// </summary>
        public virtual void Init()
        {
            using (new PerformanceLogger())
            {
                // Init always replaces the task controller. High-priority tasks still queued in
                // the old one are moved to the new one, so an Init does not drop them.
                SyncTaskController oldSyncTaskController = SyncTaskContoller;
                SyncTaskContoller = new SyncTaskController();

                if (oldSyncTaskController != null && oldSyncTaskController.GetCountOfHighPrioritySyncTask() > 0)
                {
                    SyncTaskContoller.ReAttachHighPriorityTasks(oldSyncTaskController);
                }

                

                // Without a sync path nothing else can be set up, so Init stops here and reports
                // failure.
                if (String.IsNullOrEmpty(_accountSettings.SyncPath))
                {
                    isInit = false;
                    return;
                }

                

                // InitDB must come first: the path checker, the providers and the cache all use
                // the repository it creates.
                if (!InitDB())
                {
                    isInit = false;
                    return;
                }

                // An existing lock whose stream is still open is kept, so a second Init does not
                // try to lock the same folder twice. Otherwise a new lock on the lock file inside
                // .TORVOVIADisk is created.
                FileLock = FileLock != null && FileLock.fileStream != null
                               ? FileLock
                               : new FileLock(GetLockFilePath());

                // On failure LockSyncFolder has already called HaltSync, which marks the sync
                // Crashed, clears isInit and schedules a retry.
                if (!LockSyncFolder())
                {
                    return;
                }
                // The path checker must exist before InitSyncProviders and InitFileMonitors, which
                // both receive it.
                InitSharedMemory();
                InitFilePathChecker();
                ConflictResolver = TORVOVIAPluginGlobalContext.Instance.ApplicationController.GetInstance<IConflictResolver>();
                
                if (!InitSyncProviders())
                {
                    isInit = false;
                    return;
                }

                // Unlike InitSyncProviders, exceptions thrown while the monitors are set up are
                // not caught here and reach Init's caller.
                InitFileMonitors();

                // The environment bundles the monitors and providers just created, so the
                // controller is initialized only after them.
                SyncTaskContoller.Init(GetSyncTaskEnvironment());

                EventGluer = TORVOVIAPluginGlobalContext.Instance.ApplicationController.GetInstance<IEventGluer>();
                // The gluer gets the current providers. The tree is set to null so that
                // RunSynchronization builds a Full tree on its first pass.
                EventGluer.Init(SyncProviders);
                LSRTree = null;
                

                // Init counts as a fresh save point, so SaveNodes waits 10 s before its next
                // throttled write.
                DateOfLastSave = DateTime.UtcNow;
                DateTimeOfLocalReInit = null;

                isInit = true;
            }
        }

        private void InitFilePathChecker()
        {
            try
            {
                // A failure is logged and the previous FilePathChecker, possibly null, stays in
                // place.
                List<FileListItem> fileListItems = _syncRepository.GetAllFileListItems();
                FilePathChecker = new FilePathChecker(_accountSettings.SyncPath, fileListItems);

            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
            }
        }

        public bool SaveBlackAndWhiteLists(string[] blackList, string[] whiteList)
        {
            try
            {
                // Before InitDB has run, or after the path is cleared, there is nowhere to store
                // the lists, so false is returned.
                if (_syncRepository == null || _accountSettings == null ||
                    _accountSettings.SyncPath == null)
                {
                    return false;
                }
                // The new checker is used only to turn the two arrays into stored items; the
                // active FilePathChecker is not replaced and picks up the lists on the next Init.
                FilePathChecker filePathChecker = new FilePathChecker(
                    _accountSettings.SyncPath, blackList, whiteList);
                List<FileListItem> items = filePathChecker.GetBlackPathItems();
                items.AddRange(filePathChecker.GetWhitePathItems());

                // All stored items are deleted and the new set is written, so the lists are
                // replaced rather than merged.
                _syncRepository.DeleteAllFileListItems();
                _syncRepository.SaveFileListItems(items);
                return true;
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
                return false;
            }
        }

        /// <summary>
        /// Инициализирует разделяемую память для расширения оболочки. Разделяемая память
        /// используется для дерева синхронизации, по которому происходит получение информации
        /// о том какой иконкой накладки отображать файл.
        /// </summary>
        private void InitSharedMemory()
        {
            // The mapping name is derived from the MD5 of the account ID through the template, so
            // each account on the machine gets its own mapping. The handle is reset before the
            // helper opens it.
            SharedMemoryFileHandler = IntPtr.Zero;
            string md5HashOfAccId = BaseIconOverlayHandler.GetMd5HashOfString(_accountSettings.TORVOVIADiskAccountID());
            UserFileMapName = String.Format(SharedMemoryHelper.UserFileMapNameTemplate, md5HashOfAccId);

            // Only the tree root and the current status are written here; LSRTree is still null
            // during a first Init.
            IconOverlayHelper.WriteRootOfTreeInSharedMemory(ref SharedMemoryFileHandler, UserFileMapName, LSRTree,
                                                            _syncStatus, _accountSettings);
        }

        /// <summary>
        /// Инициализирует данные для работы с БД
        /// </summary>
        /// <returns>признак того, удалось ли выполнить операцию чтения</returns>
        private bool InitDB()
        {
            try
            {
                // A new repository is created on every call. If it cannot initialize, Init fails.
                _syncRepository = new LastSyncRepository(_accountSettings);
                if (!_syncRepository.Init())
                {
                    return false;
                }

                // The cache controller uses the same database as the repository, located through
                // the sync path.
                _cacheFileMetaDataController.Init(
                    LastSyncRepository.GetConnectionString(_accountSettings.SyncPath),
                    TORVOVIAPluginGlobalContext.Instance.ApplicationController.GetInstance<SqlDataBaseHelper>());

                SyncInfo syncInfo = _syncRepository.GetSyncInfoByPath(_accountSettings.SyncPath);

                // The first run for a path stores a SyncInfo row with the account identity; later
                // runs find it and leave it alone.
                if (syncInfo == null)
                {
                    syncInfo = new SyncInfo
                    {
                        AbsoluteSyncPath = _accountSettings.SyncPath,
                        CreationDate = DateTime.UtcNow,
                        UserFirstName = _accountSettings.FirstName,
                        UserLastName = _accountSettings.LastName,
                        UserMiddleName = _accountSettings.MiddleName,
                        UserUUID = _accountSettings.UUID,
                        Domain = _accountSettings.Domain,
                        IsPersonalCabinet = _accountSettings.IsPersonalCabinet
                    };
                    _syncRepository.SaveSyncInfo(syncInfo);
                }
                return true;
            }
            catch (ThreadAbortException)
            {
                // Thread aborts are rethrown so that HaltSync's abort of the sync thread is not
                // swallowed as an ordinary failure.
                throw;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex, "Исключение на вызове метода: SynchronizationContext.InitDB");
                return false;
            }
        }

        public virtual void InitializeLSRTree(ReInitState reInitState)
        {
            using (var perfLoger = new PerformanceLogger())
            {
                // Steps: keep the old linked nodes; create a new tree for Full, or for OnlyLocal
                // drop the Local and Sync values from the root; map the stored Sync values; map
                // Remote (Full only) and Local; adjust unsynced nodes; reattach the links and the
                // last-sync objects; recompute sizes; rebind high-priority tasks.
                lock (InitTreeLock)
                {
                    TreeInitialization = true;
                    DateTimeOfLocalReInit = null;

                    #region Проверка необходимости реинициализации и создание нового пустого дерева

                    // NotNeeded leaves the tree untouched, and TreeInitialization is reset before
                    // the early return.
                    if (reInitState == ReInitState.NotNeeded)
                    {
                        TreeInitialization = false;
                        return;
                    }

                    // The cache is loaded before mapping, because the providers receive the cache
                    // controller during mapping.
                    ReadCachedData();

                    LogWriter.Instance.Write(String.Format("Start InitializeLSRTree ({1})...{0}",
                                                           MainThread!=null?MainThread.Name:"",
                                                           reInitState.ToString()), LogType.Performance);

                    // Linked node groups are taken from the old tree before it is replaced and
                    // reattached after mapping, so pending paired operations survive a rebuild.
                    var linkedNodes = (LSRTree != null)
                                          ? LSRTree.LinkedNodes
                                          : new List<LinkedNodes>();

                    if (reInitState == ReInitState.Full)
                    {
                        LSRTree = new LSRTree(_syncRoot);
                    }

                    // OnlyLocal keeps the existing tree with its Remote values and removes only
                    // the Local and Sync values from the root down; both are then rebuilt from
                    // disk and from the database.
                    if (reInitState == ReInitState.OnlyLocal)
                    {
                        LSRTree.RemoveByIDAndType(LSRTree.RootNodeID, LSRNodeType.Local);
                        LSRTree.RemoveByIDAndType(LSRTree.RootNodeID, LSRNodeType.Sync);
                    }

                    #endregion

                    #region Синхронизированные файловые объекты

                    List<FileSystemObjectMetaData> fileSystemObjectsFromDB = ReadSyncObjectsFromDB();
                    List<LastSyncObject> lastSyncObjects = ReadLastSyncObjectsFromDB();

                    // Stored metadata from the last sync becomes each node's Sync value, the
                    // baseline that Local and Remote are compared with.
                    LSRTree.MapNodesOnTree(fileSystemObjectsFromDB, LSRNodeType.Sync);

                    #endregion

                    #region Облачные объекты

                    // The remote provider adds to usedSpaceSize while it maps, and that total is
                    // stored in the account settings only on a Full rebuild.
                    long usedSpaceSize = 0;
                    if (reInitState == ReInitState.Full)
                    {
                        // Only a Full rebuild asks the server for the remote listing. A failure
                        // halts the sync; success removes the crash system message posted for this
                        // account.
                        if (!SyncProviders[SyncProviderType.Remote].MapFileSystemObjectsOnTree(LSRTree, 
                            LSRNodeType.Remote, _cacheFileMetaDataController, ref usedSpaceSize))
                        {
                            TreeInitialization = false;
                            HaltSync("Не удалось получить данные с сервера BELTANOR.Диск. Синхронизация данных не будет осуществляться.");
                        }
                        else
                        {
                            TORVOVIAPluginGlobalContext.Instance.DeleteSystemErrorMessage(String.Format("TorvoviaDisk: crash sync {0}", _accountSettings.TORVOVIADiskAccountID()));
                        }
                        _accountSettings.UsedSpaceSize = usedSpaceSize;
                    }

                    #endregion

                    #region Локальные объекты

                    // Local objects are mapped on both Full and OnlyLocal rebuilds.
                    SyncProviders[SyncProviderType.Local].MapFileSystemObjectsOnTree(LSRTree,
                                                                      LSRNodeType.Local, _cacheFileMetaDataController, ref usedSpaceSize);

                    // This step needs the Local, Remote and Sync values to be in place, so it runs
                    // after all three are mapped.
                    PrepareUnsynchronizedNodesBeforeSync(fileSystemObjectsFromDB);

                    #endregion

                    #region Добавление связанных узлов

                    // Links and last-sync objects are reattached only after mapping, so that they
                    // bind to the new nodes.
                    LSRTree.AttachLinkedNodes(linkedNodes);
                    LSRTree.AttachLastSyncObjects(lastSyncObjects);

                    #endregion

                    #region Подсчет общего размера задач

                    // Size totals are computed once the tree is complete.
                    LSRTree.CalcSizeParameters();

                    #endregion

                    #region Добавление задач высокого приоритета и назначение этих задач исполнителям

                    // High-priority tasks held by the controller are bound to the nodes of the
                    // rebuilt tree.
                    SyncTaskContoller.ReAttachHighPriorityTasks(LSRTree);

                    #endregion

                    LogWriter.Instance.Write(String.Format("End InitializeLSRTree ({1})...{0}",
                      MainThread != null ? MainThread.Name : "",
                      reInitState.ToString()), LogType.Performance);

                    TreeInitialization = false;
                }
            }
        }

        /// <summary>
        /// Выполняет манипуляции с узлами, которые подготавливаются к синхронизации на локальном компьютере
        /// </summary>
        /// <param name="fileSystemObjectsFromDB">объекты, которые есть в хранилище</param>
        private void PrepareUnsynchronizedNodesBeforeSync(List<FileSystemObjectMetaData> fileSystemObjectsFromDB)
        {
            // Only shared nodes that sync from remote to local and have a stored record that is
            // itself shared are compared with the database. Linking: when the local value is
            // missing or matches Sync, there is no Sync value and the task is an add, the stored
            // record becomes the Local value. Download: when the node needs specifying, Local
            // matches Sync, the Sync value has no RangeMD5 and the stored record has one and
            // equals the local content, the record replaces Local.
            List<LSRTreeNode> unsynchronizedNodes = LSRTree.UnsynchronizedNodes;

            foreach (LSRTreeNode item in unsynchronizedNodes)
            {
                if (item.IsActionFromRemoteToLocal && item.IsShared)
                {
                    FileSystemObjectMetaData fsoInDb = fileSystemObjectsFromDB.Find(c => c.RelativePath == item.NodeID);
                    var localValue = item[LSRNodeType.Local];

                    bool linkingIsAdvised = (item.LocalAndSyncNodesAreSimilar || item.GetLocalByReference() == null)
                                        && item.GetSyncByReference() == null && (item.IsAddFileTask || item.IsAddFolderTask) 
                                        && fileSystemObjectsFromDB != null;

                    bool downloadIsAdvised = item.IsNeededToBeSpecified && item.LocalAndSyncNodesAreSimilar &&
                                             item.GetSyncByReference() != null
                                             && String.IsNullOrEmpty(item.GetSyncByReference().RangeMD5)
                                             && fsoInDb != null && !String.IsNullOrEmpty(fsoInDb.RangeMD5)
                                             && localValue != null && fsoInDb.EqualsByContent(localValue, false);

                    if (fsoInDb != null && fsoInDb.IsShared)
                    {
                        if (linkingIsAdvised)
                        {
                            item[LSRNodeType.Local] = fsoInDb;
                            LSRTree.RemoveByIDAndType(item.NodeID, LSRNodeType.Local, true);
                        }
                        else if (downloadIsAdvised)
                        {
                            item[LSRNodeType.Local] = fsoInDb;
                            // After the stored record is put in, a node that now counts as
                            // synchronized leaves the unsynced list. The continue skips the
                            // NeedToSpecify marking below.
                            if (item.IsSynchronized)
                            {
                                LSRTree.RemoveFromUnsynchronizedNodes(item.NodeID);
                            }
                            continue;
                        }
                    }
                }

                // Every other unsynced node whose task is not an add or delete of a file or folder
                // is marked to be specified. This includes shared nodes that went through the
                // linking branch.
                if (!(item.IsAddFolderTask || item.IsAddFileTask || item.IsDeleteFileTask || item.IsDeleteFolderTask))
                {
                    item.NeedToSpecify = true;
                }
            }
        }

        /// <summary>
        /// прочитать "синхронизированные объекты" из БД
        /// </summary>
        /// <returns>список метаданных об объекте</returns>
        private List<FileSystemObjectMetaData> ReadSyncObjectsFromDB()
        {
            try
            {
                // On a repository error this method halts the sync and returns null; other
                // exceptions pass through to the caller.
                var result = _syncRepository.GetFileSystemObjectMetaDataByPath(_accountSettings.SyncPath);
                return result;
            }
            catch (TORVOVIADiskRepositoryException ex)
            {
                LogWriter.Instance.Write(ex);
                HaltSync("Возникла ошибка при работе с локальным хранилищем BELTANOR.Диск: возможно, не хватает места на диске, или поврежден системный файл хранилища");
            }
            return null;
        }

        /// <summary>
        /// прочитать "последние синхронизированные объекты" из БД
        /// </summary>
        /// <returns>список метаданных об объекте</returns>
        public List<LastSyncObject> ReadLastSyncObjectsFromDB()
        {
            try
            {
                // On a repository error an empty list is returned instead of null, so callers can
                // test Count directly.
                return _syncRepository.GetLastSyncObjects();
            }
            catch (TORVOVIADiskRepositoryException ex)
            {
                LogWriter.Instance.Write(ex);
                HaltSync("Возникла ошибка при работе с локальным хранилищем BELTANOR.Диск: возможно, не хватает места на диске, или поврежден системный файл хранилища");
            }
            return new List<LastSyncObject>();
        }

        /// <summary>
        /// Прочитать закешированные данные
        /// </summary>
        private void ReadCachedData()
        {
            try
            {
                // The cache is read only when the repository confirms that the temp folder and the
                // database are present.
                if (_syncRepository.CheckFolderForTempFilesAndDB())
                {
                    _cacheFileMetaDataController.ReadFromDB();
                }
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
                HaltSync("Возникла ошибка при работе с локальным хранилищем BELTANOR.Диск: возможно, не хватает места на диске, или поврежден системный файл хранилища");
            }
        }

        /// <summary>
        /// Форсированно останавливает процесс синхронизации.
        /// </summary>
        /// <param name="errorMessage"></param>
        private void HaltSync(string errorMessage)
        {
            using (new PerformanceLogger())
            {
                // The exit flag ends the main loop, and the Crashed status together with the
                // shared-memory write lets the shell show the failure.
                _exitFromMainThread = true;
                SyncStatus = SyncStatus.Crashed;
                LogWriter.Instance.Write("HaltSync=> " + errorMessage, LogType.ErrorPerformance);

                IconOverlayHelper.WriteRootOfTreeInSharedMemory(ref SharedMemoryFileHandler, UserFileMapName, LSRTree, _syncStatus,
                                                                _accountSettings);
                StopMonitors();
                StopExecutors();
                // Dropping the tree forces a Full rebuild on the next RunSynchronization.
                LSRTree = null;

                // A retry is scheduled only while a sync path is set. After ForgetAboutSync clears
                // the path, no restart happens.
                if (!String.IsNullOrEmpty(_accountSettings.SyncPath) )
                {
                    _RestartTimerCallback = new TimerCallback(Run);
                    // The delay is 10*60*1000 = 600000 ms, ten minutes. A period of -1 makes the
                    // timer fire once; its callback disposes the timer and calls Run.
                    _RestartTimer = new System.Threading.Timer(_RestartTimerCallback, this, 10*60*1000, -1);
                }

                ShowErroMessage(errorMessage);
                // Clearing isInit makes the next RunSynchronization run the full Init again.
                isInit = false;
                _crashedNodesInspector.ClearNodesInfo();
                ClearIconOverlayTimer();
                // The timer is recreated so that icons are refreshed about 3.1 s after the halt,
                // when the tree is already gone.
                InitIconOverlayTimer();

                // When HaltSync runs on the sync thread itself, Abort raises ThreadAbortException
                // there. The catch blocks that rethrow it let it unwind, so the caller's code
                // after HaltSync does not run.
                MainThread.Abort();
            }
        }

        private void ShowErroMessages(List<ErrorMessage> errorMessages)
        {
            // Messages are posted only when someone subscribes to the crash event. Each gets the
            // key "Error_" plus its hash code, so different messages are kept apart.
            if (SynchronizationCrashed != null && errorMessages != null)
            {
                string accountId = _accountSettings.TORVOVIADiskAccountID();
                foreach (ErrorMessage errorMessage in errorMessages)
                {
                    TORVOVIAPluginGlobalContext.Instance.AddSystemMessage(errorMessage.Message, errorMessage.URI, Lib.Notifications.NotificationType.SystemErrorMessage, "Error_" + errorMessage.GetHashCode());
                }
            }
        }

        private void ShowErroMessage(string errorMessage)
        {
            // With no subscriber, the message is dropped. The quota warning also goes through this
            // method.
            if (SynchronizationCrashed != null)
            {
                SynchronizationCrashed(this, new AlertInfo(_accountSettings.TORVOVIADiskAccountID(), errorMessage));
            }
        }

        /// <summary>
        /// Инициализировать облачный и локальный провайдеры
        /// </summary>
        /// <returns>Признак того, что инициализация прошла успешно</returns>
        private bool InitSyncProviders()
        {
            try
            {
                // The dictionary is replaced on every Init. Local is created before Remote, and
                // each provider receives the repository and the path checker.
                SyncProviders = new Dictionary<SyncProviderType, ISyncProvider>();

                ISyncProviderFactory syncProviderFactory = TORVOVIAPluginGlobalContext.Instance.ApplicationController.GetInstance<ISyncProviderFactory>();
                var types = new[] {SyncProviderType.Local, SyncProviderType.Remote};

                foreach (SyncProviderType type in types)
                {
                    SyncProviders[type] = syncProviderFactory.GetSyncProvider(type);
                    SyncProviders[type].Init(_accountSettings, _globalSettings, _syncRepository, FilePathChecker);
                }
                return true;

            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Any failure leaves the providers partly built and makes Init report failure.
                LogWriter.Instance.Write(ex);
                return false;
            }
        }

        /// <summary>
        /// Инициализировать мониторы файловой системы
        /// </summary>
        private void InitFileMonitors()
        {
            // A new dictionary is built on each Init. Both monitors route all six event kinds to
            // the handlers of this class, which forward them to the gluer.
            FileMonitors = new Dictionary<FileMonitorType, IFileMonitor>();

            IFileMonitorFactory fileMonitorFactory = TORVOVIAPluginGlobalContext.Instance.ApplicationController.GetInstance<IFileMonitorFactory>();
            var monitorTypes = new[] { FileMonitorType.Local, FileMonitorType.Remote };

            foreach (FileMonitorType fileMonitorType in monitorTypes)
            {
                FileMonitors[fileMonitorType] = fileMonitorFactory.GetMonitorByType(fileMonitorType);
                FileMonitors[fileMonitorType].Init(_accountSettings, _globalSettings, FilePathChecker);
                FileMonitors[fileMonitorType].Added += SynchronizationContext_FileObjectAdded;
                FileMonitors[fileMonitorType].Deleted += SynchronizationContext_FileObjectDeleted;
                FileMonitors[fileMonitorType].Changed += SynchronizationContext_FileObjectChanged;
                FileMonitors[fileMonitorType].Copied += SynchronizationContext_FileObjectCopied;
                FileMonitors[fileMonitorType].Moved += SynchronizationContext_FileObjectMoved;
                FileMonitors[fileMonitorType].Renamed += SynchronizationContext_FileObjectRenamed;
            }
        }


        /// <summary>
        /// Остановить исполнителя задачи, связанного с переданным узлом
        /// </summary>
        /// <param name="nodeInTree">узел</param>
        private static void CheckSyncTaskExecutor(LSRTreeNode nodeInTree)
        {
            // Does nothing for a null node or a node without an executor. Otherwise the executor
            // is aborted with the flag true.
            if (nodeInTree != null && nodeInTree.SyncTaskExecutor != null )
            {
                nodeInTree.SyncTaskExecutor.Abort(true);
            }
        }

        /// <summary>
        /// Проинициализировать тип монитора у аргументов события, присланного этим монитором
        /// </summary>
        /// <param name="monitor">монитор</param>
        /// <param name="e">аргументы события монитора</param>
        private void FillMonitorTypeInEvent(object monitor, FileMonitorEventArgs e)
        {
            // A null sender or a null args object leaves NodeType as it was. The sender is
            // compared by reference with the Local monitor.
            if (monitor != null && e != null)
            {
                // Any sender other than the Local monitor counts as the remote side.
                e.NodeType = FileMonitors[FileMonitorType.Local] == monitor ? LSRNodeType.Local : LSRNodeType.Remote;
            }
        }

        /// <summary>
        /// Обработчик события монитора, по которому распарсивается событие удаления файла(события этого монитора)
        /// сохраняются для последующей обработки
        /// </summary>
        /// <param name="sender">инициатор события</param>
        /// <param name="e">аргументы события</param>
        public virtual void SynchronizationContext_FileObjectDeleted(object sender, FileMonitorEventArgs e)
        {
            bool lockTaken = false;
            if(lockTaken)
            {
                Monitor.Enter(_syncRoot);
            }
            try
            {
                // The gluer receives only the args and the tree, so the side (Local or Remote) has
                // to be stamped on the event first.
                FillMonitorTypeInEvent(sender, e);
                // The current tree is passed as it is. Between HaltSync and the next rebuild it is
                // null.
                EventGluer.AppendFileObjectDeleteEvent(e, LSRTree);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(_syncRoot);
                }
            }
        }

        /// <summary>
        /// Обработчик события монитора, по которому распарсивается событие копирования файла(события этого монитора)
        /// сохраняются для последующей обработки
        /// </summary>
        /// <param name="sender">инициатор события</param>
        /// <param name="e">аргументы события</param>
        public virtual void SynchronizationContext_FileObjectCopied(object sender, FileMonitorEventArgs e)
        {
            bool lockTaken = false;
            if (lockTaken)
            {
                Monitor.Enter(_syncRoot);
            }
            try
            {
                // The event is stamped with its side and then queued in the gluer as a copy.
                FillMonitorTypeInEvent(sender, e);
                EventGluer.AppendFileObjectCopyEvent(e, LSRTree);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(_syncRoot);
                }
            }
        }

        /// <summary>
        /// Обработчик события монитора, по которому распарсивается событие измения файла(события этого монитора)
        /// сохраняются для последующей обработки
        /// </summary>
        /// <param name="sender">инициатор события</param>
        /// <param name="e">аргументы события</param>
        public virtual void SynchronizationContext_FileObjectChanged(object sender, FileMonitorEventArgs e)
        {
            bool lockTaken = false;
            if (lockTaken)
            {
                Monitor.Enter(_syncRoot);
            }
            try
            {
                // The event is stamped with its side and then queued in the gluer as a change.
                FillMonitorTypeInEvent(sender, e);
                EventGluer.AppendFileObjectChangeEvent(e, LSRTree);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(_syncRoot);
                }
            }
        }

        /// <summary>
        /// Обработчик события монитора, по которому распарсивается событие добавления файла(события этого монитора)
        /// сохраняются для последующей обработки
        /// </summary>
        /// <param name="sender">инициатор события</param>
        /// <param name="e">аргументы события</param>
        public virtual void SynchronizationContext_FileObjectAdded(object sender, FileMonitorEventArgs e)
        {
            bool lockTaken = false;
            if (lockTaken)
            {
                Monitor.Enter(_syncRoot);
            }
            try
            {
                // The event is stamped with its side and then queued in the gluer as an add.
                FillMonitorTypeInEvent(sender, e);
                EventGluer.AppendFileObjectAddEvent(e, LSRTree);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(_syncRoot);
                }
            }
        }

        /// <summary>
        /// Обработчик события монитора, по которому распарсивается событие переименования файла(события этого монитора)
        /// сохраняются для последующей обработки
        /// </summary>
        /// <param name="sender">инициатор события</param>
        /// <param name="e">аргументы события</param>
        public virtual void SynchronizationContext_FileObjectRenamed(object sender, FileMonitorEventArgs e)
        {
            bool lockTaken = false;
            if (lockTaken)
            {
                Monitor.Enter(_syncRoot);
            }
            try
            {
                // The event is stamped with its side and then queued in the gluer as a rename.
                FillMonitorTypeInEvent(sender, e);
                EventGluer.AppendFileObjectRenameEvent(e, LSRTree);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(_syncRoot);
                }
            }
        }

        /// <summary>
        /// Обработчик события монитора, по которому распарсивается событие перемещения файла(события этого монитора)
        /// сохраняются для последующей обработки
        /// </summary>
        /// <param name="sender">инициатор события</param>
        /// <param name="e">аргументы события</param>
        public virtual void SynchronizationContext_FileObjectMoved(object sender, FileMonitorEventArgs e)
        {
            bool lockTaken = false;
            if (lockTaken)
            {
                Monitor.Enter(_syncRoot);
            }
            try
            {
                // The event is stamped with its side and then queued in the gluer as a move.
                FillMonitorTypeInEvent(sender, e);
                EventGluer.AppendFileObjectMoveEvent(e, LSRTree);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(_syncRoot);
                }
            }
        }

        /// <summary>
        /// Сохранить дерево узлов
        /// </summary>
        public virtual void SaveNodes(bool flushStatusInSharedMemory, bool forcedSave = false)
        {
            try
            {
                lock (_syncRoot)
                {
                    // The loop calls this every 100 to 200 ms, but real writes happen only when at
                    // least 10 s have passed since the last one or when forcedSave is set.
                    // Example: last save at t=0, a call at t=9.9 s does nothing, a call at t=10.0
                    // s writes.
                    if (LSRTree != null && (forcedSave || (DateTime.UtcNow - DateOfLastSave).TotalSeconds >= 10))
                    {
                        // The flushed parameters compute the totals, the path-to-status map for
                        // the shell and the list of nodes to store in a single pass over the tree.
                        var parameters = new LSRTreeFlushedParameters(true, flushStatusInSharedMemory, true);
                        parameters.FillParameters(LSRTree, SyncStatus);

                        LSRTree.TotalSize = parameters.TotalSize;
                        LSRTree.TotalSizeOfUnsynchronizedNodes = parameters.TotalSizeOfUnsynchronizedNodes;

                        if (flushStatusInSharedMemory)
                        {
                            // The full tree with per-path statuses goes to shared memory only when
                            // asked; ReInitLSRTree passes false.
                            IconOverlayHelper.WriteTreeInSharedMemory(ref SharedMemoryFileHandler, UserFileMapName, LSRTree,
                                                                      _syncStatus,
                                                                      _accountSettings,
                                                                      parameters.DictionaryRelativePathToSyncStatus);
                        }

                        // A SyncInfo object is created on each save and passed to SaveSyncInfo;
                        // its ID is then stamped on every stored metadata row.
                        SyncInfo syncInfo = new SyncInfo
                                                {
                                                    AbsoluteSyncPath = _accountSettings.SyncPath,
                                                    CreationDate = DateTime.UtcNow,
                                                    UserFirstName = _accountSettings.FirstName,
                                                    UserLastName = _accountSettings.LastName,
                                                    UserMiddleName = _accountSettings.MiddleName,
                                                    UserUUID = _accountSettings.UUID,
                                                    Domain = _accountSettings.Domain,
                                                    IsPersonalCabinet = _accountSettings.IsPersonalCabinet
                                                };
                        _syncRepository.SaveSyncInfo(syncInfo);


                        List<FileSystemObjectMetaData> fileSystemObjectMetaDatas = new List<FileSystemObjectMetaData>();
                        foreach (LSRTreeNode node in parameters.SynchronizedNodes)
                        {
                            // For a node that is not yet synchronized, the Sync value (the last
                            // agreed state) is stored. For a synchronized node the Local value is
                            // stored, or the Sync value when there is no Local value. A node with
                            // neither is skipped.
                            FileSystemObjectMetaData populationOfSavedObject =
                                !node.IsSynchronized
                                    ? node[LSRNodeType.Sync]
                                    : node[LSRNodeType.Local] ?? node[LSRNodeType.Sync];

                            if (populationOfSavedObject != null)
                            {
                                populationOfSavedObject.SyncInfoID = syncInfo.ID;
                                // For synchronized files, the later of the stored and the node
                                // sync dates is kept. Folders keep the date their value already
                                // has.
                                if (node.IsSynchronized && !node.IsFolderNode)
                                {
                                    populationOfSavedObject.SynchonizationDate =
                                        populationOfSavedObject.SynchonizationDate > node.SynchonizationDate
                                            ? populationOfSavedObject.SynchonizationDate
                                            : node.SynchonizationDate;
                                }

                                fileSystemObjectMetaDatas.Add(populationOfSavedObject);
                            }
                        }
                        _syncRepository.SaveFileSystemObjectMetaData(fileSystemObjectMetaDatas);

                        // The save time is recorded before the last-sync objects are written. If
                        // that write fails, the halt still counts as a recent save.
                        DateOfLastSave = DateTime.UtcNow;

                        List<LastSyncObject> LastSyncObjects = LSRTree.GetLastSynchronizedObjects();
                        _syncRepository.SaveLastSyncObjects(LastSyncObjects);
                    }
                }
            }
            catch (TORVOVIADiskRepositoryException ex)
            {
                // Repository errors stop the sync here. HaltSync runs while _syncRoot is still
                // held.
                LogWriter.Instance.Write(ex);
                HaltSync("Возникла ошибка при работе с локальным хранилищем BELTANOR.Диск: возможно, не хватает места на диске, или поврежден системный файл хранилища");
            }
        }

        /// <summary>
        /// Удалить все данные об синхронизации
        /// </summary>
        public virtual void ForgetAboutSync()
        {
            try
            {
                // Wipes this account's sync data: database records, chunked-file records, the
                // .TORVOVIADisk folder, the sync path and the shared memory. The sync loop itself
                // is not stopped here.
                LogWriter.Instance.Write(String.Format("SynchronizationContext.ForgetAboutSync"),
                                        LogType.Debug);

                if (!String.IsNullOrEmpty(_accountSettings.SyncPath))
                {
                    // Absolute path of the hidden .TORVOVIADisk working folder inside the sync
                    // root.
                    string torvoviaTempFolder = FileHelper.GetAbsolutePath(".TORVOVIADisk", _accountSettings.SyncPath);

                    _accountSettings.UsedSpaceSize = 0;

                    // Repository errors are only logged, so the folder is still removed and the
                    // path is still cleared.
                    try
                    {
                        _syncRepository.DeleteAllDataAboutSyncByAbsolutePath(_accountSettings.SyncPath);
                        _syncRepository.DeleteAllChunkedFileMetaDataByAbsolutePath(_accountSettings.SyncPath);
                        _syncRepository.DisableRepository();
                    }
                    catch (TORVOVIADiskRepositoryException ex)
                    {
                        LogWriter.Instance.Write(ex);
                    }

                    // The folder is unlocked first, because the lock file is inside .TORVOVIADisk
                    // and could not be deleted while held.
                    if (System.IO.Directory.Exists(torvoviaTempFolder))
                    {
                        UnlockSyncFolder();
                        FileHelper.TryToDeleteFolder(torvoviaTempFolder);
                    }
                    // An empty SyncPath makes the next Init fail at its first check and keeps
                    // HaltSync from scheduling a restart.
                    _accountSettings.SyncPath = "";
                    CloseSharedMemory();
                    
                }
            }
            catch (ThreadAbortException) { throw; }
            catch (Exception e)
            {
                LogWriter.Instance.Write(e);
            }
        }

        /// <summary>
        /// Найти и разрешить конфликты
        /// </summary>
        public virtual void FindAndResolveConflicts(ref ReInitState reInitState)
        {
            // With a Full rebuild pending, gluing and resolving are skipped, since the whole tree
            // is about to be rebuilt.
            ResolvingConflicts = false;
            if (reInitState == ReInitState.Full)
            {
                return;
            }
            lock (_syncRoot)
            {
                bool needToReInitTree = false;
                ResolvingConflicts = true;
                // The gluer applies the queued monitor events to the tree. It may report that the
                // tree can no longer be patched, and that request is returned to the loop through
                // the ref parameter.
                bool wasGluing = EventGluer.TryToGlueEvents(LSRTree, ref needToReInitTree);
                if (needToReInitTree)
                {
                    reInitState = ReInitState.Full;
                    return;
                }

                // A pending local rebuild is pushed a further 10 s whenever new events were glued,
                // so it waits until the folder has been quiet for a while.
                if (DateTimeOfLocalReInit != null)
                {
                    if (wasGluing)
                    {
                        DateTimeOfLocalReInit = GetDateTimeOfLocalReInit();
                    }
                }

                // The tree is cleaned and the quota is checked before conflicts are searched.
                CheckTree(LSRTree);
                CheckQuota();

                if (NeedToSyncNodes())
                {
                    // Conflicts are searched only when NeedToSyncNodes allows it. Recording
                    // LastChangeDate afterwards stops the next pass from repeating the search on
                    // an unchanged tree.
                    List<SyncConflict> conflicts = ConflictResolver.FindConflicts(LSRTree);
                    ConflictResolver.ResolveConflicts(LSRTree, conflicts);
                    PrevValueOfLSRTreeLastChangeDate = LSRTree.LastChangeDate;
                }
                ResolvingConflicts = false;
            }
        }

        private void CheckQuota()
        {
            // A message is shown only on the change from false to true. Example: false then true
            // shows the warning; true then true does nothing; true then false only records the new
            // value.
            if (_prevIsQuotaExceeded != _accountSettings.IsQuotaExceeded)
            {
                if (_accountSettings.IsQuotaExceeded)
                {
                    ShowErroMessage("Свободное место BELTANOR.Диска на исходе. Удалите ненужные файлы из ваших документов BELTANOR.Диска.");
                }
                _prevIsQuotaExceeded = _accountSettings.IsQuotaExceeded;
            }
        }

        private bool NeedToSyncNodes()
        {
            // An unchanged LastChangeDate means nothing new to resolve since the last pass.
            if (LSRTree.LastChangeDate.Equals(PrevValueOfLSRTreeLastChangeDate))
            {
                return false;
            }

            // While the next task is a file or local-folder specify task, conflict search waits,
            // so specifying can finish first.
            if (SyncTaskContoller.CheckStrategyOfNextSyncTask(LSRTree, new FileSpecifierSyncStrategy(), new LocalFolderSpecifierSyncStrategy()))
            {
                return false;
            }
            
            return LSRTree.UnsynchronizedNodes.Count > 0;
        }

        /// <summary>
        /// Метод, который при необходимости обновляет дерево синхронизации.
        /// Совершает поиск всех объектов, которые нельзя синхронизировать, например, нужно обновить метаданные файла
        /// так как длина метаданных отличается от реально длины файла (произошло обрезание или добивание файла местными
        /// средствами)
        /// </summary>
        /// <param name="lSRTree">дерево синхронизации</param>
        private void CheckTree(LSRTree lSRTree)
        {
            //убиваем "сиротские" связи
            var linkedNodesForDisconnecting =
                lSRTree.LinkedNodes.FindAll(c => c.NeedToBeDisconnected && c.Nodes[0].SyncTaskExecutor == null);
            // Linked groups marked for disconnection are removed only when the first node has no
            // executor, so a running task is never cut off.
            if (linkedNodesForDisconnecting != null)
            {
                foreach (LinkedNodes child in linkedNodesForDisconnecting)
                {
                    lSRTree.RemoveLinkedNodes(child);
                }
            }

            //жестко очищаем дерево от "пустых" узлов, если у пустого узла нет связанных, сирот и при этом нет ExecutorTask
            List<LSRTreeNode> emptyNodes = lSRTree.GetAllNodesByPredicate(c => LSRTreeNode.IsEmptyNode(c) && c.SyncTaskExecutor == null);
            // An empty node with no executor is removed unless a linked group holds a folder node
            // whose ID is a prefix of the node's ID. Example: a group holding folder "Docs\" keeps
            // the empty node "Docs\a.txt". Removed nodes also leave the inspector and the metadata
            // cache.
            if (emptyNodes != null && emptyNodes.Count > 0)
            {
                for (int i = 0; i < emptyNodes.Count; i++)
                {
                    LSRTreeNode item = emptyNodes[i];
                    List<LinkedNodes> linkedNodesContainParent = lSRTree.GetAllLinkedNodesByPredicate(
                        l =>
                        l.Count >= 1 && l[0].IsFolderNode && item.NodeID.StartsWith(l[0].NodeID) ||
                        l.Count == 2 && l[1].IsFolderNode && item.NodeID.StartsWith(l[1].NodeID));
                    if (linkedNodesContainParent.Count == 0)
                    {
                        LogWriter.Instance.Write(String.Format("Удаление пустого узла...{0}{1}", Environment.NewLine, item.ToString()), LogType.Performance);

                        lSRTree.RemoveByID(item.NodeID);
                        _crashedNodesInspector.UnregisterNode(item);
                        RemoveObjectsFromCacheByRelativePath(item);
                    }
                }
            }

           // The inspector turns nodes that failed repeatedly into broken nodes and returns
           // messages for them. Those are posted, and an icon refresh is scheduled.
           List<ErrorMessage> errorMessages = _crashedNodesInspector.MarkNodesAsBroken(LSRTree);
           ShowErroMessages(errorMessages);
           InitIconOverlayTimer();
        }

        private void InitIconOverlayTimer()
        {
            lock (_runLock)
            {
                // If a refresh is already pending, nothing happens, so calls within the 3.1 s
                // window share one refresh.
                if (_IconOverlayTimer == null)
                {
                    _IconOverlayTimer = new System.Threading.Timer(
                        _IconOverlayTimerCallback, true, 3100, -1);
                }
            }
        }
        private void ClearIconOverlayTimer()
        {
            lock (_runLock)
            {
                if (_IconOverlayTimer != null)
                {
                    // Change(-1, -1) cancels any pending callback before the timer is disposed.
                    // Setting the field to null lets InitIconOverlayTimer create a new one.
                    _IconOverlayTimer.Change(-1, -1);
                    _IconOverlayTimer.Dispose();
                    _IconOverlayTimer = null;
                }
            }
        }
        private void RefreshIcons(object obj)
        {
            try
            {

                // With a tree, icons are refreshed from its node states. Without one, such as
                // after a halt, every entry under the sync path is refreshed one by one.
                if (LSRTree != null)
                {
                    IconOverlayHelper.RefreshIcons(LSRTree, _accountSettings);

                }
                else
                {
                    if (_accountSettings != null && !String.IsNullOrEmpty(_accountSettings.SyncPath))
                    {
                        List<FileSystemInfo> handlers = FileHelper.GetAllFileSystemInfo(_accountSettings.SyncPath);
                        foreach (FileSystemInfo handler in handlers)
                        {
                            IconOverlayHelper.RefreshIcon(handler.FullName);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
            }
            finally
            {
                // The timer always clears itself after firing, so the next InitIconOverlayTimer
                // call can schedule a new refresh.
                ClearIconOverlayTimer();
            }
        }

        private void RemoveObjectsFromCacheByRelativePath(LSRTreeNode item)
        {
            try
            {
                // Errors here are not only logged: any failure halts the sync, because cache and
                // tree would no longer agree.
                _cacheFileMetaDataController.RemoveObjectsFromCacheByRelativePath(item.NodeID);
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
                HaltSync("Возникла ошибка при работе с локальным хранилищем BELTANOR.Диск: возможно, не хватает места на диске, или поврежден системный файл хранилища");
            }
        }

        /// <summary>
        /// Синхронизировать узлы дерева
        /// </summary>
        /// <param name="reInitState">состояние необходимости реинициализации дерева</param>
        /// <param name="dateOfLastReadLSRTree">дата последнего чтения(-реинициализации) дерева</param>
        public virtual bool MakeSynchronizationOfNodes(ref ReInitState reInitState,
                                                       ref DateTime dateOfLastReadLSRTree)
        {
            // Crashed executors are restarted unless the loop is exiting. The sync halts only when
            // the crashed executors that failed to restart equal the whole pool. Example: with
            // CountOfExecutors 4, four crashed and none restarted gives 4 - 0 = 4 and halts; four
            // crashed and one restarted gives 3 and goes on.
            var crashedExecutors =
                SyncTaskContoller.GetCrashedSyncTaskExecutors();

            if (crashedExecutors != null && crashedExecutors.Count > 0 &&
                !_exitFromMainThread)
            {
                int countCrashedExecutors = crashedExecutors.Count;
                var countRestartedExecutors =
                    SyncTaskContoller.RestartCrashedExecutors(crashedExecutors);

                
                if (countCrashedExecutors - countRestartedExecutors == _globalSettings.CountOfExecutors)
                {
                    HaltSync("Не удалось выполнить синхронизацию");
                }
            }

            // The boolean result says whether any task was assigned on this pass.
            return AssignSyncTasks(ref reInitState, ref dateOfLastReadLSRTree);
        }

        private bool AssignSyncTasks(ref ReInitState reInitState, ref DateTime dateOfLastReadLSRTree)
        {
            //инициализируем флаг наличия факта синхронизации
            bool wasSynchronization = false;

            //получаем количество свободных исполнителей задач синхронизации
            int countOfFreeExecutors = SyncTaskContoller.GetCountOfFreeExecutors();
            // Read once before the loop. Any pending high-priority task makes the controller pick
            // an executor from the high-priority side for every task in this pass.
            int countOfHighPrioritySyncTask = SyncTaskContoller.GetCountOfHighPrioritySyncTask();

            //инициализируем задачу синхронизации
            SyncTask syncTask = null;

            //если есть свободные ресурсы, то назначаем их выполнение.
            if (countOfFreeExecutors > 0)
            {
                // The loop ends in three ways: when no task is left, when no executor can take the
                // task, or when the free executors run out.
                bool continueTasksAssigning = true;
                do
                {
                    //получаем задачу для синхронизации, проверяем, что там что-то отличное от null , т.е.
                    //есть что выполнять
                    syncTask = SyncTaskContoller.GetSyncTask(LSRTree);

                    //отслеживаем ситуацию, когда нет задач для синхронизации - выходим
                    if (syncTask == null)
                    {
                        // No task left: syncTask stays null, which lets the idle check below run.
                        break;
                    }

                    //перешли к этапу обработки задач, проинформируем об этом GUI-часть
                    SyncStatus = SyncStatus.Sync;

                    //Берем информацию об исполнителях, которые еще не завершили выполнение своей задачи
                    var busyExecutors = SyncTaskContoller.GetBusySyncTaskExecutors(syncTask.PriorityID);

                    //Берем свободного исполнителя, которому можно назначить задачу
                    ISyncTaskExecutor syncTaskExecutor = SyncTaskContoller.GetFreeSyncTaskExecutor(syncTask.IsHighPriority || countOfHighPrioritySyncTask > 0);

                    //проверяем наличие исполнителя, не выполняется ли в данный момент задача с таким же приоритетом,
                    //и не является ли задача высокоприоритетной, потом он добавим новую задачу
                    if (syncTaskExecutor == null ||
                        (busyExecutors.Count > 0 && !syncTask.IsHighPriority))
                    {
                        // An ordinary task waits while any executor is busy with the same
                        // priority; only high-priority tasks may run alongside.
                        break;
                    }

                    // The task's nodes are registered before assignment, so repeated failures on
                    // them can be traced.
                    _crashedNodesInspector.RegisterNodes(syncTask.LinkedNodes);

                    //если задача не повлекла изменение дерева, значит мы в праве считать, что нет изменений и не нужно перечитывать дерево
                    
                    if (syncTask.LinkedNodes.SyncTaskType == SyncTaskType.SpecifyFile || 
                        syncTask.LinkedNodes.SyncTaskType == SyncTaskType.SpecifyLocalFolder)
                    {
                        // A SpecifyFile task stops the assigning loop after this one. A
                        // SpecifyLocalFolder task leaves the loop running. Both reset the
                        // tree-read time, so the 600-second periodic reinit is put off.
                        continueTasksAssigning = syncTask.LinkedNodes.SyncTaskType != SyncTaskType.SpecifyLocalFolder ? false : continueTasksAssigning;

                        dateOfLastReadLSRTree = DateTime.UtcNow; 
                    }

                    //назначаем задачу свободному исполнителю
                    syncTaskExecutor.AssignTask(syncTask);
                    //помечаем этап синхронизации, мы произвели назначение задачи исполнителю
                    wasSynchronization = true;
                    //вычитаем из коллекции свободных исполнителей, того кому только что назначили задачу.

                    countOfFreeExecutors--;
                    // Example: with three free executors, at most three tasks are assigned in one
                    // pass.
                    if (countOfFreeExecutors <= 0)
                    {
                        continueTasksAssigning = false;
                    }
                }
                while (continueTasksAssigning);
            }

            // syncTask is also null when no executor was free and the loop did not run. The sync
            // counts as idle only when no high-priority task is queued, the gluer is empty and no
            // executor is busy.
            if (syncTask == null && SyncTaskContoller.GetCountOfHighPrioritySyncTask() == 0 
                && EventGluer.IsEmpty())
            {
                var busyExecutors = SyncTaskContoller.GetBusySyncTaskExecutors();
                if (busyExecutors == null || busyExecutors.Count == 0)
                {
                    if (!wasSynchronization)
                    {
                        // A broken node that may still sync, or an exceeded quota with unsynced
                        // nodes left, turns the idle state into Error instead of Complete.
                        LSRTreeNode brokenNode = LSRTree.GetNodeByPredicate(c => c.IsBrokenNode && c.SynchronizationIsAllowed);
                        bool needToReInitBecauseOfQuota = _accountSettings.IsQuotaExceeded && LSRTree.UnsynchronizedNodes.Count > 0;
                        SyncStatus = brokenNode != null || needToReInitBecauseOfQuota ? SyncStatus.Error : SyncStatus.Complete;
                        if (needToReInitBecauseOfQuota)
                        {
                            CheckQuota();
                        }
                        // Because the setter always records the previous value, this block runs
                        // only on the first idle pass after a non-idle status, not on every idle
                        // pass.
                        if (_prevSyncStatus != SyncStatus.Complete && _prevSyncStatus != SyncStatus.Error)
                        {
                            bool unsynchronizedNodesIsEmpty = LSRTree.UnsynchronizedNodes.Count == 0;
                            if (unsynchronizedNodesIsEmpty)
                            {
                                // With nothing left to sync, a local rebuild is requested. Its
                                // deadline is kept if one is already set, otherwise it is 10 s
                                // from now.
                                reInitState = ReInitState.OnlyLocal;
                                DateTimeOfLocalReInit = DateTimeOfLocalReInit ?? GetDateTimeOfLocalReInit();
                            }
                        }
                    }
                }
            }

            return wasSynchronization;
        }

        private DateTime? GetDateTimeOfLocalReInit()
        {
            // Ten seconds ahead in UTC, the delay given to an OnlyLocal rebuild.
            return DateTime.UtcNow.AddSeconds(10);
        }

        /// <summary>
        /// Выполнить синхронизацию
        /// </summary>
        private void RunSynchronization()
        {
            // The flag is reset at the start, because HaltSync or StopSynchronization may have set
            // it during a previous run.
            _exitFromMainThread = false;

            // A missing .TORVOVIADisk folder (for example, deleted by the user) forces a full Init
            // again.
            if (!isInit || !System.IO.Directory.Exists(System.IO.Path.Combine(_accountSettings.SyncPath, ".TORVOVIADisk"))) 
            {
                // A failed Init leads to HaltSync, which schedules a retry in ten minutes when a
                // sync path exists.
                Init();
                if (!isInit)
                {
                    HaltSync("Не удалось начать синхронизацию, директория синхронизации недоступна.");
                    return;
                }
            }
            else
            {
                // When Init is skipped, the controller still gets a fresh environment built from
                // the current monitors and providers.
                SyncTaskContoller.Init(GetSyncTaskEnvironment());
            }

            // The tree root is written with status Sync, so the shell shows activity before the
            // tree is built.
            IconOverlayHelper.WriteRootOfTreeInSharedMemory(ref SharedMemoryFileHandler, UserFileMapName, LSRTree, SyncStatus.Sync, _accountSettings);
            // A halt during Init or earlier sets the exit flag, and then no tree is built.
            if (LSRTree == null && !_exitFromMainThread)
            {
                InitializeLSRTree(ReInitState.Full);
            }
            RunMonitors();
            // Monitors are started before the executors, and the executors receive the exit flag
            // by reference.
            SyncTaskContoller.RunAllExecutors(ref _exitFromMainThread); 
 
            #region Цикл синхронизации
            // No rebuild is pending at start, and the 600 s periodic rebuild is counted from the
            // loop's start.
            ReInitState reInitState = ReInitState.NotNeeded;
            DateTime dateOfLastReadLSRTree = DateTime.UtcNow;
            while (!_exitFromMainThread)
            {

                #region Поиск конфликтов и разрешение конфликтов

                FindAndResolveConflicts(ref reInitState);

                #endregion

                #region Синхронизация

                // No tasks are assigned while a rebuild is pending, so work is not bound to a tree
                // that is about to be replaced.
                if (reInitState == ReInitState.NotNeeded)
                {
                    MakeSynchronizationOfNodes(ref reInitState, ref dateOfLastReadLSRTree);
                }

                #endregion

                // Saves with a shared-memory update; the 10 s limit in SaveNodes keeps this from
                // writing on every pass.
                SaveNodes(true);

                #region Реинициализация дерева

                TryReInitLSRTree(ref reInitState, ref dateOfLastReadLSRTree);

                #endregion

                // The pause is longer while the sync is idle.
                Sleep();
            }
            #endregion
        }

        private void Sleep()
        {
            // 200 ms when idle (Complete or Error), otherwise 100 ms.
            int sleepTimeMs = _syncStatus == SyncStatus.Complete || _syncStatus == SyncStatus.Error ? 200 : 100;
            Thread.Sleep(sleepTimeMs);
        }

        private void TryReInitLSRTree(ref ReInitState reInitState, ref DateTime dateOfLastReadLSRTree)
        {
            // A pending request, or more than 600 s (ten minutes) since the last read, triggers a
            // rebuild attempt; with no request pending the kind is OnlyLocal. Example: after 601 s
            // the state becomes OnlyLocal. If executors are still active, nothing runs, but the
            // state stays OnlyLocal, so the loop stops assigning tasks until they finish.
            if (reInitState != ReInitState.NotNeeded || (DateTime.UtcNow - dateOfLastReadLSRTree).TotalSeconds > 600)
            {
                reInitState = reInitState != ReInitState.NotNeeded ? reInitState : ReInitState.OnlyLocal;
                if (SyncTaskContoller.GetCountOfActiveExecutors() == 0)
                {
                    // Only local rebuilds wait for the DateTimeOfLocalReInit deadline; a Full
                    // rebuild runs as soon as no executor is active.
                    if (DateTimeOfLocalReInit != null && reInitState == ReInitState.OnlyLocal && DateTimeOfLocalReInit > DateTime.UtcNow)
                    {
                        return;
                    }
                    ReInitLSRTree(ref reInitState, ref dateOfLastReadLSRTree);
                }
            }
        }

        private bool LockSyncFolder()
        {
            // On failure another process holds the folder. The halt stops this context and
            // schedules a retry.
            bool lockResult = FileLock.Lock();
            if (!lockResult)
            {
                HaltSync(String.Format("Папка синхронизации '{0}' уже занята другим процессом",
                                       _accountSettings.SyncPath));
            }
            return lockResult;
        }

        /// <summary>
        /// Реинициализировать дерево синхронизации
        /// </summary>
        /// <param name="reInitState">состояние необходимости реинициализации дерева</param>
        /// <param name="dateOfLastReadLSRTree">дата последнего чтения(-реинициализации) дерева</param>
        private void ReInitLSRTree(ref ReInitState reInitState, ref DateTime dateOfLastReadLSRTree)
        {
            #region Сброс параметров дерева
            // Order: stop monitors and executors; drop the glued events, which belong to the old
            // tree; clear the inspector; force a save so the database holds the latest Sync state
            // before InitializeLSRTree reads it; trim and save the cache; rebuild; remove stale
            // chunked records; start executors and monitors again.
            StopMonitors();
            SyncTaskContoller.StopAllExecutors();
            EventGluer.ClearEvents();
            _crashedNodesInspector.ClearNodesInfo();
            SaveNodes(false, forcedSave:true);
            
            SaveCachedFileMetaData();

            InitializeLSRTree(reInitState);
            RemoveUnusedChunkedFiles();

            using (new PerformanceLogger("Принудительная сборка мусора"))
            {
                GC.Collect();
            }

            // The controller is initialized again with a fresh environment before its executors
            // are started.
            SyncTaskContoller.Init(GetSyncTaskEnvironment());
            SyncTaskContoller.RunAllExecutors(ref _exitFromMainThread);

            RunMonitors();

            // The request is cleared and the read time reset, so the next periodic rebuild is 600
            // s away.
            reInitState = ReInitState.NotNeeded;
            dateOfLastReadLSRTree = DateTime.UtcNow;
            #endregion
        }

        private SyncTaskEnvironment GetSyncTaskEnvironment()
        {
            // The controller is passed into its own environment together with the shared monitors,
            // providers, settings, inspector and cache.
            return new SyncTaskEnvironment(FileMonitors,
                                           SyncProviders,
                                           _accountSettings,
                                           _globalSettings,
                                           _crashedNodesInspector,
                                           _cacheFileMetaDataController, SyncTaskContoller);}

        private void RemoveUnusedChunkedFiles()
        {
            try
            {
                // Chunked-file records whose path no longer has a node in the rebuilt tree are
                // removed. For records that do not go from local to remote, the temp file is
                // deleted first. A failed delete is logged, and the record is removed anyway.
                List<ChunkedFileMetaData> chunkedFileMetaDatas = _syncRepository.GetChunkedFiles(null);
                if (chunkedFileMetaDatas != null)
                {
                    foreach (ChunkedFileMetaData chunkedFileMetaData in chunkedFileMetaDatas)
                    {
                        if (LSRTree.FindByID(chunkedFileMetaData.RelativePath) == null)
                        {
                            try
                            {
                                if (!chunkedFileMetaData.IsFromLocalToRemote)
                                {
                                    var tempPath = FileHelper.GetAbsolutePath(chunkedFileMetaData.TempFileRelativePath, _accountSettings.SyncPath);
                                    FileHelper.DeleteFile(tempPath);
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
                            LogWriter.Instance.Write(String.Format("Удаление неактуального объекта: ChunkedFileMetaData...{0}{1}", Environment.NewLine, chunkedFileMetaData.ToString()), LogType.Performance);
                            _syncRepository.DeleteChunkedFileMetaData(chunkedFileMetaData.RelativePath, chunkedFileMetaData.IsFromLocalToRemote);
                        }
                    }
                }
            }
            catch (TORVOVIADiskRepositoryException ex)
            {
                LogWriter.Instance.Write(ex);
                HaltSync("Возникла ошибка при работе с локальным хранилищем BELTANOR.Диск: возможно, не хватает места на диске, или поврежден системный файл хранилища");
            }
        }

        public SyncSummaryInfo GetSyncSummaryInfo()
        {
            // The method waits at most 200 ms for each lock. When a lock cannot be taken, the
            // previous summary is returned.
            if (Monitor.TryEnter(_syncRoot, TimeSpan.FromMilliseconds(200)))
            {
                try
                {
                    // When stopped and no summary exists yet, one is built from the stored
                    // last-sync objects, with zero progress.
                    if (LSRTree == null && SyncStatus == SyncStatus.Stopped && _syncSummaryInfo == null)
                    {
                        var lastSyncObjects = ReadLastSyncObjectsFromDB();
                        if (lastSyncObjects != null && lastSyncObjects.Count > 0)
                        {
                            _syncSummaryInfo = new SyncSummaryInfo(lastSyncObjects, 0, new TimeSpan(), 0, 0);
                        }
                    }
                    if (LSRTree != null && !TreeInitialization && Monitor.TryEnter(LSRTree.SyncRoot, TimeSpan.FromMilliseconds(200)))
                    {
                        try
                        {
                            try
                            {
                                var lastSyncObjects = LSRTree.GetLastSynchronizedObjects(20);
                                // Fewer than 20 recent objects, while the tree holds more nodes,
                                // means the list is topped up from the tree before the summary is
                                // built.
                                if (lastSyncObjects.Count < 20 && lastSyncObjects.Count < LSRTree.DictionaryOfAllNodes.Count)
                                {
                                    var syncObjects = LSRTree.ExtractLastSynchronizedObjects(20);
                                    LSRTree.AttachLastSyncObjects(syncObjects);
                                }

                                int countOfSyncObjects = 0;
                                int percentOfSyncCompletion = LSRTree.CalcPercentOfSyncCompletion(ref countOfSyncObjects);
                                // A computed 100 is shown as 99 while the count reported next to
                                // it is non-zero. Example: 100 with count 3 becomes 99; 100 with
                                // count 0 stays 100.
                                if (countOfSyncObjects != 0 && percentOfSyncCompletion == 100)
                                {
                                    percentOfSyncCompletion = 99;
                                }

                                _syncSummaryInfo = new SyncSummaryInfo(lastSyncObjects,
                                                                       percentOfSyncCompletion,
                                                                       new TimeSpan(),
                                                                       LSRTree.UnsynchronizedNodes != null
                                                                           ? LSRTree.UnsynchronizedNodes.Count
                                                                           : 0,
                                                                       countOfSyncObjects);
                            }
                            catch (Exception ex)
                            {
                                LogWriter.Instance.Write(ex);
                            }
                        }
                        finally
                        {
                            Monitor.Exit(LSRTree.SyncRoot);
                        }
                    }
                }
                finally
                {
                    Monitor.Exit(_syncRoot);
                }
            }
            // A clone is returned, so callers cannot change the cached summary.
            return _syncSummaryInfo != null ? (SyncSummaryInfo)_syncSummaryInfo.Clone() : null;
        }

        private void SaveCachedFileMetaData()
        {
            try
            {
                // Cache entries are kept only for paths of nodes that are not broken; the trimmed
                // cache is then written to the database.
                if (LSRTree != null)
                {
                    List<LSRTreeNode> unbrokenNodes = LSRTree.GetAllNodesByPredicate(c => !c.IsBrokenNode);
                    if (unbrokenNodes != null)
                    {
                        List<string> relativePaths = unbrokenNodes.ConvertAll(c => c.NodeID);
                        _cacheFileMetaDataController.RemoveObjectsFromCacheExceptRelativePaths(relativePaths);
                    }
                    
                    _cacheFileMetaDataController.SaveInDB();
                }
            }
            catch (TORVOVIADiskRepositoryException ex)
            {
                LogWriter.Instance.Write(ex);
                HaltSync("Возникла ошибка при работе с локальным хранилищем BELTANOR.Диск: возможно, не хватает места на диске, или поврежден системный файл хранилища");
            }
        }

        /// <summary>
        /// Получить путь к файлу блокировки папки синхронизации
        /// </summary>
        private string GetLockFilePath()
        {
            // Returns null when no sync path is set.
            if (_accountSettings != null && !String.IsNullOrEmpty(_accountSettings.SyncPath))
            {
                // The result is the canonical sync path followed by ".TORVOVIADisk\lock". This
                // assumes the canonical path ends with a separator.
                return String.Format("{0}{1}\\{2}", FileHelper.GetCanonicalPathFromPathString(_accountSettings.SyncPath),
                                     ".TORVOVIADisk", "lock");
            }
            return null;
        }

        private void RunMonitors()
        {
            using (new PerformanceLogger("RunMonitors"))
            {
                // Monitors are not started after a halt or a stop has set the exit flag.
                if (_exitFromMainThread)
                {
                    return;
                }

                foreach (FileMonitorType fileMonitorType in FileMonitors.Keys)
                {
                    FileMonitors[fileMonitorType].Run();
                }
            }
        }

        /// <summary>
        /// Остановить процесс синхронизации
        /// </summary>
        private void StopSynchronization()
        {
            using (new PerformanceLogger("StopSynchronization"))
            {
                // The exit flag is set first, so the loop ends at its next check while monitors
                // and executors are being stopped.
                _exitFromMainThread = true;

                StopMonitors();
                StopExecutors();

                if (MainThread != null && MainThread.IsAlive)
                {
                    
                    // The thread gets up to 200 ms to leave on its own, except during a tree
                    // rebuild or a conflict pass. After that it is aborted in every case.
                    if (!TreeInitialization && !ResolvingConflicts)
                    {
                        MainThread.Join(200);       
                    }
                    
                    MainThread.Abort();
                }

                if (isInit)
                {
                    // Saves only when Init completed; the 10 s limit in SaveNodes still applies.
                    SaveNodes(true);
                }

                if (EventGluer != null)
                {
                    EventGluer.ClearEvents();
                }

                // The root is written with NotDefined, so the shell stops showing sync progress
                // for this folder.
                IconOverlayHelper.WriteRootOfTreeInSharedMemory(ref SharedMemoryFileHandler, UserFileMapName, LSRTree, SyncStatus.NotDefined,
                                                                _accountSettings);
                ClearIconOverlayTimer();
                InitIconOverlayTimer();
                _crashedNodesInspector.ClearNodesInfo();
            }
        }

        private void DisposeTimers()
        {
            // Only the restart timer is disposed here; the icon timer disposes itself after it
            // fires.
            if(_RestartTimer != null)
                _RestartTimer.Dispose();
        }

        private void CloseSharedMemory()
        {
            // The handle is closed and reset to zero, so later writes start from a closed mapping.
            SharedMemoryHelper.CloseHandle(SharedMemoryFileHandler);
            SharedMemoryFileHandler = IntPtr.Zero;
        }

        private void UnlockSyncFolder()
        {
            if (FileLock != null)
            {
                // A failed unlock is only logged; callers go on regardless.
                bool unlockResult = FileLock.Unlock();
                if (!unlockResult)
                {
                    LogWriter.Instance.Write(
                        String.Format("Не удалось снять блокировку с папки синхронизации '{0}'",
                                      _accountSettings.SyncPath), LogType.ErrorPerformance);
                }
            }
        }

        /// <summary>
        /// Остановить исполнителей
        /// </summary>
        private void StopExecutors()
        {
            // The using covers the if statement. Stopping the executors is followed by closing any
            // forms the controller has open.
            using(new PerformanceLogger())
            if (SyncTaskContoller != null)
            {
                SyncTaskContoller.StopAllExecutors();
                SyncTaskContoller.CloseAllActiveForms();
            }
        }

        /// <summary>
        /// Остановить мониторы файловой системы
        /// </summary>
        private void StopMonitors()
        {
            using (new PerformanceLogger())
            {
                // Stops whichever monitors the current dictionary holds; both are created by
                // InitFileMonitors.
                foreach (FileMonitorType fileMonitorType in FileMonitors.Keys)
                {
                    FileMonitors[fileMonitorType].Stop();
                }
            }
        }

        private void Run(object _object)
        {
            LogWriter.Instance.Write("Был вызван SynchronizationContext.Run(object _object)", LogType.ErrorPerformance);
            // The one-shot restart timer is disposed when it fires. Run then acts only if the
            // status is still Stopped or Crashed, so a sync restarted by hand in the meantime is
            // left alone.
            _RestartTimer.Dispose();
            Run();
        }

        private static bool IsContainsThreadState(ThreadState SomeThreadState, ThreadState checkedThreadState)
        {
            // ThreadState is a flags enum, so the test checks whether every bit of the wanted
            // state is set. Example: WaitSleepJoin|AbortRequested (32|128) masked with
            // AbortRequested (128) gives 128, so the result is true.
            return (SomeThreadState & checkedThreadState) == checkedThreadState;
        }

        private FileSystemObjectMetaData GetRemoteValueOfFileSystemObjectByPath(string absPath, bool isFolder)
        {
            FileSystemObjectMetaData result = null;

            // The absolute path is turned into a node ID relative to SyncPath; the folder flag
            // selects the folder form of the path. A missing node or a node without a Remote value
            // gives null.
            string relativePath = FileHelper.GetRelativePath(absPath, SyncPath, isFolder);
            TreeNode tn = LSRTree.FindByID(relativePath);
            if (tn != null && tn.Data != null)
            {
                FileSystemObjectMetaData remoteObject = (tn.Data as LSRTreeNode)[LSRNodeType.Remote];
                if (remoteObject != null)
                {
                    return remoteObject;
                }
            }
            return result;
        }

        /// <summary>
        /// Получить метаданные облачного файлового объекта
        /// </summary>
        /// <param name="absPath">Путь к файловому объекту</param>
        /// <returns>метаданные облачного файлового объекта</returns>
        public FileSystemObjectMetaData TryToGetRemoteValueOfFileSystemObjectByPath(string absPath)
        {
            FileSystemObjectMetaData result = null;
            try
            {
                // A trailing backslash marks a folder. A path without one could name either a
                // folder or a file, so the folder form is tried first and the file form second.
                // Errors are logged and give null.
                bool isFolder = absPath.EndsWith("\\");
                if (!isFolder)
                {
                    result = GetRemoteValueOfFileSystemObjectByPath(absPath, true);
                    if (result != null)
                    {
                        return result;
                    }
                }
                result = GetRemoteValueOfFileSystemObjectByPath(absPath, isFolder);
            }
            catch (ThreadAbortException) { throw; }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
            }

            return result;
        }

        public LSRTreeNode AttachLocalFileObject(string absPath)
        {
            // The MD5 hash is computed only for files; folders get an empty string.
            FileSystemInfo localFileSystemInfo = FileSystemInfo.GetFileInfo(absPath);
            string md5Hash = !localFileSystemInfo.isFolder ? FileHelper.GetMd5Hash(absPath) : String.Empty;

            FileSystemObjectMetaData localValue = new FileSystemObjectMetaData(localFileSystemInfo, SyncPath, md5Hash);
            // With a tree, the value goes into the node's Local slot and the tree's node is
            // returned. Without a tree, or when no node is found, a new unattached node holding
            // only the Local value is returned.
            if (LSRTree != null)
            {
                LSRTree.AddValueToNode(localValue, LSRNodeType.Local);

                TreeNode tn = LSRTree.FindByID(localValue.RelativePath);
                if (tn != null && tn.Data != null)
                {
                    return (LSRTreeNode)tn.Data;
                }
            }
            return new LSRTreeNode(LSRNodeType.Local, localValue);
        }
    }
}
