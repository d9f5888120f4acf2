/*
 * Turns remote file-change notifications from a dispatcher channel into file-monitor events for a
 * single account. The constructor attaches OnMessage to the channel. Init stores the account
 * settings and the path checker, Run finds the account's remote sync provider and subscribes
 * through the stomp service extension, and Stop unsubscribes. A message that passes OnMessage's
 * account, channel and subscription filter goes to ExtractEventByMessage. That method splits it
 * into JSON objects, resolves file and parent IDs to relative paths through the sync provider, and
 * keeps that provider's ID registry current. It then raises add, copy, delete, move, rename or
 * change events unless NeedToSkipEvent rejects them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Lib;
using NormeVio.Common;
using NormeVio.DomainModel.Data;
using NormeVio.DomainModel.Logic.Monitors;
using NormeVio.DomainModel.Models;

namespace NormeVio.DomainModel.Logic
{
    /// <summary>
    /// Класс отвечающий за события от stomp.
    /// </summary>
    public class TORVOVIADiskMonitor : BaseFileMonitor
    {
        /// <summary>
        /// Objects whose ParentId equals COMMON_DOCS_PARENTID, or whose RootId differs from
        /// MYDOCS_AS_ROOTID, are dropped in ExtractEventByMessage. SBISDISK_CHANNEL_NAME is both
        /// the dispatcher channel and the channel passed to Subscribe and Unsubscribe.
        /// </summary>
        private const string COMMON_DOCS_PARENTID = "commondocs";
        private const string SBISDISK_CHANNEL_NAME = "sbisdisk.file-event";
        private const string STOMP_SERVICE_VERSION = "1.0.0.0";
        private const string STOMP_SERVICE_NAME = "StompService";
        private const string MYDOCS_AS_ROOTID = "mydocs";

        #region Private Members

        /// <summary>
        /// Провайдер синхронизации.
        /// </summary>
        private TORVOVIADiskSyncProvider _syncProvider;

        private string _torvoviaDiskAccountID;

        /// <summary>
        /// Объект для блокировки доступа.
        /// </summary>
        private object _lockObject = new object();        

        #endregion

        /// <summary>
        /// Конструктор.
        /// </summary>
        public TORVOVIADiskMonitor()
        {                        
            // The handler is attached before Init and Run, so messages can arrive early. OnMessage
            // ignores them until AccountID is set and Subscribed is true.
            TORVOVIAPluginGlobalContext.Instance.DispatcherSubscribe(SBISDISK_CHANNEL_NAME, OnMessage);
        }

        /// <summary>
        /// Returns true to drop an event. The checks run in order: a path rejected by the checker,
        /// then a rename whose paths and names are the same before and after, then the base class
        /// rules. The second check means that a property-change message which moves and renames
        /// nothing raises no event.
        /// </summary>
        public override bool NeedToSkipEvent(FileMonitorEventArgs eventArgs)
        {
            if (!CheckEventByPathAndBlackList(eventArgs))
            {
                return true;
            }

            if ((eventArgs.ActionType == FileMonitorActionType.RenameFile
                || eventArgs.ActionType == FileMonitorActionType.RenameFolder)
                && eventArgs.RelativePathAfter == eventArgs.RelativePathBefore 
                && eventArgs.NameAfter == eventArgs.NameBefore)
            {
                return true;
            }

            return base.NeedToSkipEvent(eventArgs);            
        }

        #region Public Methods        

        /// <summary>
        /// Инициализировать.
        /// </summary>
        public override void Init(TORVOVIADiskAccountInfo accountSettings, TORVOVIADiskGlobalSettings globalSettings, FilePathChecker filePathChecker)
        {
            // Only stores state; nothing is subscribed until Run is called. SyncPath and
            // FilePathChecker set here are what CheckEventByPathAndBlackList relies on.
            _accountSettings = accountSettings;
            this.FilePathChecker = filePathChecker;
            SyncPath = accountSettings.SyncPath;
            _torvoviaDiskAccountID = accountSettings.TORVOVIADiskAccountID();            
        }

        /// <summary>
        /// Запустить.
        /// </summary>
        public override void Run()
        {
            string torvoviaDiskAccountID;
            
            // Run and Stop share this lock, so the provider lookup, subscribing and unsubscribing
            // never overlap between them.
            lock (_lockObject)
            {
                try
                {
                    torvoviaDiskAccountID = _accountSettings.TORVOVIADiskAccountID();                    
                    // The account must already have an entry in the global sync-context map whose
                    // Remote provider is a TORVOVIADiskSyncProvider. Otherwise the lookup or the
                    // cast throws, the error is logged, InitStompClient is skipped and the monitor
                    // stays unsubscribed.
                    _syncProvider = (TORVOVIADiskSyncProvider)TORVOVIAPluginGlobalContext.Instance.DicTORVOVIADiskAccountIDToSyncContexts[torvoviaDiskAccountID].SyncProviders[SyncProviderType.Remote];
                    InitStompClient();                    
                }
                catch (ThreadAbortException)
                {
                    // Thread aborts are passed on instead of being logged and swallowed by the
                    // general handler below.
                    throw;
                }
                catch (Exception e)
                {
                    LogWriter.Instance.Write(e);    
                }
            }
        }

        private void InitStompClient()
        {
            // AccountID is built from the settings' SID and domain. OnMessage compares every
            // incoming account against it, and it stays null until Run gets this far.
            AccountID = new AccountID(new Sid(_accountSettings.SID), _accountSettings.Domain);

            // A repeated Run unsubscribes first, so it re-registers instead of subscribing on top
            // of an existing subscription.
            if (Subscribed)
            {
                SubscribeOrUnsubscribe(false);
            }

            SubscribeOrUnsubscribe(true);
        }

        /// <summary>
        /// Закрыть клиента.
        /// </summary>
        private void Close()
        {
            // skippedEvents is cleared even if unsubscribing failed, because
            // SubscribeOrUnsubscribe logs its own errors and does not throw.
            SubscribeOrUnsubscribe(false);
            skippedEvents.Clear();
        }

        private void SubscribeOrUnsubscribe(bool subscribe)
        {   
            Plugin.TORVOVIAObject stompService = null;         
            try
            {
                // A fresh extension handle is obtained for each call and is released in the
                // finally block whether or not the call succeeded.
                stompService = TORVOVIAPluginGlobalContext.Instance.DispatcherGetExtension(STOMP_SERVICE_NAME, STOMP_SERVICE_VERSION, new Json.JsonObject());

                if (subscribe)
                {                
                    TORVOVIAPluginGlobalContext.Instance.DispatcherCallExtensionMethod(stompService, "Subscribe", AccountID, _accountSettings.SID, SBISDISK_CHANNEL_NAME, TORVOVIAPluginGlobalContext.Instance.InstallID);
                }
                else
                {
                    TORVOVIAPluginGlobalContext.Instance.DispatcherCallExtensionMethod(stompService, "Unsubscribe", AccountID, SBISDISK_CHANNEL_NAME, TORVOVIAPluginGlobalContext.Instance.InstallID);
                }

                // The flag changes only after the extension call returns normally. If the call
                // throws, the error is logged and Subscribed keeps its previous value.
                Subscribed = subscribe;
            }
            catch (Exception e)
            {
                LogWriter.Instance.Write(e);
            }
            finally
            {
                if (stompService != null)
                {
                   TORVOVIAPluginGlobalContext.Instance.DispatcherReleaseExtension(stompService);
                }
            }            
        }

        /// <summary>
        /// Остановить.
        /// </summary>
        public override void Stop()
        {            
            lock (_lockObject)
            {
                try
                {                    
                    // AccountID is null if Run never reached InitStompClient, in which case an
                    // empty string is logged.
                    LogWriter.Instance.Write(string.Format("TORVOVIADiskMonitor: Stop ({0})", AccountID.HasValue ? AccountID.Value.ToString() : string.Empty), LogType.InfoLog);
                    Close();
                }
                catch (ThreadAbortException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    LogWriter.Instance.Write(e);                    
                }
            }
        }

        #endregion

        #region StompEvents

        public void OnMessage(Json.JsonObject eventInfo)
        {
            // The casts assume the message holds AccountID, Channel and Message as JSON strings.
            AccountID accountID = Lib.AccountID.Parse(((Json.JsonString)eventInfo["AccountID"]).Value);
            string name = ((Json.JsonString)eventInfo["Channel"]).Value;
            var messageData = ((Json.JsonString)eventInfo["Message"]).ToString();
            // A null AccountID never equals a parsed one, so messages are dropped before Run has
            // completed. Messages for other accounts, for other channels, or arriving while
            // unsubscribed are dropped too.
            if (AccountID == accountID && name == SBISDISK_CHANNEL_NAME && Subscribed)
                ExtractEventByMessage(messageData);
        }             

        /// <summary>
        /// вызывается при получении сообщения
        /// </summary>
        /// <param name="rawMessage"> Текст сообщения.</param>
        private void ExtractEventByMessage(string rawMessage)
        {
	        var sourceMessage = string.Empty;
            try
            {
                // Unescapes the payload: each doubled backslash becomes a single one and each
                // backslash-quote becomes a plain quote, so the embedded JSON can be parsed.
                sourceMessage = rawMessage.Replace(@"\\", @"\").Replace("\\\"", "\"");
                char[] separator = { '{', '}' };              

                // Splitting on both braces leaves each object's inner text at an odd index. For
                // {"a":1}{"b":2} the parts are: empty, "a":1, empty, "b":2, empty. Indices 1 and 3
                // are rewrapped in braces and parsed one at a time.
                string[] array = sourceMessage.Split(separator);
                for (int i = 1; i < array.Length; i += 2)
                {
                    sourceMessage = string.Format("{{{0}}}", array[i]);

                    Json.JsonObject jsonObj = Json.JsonConvert.Deserialize<Json.JsonObject>(sourceMessage);
                    // An object without FileType ends processing of the whole message, including
                    // any objects after it. The root and parent filter below skips only the
                    // current object.
                    if (!jsonObj.ContainsKey("FileType"))
                    {
	                    return;
                    }

                    //Узнаем тип изменений внесенных в обьект
                	int eventType = jsonObj["EventType"].ToString()[0] - '0';
                    // eventType is the first character of EventType taken as a digit, so '4' gives
                    // 4. FileType "0" marks a folder; this decides whether MD5 is read and whether
                    // built paths end in a backslash.
                    bool newFolder = jsonObj["FileType"].ToString() == "0";
                    bool bStreamFormalizedFile = jsonObj["FileType"].ToString() == "3";

                    //Данные события
                    string uuidParent = JsonParserApi.TryGetValue(jsonObj, "ParentId", "");
                    // Missing keys fall back to empty strings, except RootId, which defaults to
                    // mydocs so that objects without it pass the root filter.
                    string uuidObject = JsonParserApi.TryGetValue(jsonObj, "FileId", "");
                    string modifyDateAsString = JsonParserApi.TryGetValue(jsonObj, "ModifyDate", "");                    
                    string createDateAsString = JsonParserApi.TryGetValue(jsonObj, "CreationDate", "");                   
                    string objectName = JsonParserApi.TryGetValue(jsonObj, "FileName", "");
                    string MD5 = (newFolder) ? "" : JsonParserApi.TryGetValue(jsonObj, "MD5", "");
                    string parentId = JsonParserApi.TryGetValue(jsonObj, "ParentId", "");                                        
                    string uuidSourceFile = JsonParserApi.TryGetValue(jsonObj, "SourceFileId", "");
                    string rootId = JsonParserApi.TryGetValue(jsonObj, "RootId", "mydocs");

                    if (parentId == COMMON_DOCS_PARENTID ||  rootId != MYDOCS_AS_ROOTID)
                    {
                        //с полного диска только события с Моих документов
                        continue;
                    }

                    // For FileType "3" the name given in the message is replaced by
                    // FillNameOfFormalizedFile's result before any path is built from it.
                    if (bStreamFormalizedFile)
                    {
                        objectName = FillNameOfFormalizedFile(uuidObject, objectName);
                    }

                    #region Обработка события События
                    // Types 0 and 6 both raise an add event. The new path is the parent's
                    // registered path joined with the name. The object ID is registered under that
                    // path before the skip check, so registration happens even for events that are
                    // then skipped.
                    if (eventType == 0 /*Адд*/ || eventType == 6 /*СтримФолдер*/)
                    {
	                    string relativePathAfter = FileSystemObjectMetaData.GetRelativePath(_syncProvider.GetRelativePath(uuidParent), objectName, newFolder ? FileSystemObjectType.Folder : FileSystemObjectType.File);
                        if (relativePathAfter != null)
                        {
                            FileMonitorEventArgs fileMonitorEventArgs = CreateFileMonitorEventArgs(relativePathAfter, "", objectName, "");
                            if (newFolder)
                            {
                                fileMonitorEventArgs.ActionType = FileMonitorActionType.AddFolder;
                            }
                            else
                            {
                                fileMonitorEventArgs.ActionType = FileMonitorActionType.AddFile;
                                fileMonitorEventArgs.RangeMD5 = MD5;
                            }

                            // Unparsable dates become the current UTC time, as set by
                            // ParseDateOfEvent.
                            ParseDateOfEvent(createDateAsString, out fileMonitorEventArgs.dateCreate);
                            ParseDateOfEvent(modifyDateAsString, out fileMonitorEventArgs.dateModify);                 
                            _syncProvider.RegisterID(uuidObject, relativePathAfter);                            

                            if (!NeedToSkipEvent(fileMonitorEventArgs))
                            {
                                OnAdd(fileMonitorEventArgs);
                            }
                        }
                        else
                        {
                            NormeVio.Common.LogWriter.Instance.Write("REMOTE_MONITOR: Не удалось обнаружить путь по uuid", LogType.WarningLog);
                        }

                        NormeVio.Common.LogWriter.Instance.Write("REMOTE_MONITOR: file create or recover message");
                    }
                    else if (eventType == 5) //Событие копирование произведено
                    {
                        // The source file's ID is looked up, so the path returned is the source
                        // name under the target parent. Its parent folder is then joined with the
                        // copy's own name, which may differ. If the source is not registered,
                        // nothing is raised or logged for this object.
                        FileMonitorEventArgs fileMonitorEventArgs = CreateProperty(uuidParent, uuidSourceFile);
                        if (fileMonitorEventArgs != null)
                        {
                            fileMonitorEventArgs.RelativePathAfter = FileSystemObjectMetaData.GetRelativePath(FileSystemObjectMetaData.GetParentRelativePath(fileMonitorEventArgs.RelativePathAfter), objectName, newFolder ? FileSystemObjectType.Folder : FileSystemObjectType.File);
                            fileMonitorEventArgs.NameAfter = objectName;
                            // NameAfter becomes the copy's name while NameBefore keeps the
                            // source's name. A trailing backslash on the rebuilt path chooses
                            // CopyFolder over CopyFile.
                            fileMonitorEventArgs.ActionType = fileMonitorEventArgs.RelativePathAfter.EndsWith('\\'.ToString()) ? FileMonitorActionType.CopyFolder : FileMonitorActionType.CopyFile;
                            _syncProvider.RegisterID(uuidObject, fileMonitorEventArgs.RelativePathAfter);
                            if (!NeedToSkipEvent(fileMonitorEventArgs))
                            {
                                OnCopy(fileMonitorEventArgs);                                
                            }

                            NormeVio.Common.LogWriter.Instance.Write("REMOTE_MONITOR: file copy message");
                        }
                    }
                    else if (eventType == 3) //Событие удаления произведено та кже событие при котором из папки удаляется файл                    
                    {
                        // The object's registered path is read through CreateProperty before
                        // UnRegisterIDOfDeletedObject is called for it. RelativePathBefore keeps
                        // the folder's trailing backslash that selects DeleteFolder.
                        FileMonitorEventArgs fileMonitorEventArgs = CreateProperty(uuidParent, uuidObject);
                        if (fileMonitorEventArgs != null)
                        {
                            fileMonitorEventArgs.ActionType = fileMonitorEventArgs.RelativePathBefore.EndsWith('\\'.ToString()) ? FileMonitorActionType.DeleteFolder : FileMonitorActionType.DeleteFile;                                                                                   

                            _syncProvider.UnRegisterIDOfDeletedObject(uuidObject);
                            if (!NeedToSkipEvent(fileMonitorEventArgs))
                            {
                                OnDelete(fileMonitorEventArgs);
                            }

                            NormeVio.Common.LogWriter.Instance.Write("REMOTE_MONITOR: file delete message");
                        }
                    }
                    else if (eventType == 4 /*переименовании объекта*/)
                    {                        
                        // The parent here is the destination. RelativePathAfter is the
                        // destination's path plus the object's name, and RelativePathBefore is the
                        // object's registered path. Both are read before RegisterIDOfMovedObject
                        // records the new parent.
                        FileMonitorEventArgs fileMonitorEventArgs = CreateProperty(uuidParent, uuidObject);                        
                        if (fileMonitorEventArgs != null)
                        {
                            fileMonitorEventArgs.ActionType = fileMonitorEventArgs.RelativePathAfter.EndsWith('\\'.ToString()) ? FileMonitorActionType.MoveFolder : FileMonitorActionType.MoveFile;                            

                            _syncProvider.RegisterIDOfMovedObject(uuidObject, uuidParent);
                            if (!NeedToSkipEvent(fileMonitorEventArgs))
                            {
                                OnMove(fileMonitorEventArgs);
                            }

                            NormeVio.Common.LogWriter.Instance.Write("REMOTE_MONITOR: file move message");
                        }                        
                    }
                    else if (eventType == 1) //Событие изменения свойств объекта
                    {                        
                        // The after path joins the parent's registered path, the new name and, for
                        // folders, a backslash. The before path is read before
                        // RegisterIDOfRenamedObject is called. Example: parent Docs\ with name
                        // b.txt gives Docs\b.txt; if the object was registered as Docs\a.txt, the
                        // before path is Docs\a.txt and nameBefore is a.txt.
                        string objectNameAfter = objectName;
                        string relativePathAfter = _syncProvider.GetRelativePath(uuidParent) + objectNameAfter + (newFolder ? '\\'.ToString() : "");
                        string relativePathBefore = _syncProvider.GetRelativePath(uuidObject);
                        
                        if (relativePathAfter != null && relativePathBefore != null)
                        {
                            _syncProvider.RegisterIDOfRenamedObject(uuidObject, objectNameAfter);

                            string nameBefore = FileHelper.GetNameOfFileOrFoderByPath(relativePathBefore);

                            FileMonitorEventArgs fileMonitorEventArgs = CreateFileMonitorEventArgs(relativePathAfter,
                                                                                                      relativePathBefore,
                                                                                                      objectNameAfter,
                                                                                                      nameBefore);

                            if (newFolder)
                            {
                                fileMonitorEventArgs.ActionType = FileMonitorActionType.RenameFolder;
                            }
                            else
                            {
                                fileMonitorEventArgs.ActionType = FileMonitorActionType.RenameFile;
                                fileMonitorEventArgs.RangeMD5 = MD5;
                            }

                            ParseDateOfEvent(createDateAsString, out fileMonitorEventArgs.dateCreate);
                            ParseDateOfEvent(modifyDateAsString, out fileMonitorEventArgs.dateModify);                            
                            
                            if (!NeedToSkipEvent(fileMonitorEventArgs))
                            {
                                OnRename(fileMonitorEventArgs);
                            }                            
                        }
                        else
                        {
                            NormeVio.Common.LogWriter.Instance.Write(string.Format("REMOTE_MONITOR: Не удалось обнаружить пути по uuid (sourcemessage='{0}')", sourceMessage), LogType.WarningLog);
                        }

                        NormeVio.Common.LogWriter.Instance.Write("REMOTE_MONITOR: file property change message");
                    }
                    else if (eventType == 2) //Событие изменения бинарных данных объекта
                    {                        
                        // The after path is the parent's path plus the registered name, and the
                        // before path is the registered path. A trailing backslash on the after
                        // path picks ChangeFolder over ChangeFile.
                        FileMonitorEventArgs fileMonitorEventArgs = CreateProperty(uuidParent, uuidObject);
                        if (fileMonitorEventArgs != null)
                        {
                            fileMonitorEventArgs.ActionType = fileMonitorEventArgs.RelativePathAfter.EndsWith('\\'.ToString()) ? FileMonitorActionType.ChangeFolder : FileMonitorActionType.ChangeFile;                            
                            if (!NeedToSkipEvent(fileMonitorEventArgs))
                            {
                                OnChange(fileMonitorEventArgs);
                            }

                            NormeVio.Common.LogWriter.Instance.Write("REMOTE_MONITOR: file binary data change message");
                        }
                    }
                    #endregion
                }

            }
            catch (Exception e)
            {
                // A failure on one object abandons the rest of the message; the error and the raw
                // message are logged.
                NormeVio.Common.LogWriter.Instance.Write(string.Format("_stompClient: ошибка обработки события OnMessage: {0}  сообщение: {1}", e.ToString(), rawMessage, sourceMessage), LogType.ExceptionLog);
            }
        }

        /// <summary>
        /// Resolves a name in three steps. First it tries the Name from metadata fetched through
        /// the remote controller, then the last segment of the object's registered path, and
        /// finally the name from the message. Failures in the first two steps are logged and fall
        /// through to the next step; thread aborts are rethrown.
        /// </summary>
        private string FillNameOfFormalizedFile(string uuidCompleteObject, string originObjectName)
        {
            string metaData;
            FileSystemObjectMetaData fileSystemObjectMetaData;

            try
            {
                metaData = _syncProvider.RemoteController.GetMetaData(uuidCompleteObject, false);
                fileSystemObjectMetaData = new FileSystemObjectMetaData();
                _syncProvider.FillFileSystemObjectMetaData(metaData, fileSystemObjectMetaData);

                return fileSystemObjectMetaData.Name;
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (Exception e)
            {
                LogWriter.Instance.Write(e);
            }

            try
            {
                string sourceRelativePath = _syncProvider.GetRelativePath(uuidCompleteObject, true);
                if (!string.IsNullOrEmpty(sourceRelativePath))
                {
                    var nameOfObject = FileHelper.GetNameOfFileOrFoderByPath(sourceRelativePath);
                    if (!string.IsNullOrEmpty(nameOfObject))
                    {
                        return nameOfObject;
                    }
                }
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (Exception e)
            {
                LogWriter.Instance.Write(e);
            }

            return originObjectName;
        }       

        /// <summary>
        /// Falls back to the current UTC time with a warning when the text cannot be parsed.
        /// DateTime.TryParse reads the text using the current culture.
        /// </summary>
        private static void ParseDateOfEvent(string someDateAsString, out DateTime date)
        {
            if (!DateTime.TryParse(someDateAsString, out date))
            {
                LogWriter.Instance.Write("TORVOVIADiskMonitor - Не удалось извлечь дату", LogType.WarningLog);
                date = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Проверяет, не попадает ли событие в черный список
        /// </summary>
        /// <param name="someEvent"></param>
        /// <returns>Возвращает True, если событие проходит проверки</returns>
        private bool CheckEventByPathAndBlackList(FileMonitorEventArgs someEvent)
        {                        
            // Returns true, so the event is allowed, when the check cannot run: a null event, an
            // empty SyncPath or no FilePathChecker. Otherwise both the after path and the before
            // path must be allowed.
            if (someEvent != null
                && !string.IsNullOrEmpty(SyncPath)
                && this.FilePathChecker != null)
            {
                if (!CheckRelativePath(someEvent.RelativePathAfter)
                    || !CheckRelativePath(someEvent.RelativePathBefore))
                {
                    return false;
                }                
            }

            return true;
        }

        private bool CheckRelativePath(string someRelativePath)
        {
            // A null or empty path counts as allowed. An add event, whose before path is empty, is
            // therefore judged by its after path alone.
            if (!string.IsNullOrEmpty(someRelativePath))
            {
                string absolutePath = FileHelper.GetAbsolutePath(someRelativePath, SyncPath);
                if (!this.FilePathChecker.AbsolutePathIsAllowed(absolutePath))
                {
                    return false;
                }
            }

            return true;
        }

        private FileMonitorEventArgs CreateFileMonitorEventArgs(string relativePathAfter, string relativePathBefore, string nameAfter, string nameBefore)
        {
            return new FileMonitorEventArgs()
                       {
                           RelativePathAfter = relativePathAfter,
                           RelativePathBefore = relativePathBefore,
                           NameAfter = nameAfter,
                           NameBefore = nameBefore
                       };
     
        }

        /// <summary>
        /// Создание собитий удаления и копирования на основе uuid
        /// </summary>
        /// <param name="uuidCompleteParent">uuid папки, в которой находится или в которую помещается обьект</param>
        /// <param name="uuidCompleteObject">uuid обьекта</param>
        /// <returns>Аргументы события или null, если путь обьекта не найден</returns>
        private FileMonitorEventArgs CreateProperty(string uuidCompleteParent, string uuidCompleteObject)
        {
            // Returns null when the object's ID has no registered path; callers then raise nothing
            // for that object.
            string relativeSourcePath = _syncProvider.GetRelativePath(uuidCompleteObject, true);

            if (string.IsNullOrEmpty(relativeSourcePath))
            {
                return null;
            }

            // Dropping the last two characters skips a folder's trailing backslash, so the search
            // finds the separator before the name. For Docs\Sub\ (9 characters) the search runs
            // over Docs\Su, finds index 4, and nameObject becomes Sub\. For Docs\a.txt the result
            // is a.txt.
            int index = relativeSourcePath.Remove(relativeSourcePath.Length - 2).LastIndexOf('\\');
            string nameObject = (index != -1) ? relativeSourcePath.Remove(0, index + 1) : relativeSourcePath;
            string relativeObjectPath = _syncProvider.GetRelativePath(uuidCompleteParent) + nameObject;

            // The trailing backslash is trimmed only from the names passed on. Both paths keep it,
            // and callers use it to tell folders from files.
            if (nameObject.LastIndexOf('\\') != -1 && nameObject.LastIndexOf('\\') == nameObject.Length - 1)
                nameObject = nameObject.Substring(0, nameObject.LastIndexOf('\\'));

            return CreateFileMonitorEventArgs(relativeObjectPath, relativeSourcePath, nameObject, nameObject); 
        }

        #endregion      

        #region Свойства

        /// <summary>
        /// Set by Init; read by Run, InitStompClient and SubscribeOrUnsubscribe.
        /// </summary>
        private TORVOVIADiskAccountInfo _accountSettings
        {
            get;
            set;
        }

        public FilePathChecker FilePathChecker { get; set; }

        /// <summary>
        /// Синхронизационный путь для аккаунта
        /// </summary>
        /// <value> Папка для синхронизации.</value>
        public string SyncPath { get; set; }

        public string _SID { get; set; }

        /// <summary>
        /// Признак подписки на канал событий.
        /// </summary>
        public bool Subscribed { get; set; }

        public AccountID? AccountID { get; set; }
        #endregion
    }
}
