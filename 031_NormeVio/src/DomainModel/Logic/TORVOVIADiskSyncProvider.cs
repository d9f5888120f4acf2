/*
 * Keeps a local sync tree in step with a remote disk account and pushes local changes to it, all
 * through the IRemoteApi held in RemoteController. Init must succeed first, since most public
 * operations check IsInit and return -1 or null otherwise. Reading the remote side goes two ways.
 * A fresh saved snapshot is replayed with delta items on a temporary tree. Otherwise a
 * multi-threaded hierarchy scan is run, and its result is mapped onto the LSRTree and saved as the
 * new snapshot in SyncRepository. Writes resolve relative paths to remote IDs through
 * RemoteController and choose a whole upload, a rolling-hash patch or a resumable chunked upload
 * by stream size. Chunk progress is persisted in SyncRepository so a later call can resume.
 */
using System;
using NormeVio.DomainModel.Contracts;
using NormeVio.DomainModel.Models;
using System.Collections.Generic;
using NormeVio.DomainModel.Data;
using Lib.Records;
using Json;
using NormeVio.Common;
using System.IO;
using NormeVio.DomainModel.Models.Common;
using Lib;
using System.Threading;
using NormeVio.DomainModel.Logic.Common;

namespace NormeVio.DomainModel.Logic
{
    /// <summary>
    /// Implements ISyncProvider for one account. The integer-returning operations use 0 for success
    /// and negative values for refusal or failure, and several unsupported overloads throw
    /// NotSupportedException instead.
    /// </summary>
    public class TORVOVIADiskSyncProvider : ISyncProvider
    {
        /// <summary>
        /// Value of a record's "Type" field that marks a formalized document; for such records the
        /// display name comes from the first version's FormalizedFile record instead of the
        /// record's own Name.
        /// </summary>
        public const int TypeOfFormalizedDocument = 3;
        /// <summary>
        /// Fallback parent ID used when resolving a deleted path finds no registered ID for any of
        /// its ancestors; the hierarchy listing then starts from here with an empty relative path.
        /// </summary>
        public const string MyDocsUUID = "mydocs";
        /// <summary>
        /// Set to true only at the end of a successful Init; most operations read it and back out
        /// with -1 or null while it is false.
        /// </summary>
        public System.Boolean IsInit { get; set; }
        /// <summary>
        /// Local sync root; it is copied from the account settings in Init and used for temp patch
        /// files, chunk records and the local path handed to the chunk uploader.
        /// </summary>
        public System.String SyncPath { get; set; }
        public IRemoteApi RemoteController { get; set; }
        public TORVOVIADiskAccountInfo AccountSettings { get; set; }
        public TORVOVIADiskGlobalSettings GlobalSettings {get; set;}
        public LastSyncRepository SyncRepository { get; set; }
        public FilePathChecker FilePathChecker { get; set; }

        /// <summary>
        /// Succeeds only when the remote controller can be resolved and the account settings,
        /// global settings and repository are all non-null; otherwise every setting stays as it was
        /// and IsInit is not set.
        /// </summary>
        public void Init(TORVOVIADiskAccountInfo accountSettings,
                         TORVOVIADiskGlobalSettings globalSettings,
                         LastSyncRepository syncRepository, 
                         FilePathChecker filePathChecker)
        {
            // Assigned before the null checks, so RemoteController can hold an instance even when
            // Init ends without setting IsInit.
            RemoteController = TORVOVIAPluginGlobalContext.Instance.ApplicationController.GetInstance<IRemoteApi>();
            if (RemoteController != null &&
                accountSettings != null &&
                globalSettings != null &&
                syncRepository != null)
            {
                // The remote controller receives the session ID and three endpoint addresses, all
                // built on accountSettings.Domain, before any other call is made on it.
                RemoteController.Init(accountSettings.SID,
                                      String.Format("https://{0}/disk/api/v1/service/", accountSettings.Domain),
                                      String.Format("https://{0}/disk/api/v1/upload/", accountSettings.Domain),
                                      String.Format("https://{0}/sbisbuffer/service/torvovia-rpc-service300.dll",accountSettings.Domain));
                AccountSettings = accountSettings;
                GlobalSettings = globalSettings;          
                SyncRepository = syncRepository;
                // SyncPath and AccountSettings.SyncPath hold the same value after Init; some
                // methods read one and some the other.
                SyncPath = accountSettings.SyncPath;
                FilePathChecker = filePathChecker;
                IsInit = true;
            }
        }

        /// <summary>
        /// Resolves the object's relative path against the account's sync root and lets
        /// FilePathChecker decide; the add, change, delete, move, rename and copy paths all run
        /// this check before anything else.
        /// </summary>
        public Boolean IsAllowed(FileSystemObjectMetaData fileSystemObjectMetaData)
        {
            String absPath = FileHelper.GetAbsolutePath(fileSystemObjectMetaData.RelativePath, AccountSettings.SyncPath);
            return FilePathChecker.AbsolutePathIsAllowed(absPath);
        }

        /// <summary>
        /// Returns true only when the response's "result" record has Type equal to
        /// TypeOfFormalizedDocument; an empty or null response gives false, and any parse or
        /// validation error is logged and rethrown.
        /// </summary>
        private Boolean IsFormalizedFile(String responseWithMetaData)
        {
            try{
                if (!String.IsNullOrEmpty(responseWithMetaData))
                {
                    // The response is validated before deserializing, so a failure reported there
                    // ends in the catch block rather than in a half-parsed record.
                    RemoteController.ValidateResponse(responseWithMetaData);
                    JsonObject json = JsonConvert.Deserialize<JsonObject>(responseWithMetaData);
                    Record record = Lib.Records.Record.FromJson(json["result"]);
                    if (record.GetInteger("Type") == TypeOfFormalizedDocument)
                        return true;
                }
                return false;
            }
            catch (Exception ex) 
            {
                LogWriter.Instance.Write(String.Format("TORVOVIADiskSyncProvider IsFormalizedDocument ошибка: {0}; ", ex.ToString()), LogType.GlobalEventsExeption);
                throw;
            }
        }

        /// <summary>
        /// Batch counterpart of FillFileSystemObjectMetaData: "result" is a record set and each
        /// record is matched to the dictionary by its "Id". Records whose Id is not a key are
        /// skipped, and dictionary entries with no matching record keep their old values.
        /// </summary>
        public void FillManyFileSystemObjectMetaData(String responseWithMetaData, Dictionary<String,FileSystemObjectMetaData> dicOfFileSystemObjectMetaData)
        {
            try
            {
                if (!String.IsNullOrEmpty(responseWithMetaData) && dicOfFileSystemObjectMetaData != null)
                {
                    RemoteController.ValidateResponse(responseWithMetaData);
                    JsonObject json = JsonConvert.Deserialize<JsonObject>(responseWithMetaData);
                    RecordSet recordSet = RecordSet.FromJson(json["result"]);
                    // For example, with three records whose Ids are A, B, C and a dictionary
                    // holding B and C, only the B and C entries are refilled by FillMainParams.
                    for (int i = 0; i < recordSet.GetRecordList().Count; i++)
                    {
                        Record record = recordSet[i];
                        String id = record.GetString("Id");
                        if (dicOfFileSystemObjectMetaData.ContainsKey(id))
                            FillMainParams(dicOfFileSystemObjectMetaData[id], record);
                    }
                }
            }
            catch (Exception ex) 
            {
                // The raw JSON goes into the log next to the exception before the rethrow, so the
                // caller still sees the failure.
                LogWriter.Instance.Write(String.Format("TORVOVIADiskSyncProvider FillManyFileSystemObjectMetaData ошибка: {0}; Json: {1}", ex, responseWithMetaData), LogType.GlobalEventsExeption);
                throw;
            }
        }

        /// <summary>
        /// Fills one object from a single-record response. It then makes a second remote call for
        /// rights and, when hashes are present, parses the rolling-hash lists from the same JSON.
        /// </summary>
        public void FillFileSystemObjectMetaData(String responseWithMetaData, FileSystemObjectMetaData fileSystemObjectMetaData)
        {
            try
            {
                if (!String.IsNullOrEmpty(responseWithMetaData) && fileSystemObjectMetaData != null)
                {
                    RemoteController.ValidateResponse(responseWithMetaData);
                    JsonObject json = JsonConvert.Deserialize<JsonObject>(responseWithMetaData);
                    Record resultRec = Lib.Records.Record.FromJson(json["result"]);
                    RecordSet version = FillMainParams(fileSystemObjectMetaData, resultRec);

                    // This must follow FillMainParams, because FileUUID is only set there from the
                    // record's "Id"; a null rights object leaves AccessRightType untouched.
                    FileSystemObjectRight fileSystemObjectRight = RemoteController.GetFileSystemObjectRight(fileSystemObjectMetaData.FileUUID);
                    if(fileSystemObjectRight != null)
                    {
                        FillAccessRight(fileSystemObjectMetaData, fileSystemObjectRight.AccessRightTypeAsInt);
                    }
                    // Hash parsing needs at least one version record, and the raw text must
                    // mention FileCRCHash; that plain substring test avoids walking the JSON when
                    // the server omitted the hashes.
                    if (version.GetRecordList().Count > 0 && responseWithMetaData.Contains("FileCRCHash"))
                        FillRollingHashParameters(fileSystemObjectMetaData, json);
                }
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(String.Format("TORVOVIADiskSyncProvider FillFileSystemObjectMetaData ошибка: {0}; Json: {1}", ex, responseWithMetaData), LogType.GlobalEventsExeption);
                throw;
            }
        }

        /// <summary>
        /// Copies the common record fields onto the metadata object and returns the "Version"
        /// record set so callers can test whether versions exist.
        /// </summary>
        private static RecordSet FillMainParams(FileSystemObjectMetaData fileSystemObjectMetaData, Record record)
        {
            // Type 0 means folder; every other value, including the formalized-document type, is
            // treated as a file.
            fileSystemObjectMetaData.FileObjectType = record.GetInteger("Type") == 0 ? FileSystemObjectType.Folder : FileSystemObjectType.File;
            // GetDateTime returns a nullable value that is unwrapped here, so a record without
            // CreationDate or ModifyDate throws and the caller's catch logs and rethrows.
            fileSystemObjectMetaData.CreationDate = record.GetDateTime("CreationDate").Value.ToUniversalTime();
            fileSystemObjectMetaData.ModifyDate = record.GetDateTime("ModifyDate").Value.ToUniversalTime();
            RecordSet version = record.GetRecordSet("Version");
            // For formalized documents the name is read from the first version, so a Type 3 record
            // with an empty Version set fails here.
            if (record.GetInteger("Type") == TypeOfFormalizedDocument)
                fileSystemObjectMetaData.FormalizedFileName = fileSystemObjectMetaData.Name = version.GetRecord(0).GetRecord("FormalizedFile").GetString("Name");
            else
                fileSystemObjectMetaData.Name = record.GetString("Name");
            if (fileSystemObjectMetaData.FileObjectType == FileSystemObjectType.File)
            {
                // A file with versions takes its size and MD5 from the first version record; a
                // file without versions takes Size from the record itself and keeps whatever
                // RangeMD5 it already had.
                if (version.RecordsCount > 0)
                {
                    fileSystemObjectMetaData.Size = version.GetRecord(0).GetInteger("Size");
                    fileSystemObjectMetaData.RangeMD5 = version.GetRecord(0).GetString("MD5");
                }
                else
                    fileSystemObjectMetaData.Size = record.GetInteger("Size");
                // RangeMD5 is normalized to the ranged form so values from this path compare with
                // those built from the hierarchy listing.
                RepairRangeMD5(fileSystemObjectMetaData);
            }
            fileSystemObjectMetaData.FileUUID = record.GetString("Id");
            fileSystemObjectMetaData.ObjectUUID = record.GetString("Object");
            fileSystemObjectMetaData.IsShared = record.GetBoolean("Shared");
            return version;
        }

        /// <summary>
        /// Reads the per-block hashes by walking the raw JSON, because record data sits in "d"
        /// arrays whose column positions are looked up by name with GetIndexParamInJson. The path
        /// runs result.d at the Version column, then that version's first row at the FileCRCHash
        /// column, then BlockSize, Adler32 and MD5 inside it. Errors other than thread aborts are
        /// only logged, so the object keeps any hashes added before the failure.
        /// </summary>
        private static void FillRollingHashParameters(FileSystemObjectMetaData fileSystemObjectMetaData, JsonObject json)
        {
            try
            {
                JsonArray d = ((JsonObject)((JsonObject)json)["result"])["d"] as JsonArray;
                JsonObject versionJsonObject = (JsonObject)d[JsonParserApi.GetIndexParamInJson((JsonObject)((JsonObject)json)["result"], "Version")];
                IJsonType fileCRCHash = ((JsonArray)((JsonArray)((JsonObject)versionJsonObject)["d"])[0])[JsonParserApi.GetIndexParamInJson(versionJsonObject, "FileCRCHash")];
                // A JSON null for FileCRCHash means the version carries no block hashes; BlockSize
                // and both lists are left unchanged.
                if (fileCRCHash is JsonNull)
                    return;
                String blockSizeAsString = ((JsonArray)((JsonObject)fileCRCHash)["d"])[JsonParserApi.GetIndexParamInJson((JsonObject)fileCRCHash, "BlockSize")].ToString();
                fileSystemObjectMetaData.BlockSize = Int64.Parse(blockSizeAsString);
                JsonArray adler32 = ((JsonArray)((JsonObject)fileCRCHash)["d"])[JsonParserApi.GetIndexParamInJson((JsonObject)fileCRCHash, "Adler32")] as JsonArray;
                JsonArray md5 = ((JsonArray)((JsonObject)fileCRCHash)["d"])[JsonParserApi.GetIndexParamInJson((JsonObject)fileCRCHash, "MD5")] as JsonArray;
                
                // Adler32 and MD5 are parallel arrays: entry i of each describes the same block.
                // With two entries, each list grows by two, and the hashes are appended after any
                // that are already present.
                for (int i = 0; i < adler32.Count; i++)
                {
                    String adler32Hash = adler32[i].ToString();
                    String md5Hash = md5[i].ToString();
                    // Adler32 values arrive as decimal text and are parsed as unsigned 32-bit
                    // numbers; a value outside that range throws and is logged by the catch below.
                    UInt32 adler32As32inQWORD = UInt32.Parse(adler32Hash);
                    fileSystemObjectMetaData.Adler32Hashes.Add(adler32As32inQWORD);
                    fileSystemObjectMetaData.MD5Hashes.Add(md5Hash);
                }
            }
            catch (System.Threading.ThreadAbortException)
            {
                throw;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
            }
        }

        /// <summary>
        /// Tolerates a null target, so callers can pass objects straight from a lookup.
        /// </summary>
        private static void FillAccessRight(FileSystemObjectMetaData fileSystemObjectMetaData, int AccessRightTypeAsInt)
        {
            if (fileSystemObjectMetaData != null)
            {
                fileSystemObjectMetaData.AccessRightType = AccessRightTypeAsInt;
            }
        }


        /// <summary>
        /// Returns its argument unchanged.
        /// </summary>
        private String GetUUIDFromCompleteUUID(String completeUUID)
        {
                return completeUUID;
        }

        /// <summary>
        /// При получении информации о файле или папке  с помощью TorvoviaFileSystemApi.HierarchyInfo 
        /// или TorvoviaFileSystemApi.FileMetaDataInfo нет разницы между MD5 если меняется размер файла
        /// и нет разницы между range_md5 полученным с помощью HierarchyInfo или FileMetaDataInfo
        /// а для обнаружения изменений обьекта на удалённом диске нужно такое различие
        /// Функция добавляет диапозон для range_md5 полученного с помощью TorvoviaFileSystemApi.FileMetaDataInfo
        /// </summary>
        /// <param name="fileSystemObjectMetaData"></param>
        private static void RepairRangeMD5(FileSystemObjectMetaData fileSystemObjectMetaData)
        {
            // A value without an underscore is taken as a bare MD5 and rebuilt with the object's
            // Size by FormatFullMD5Range; a value that already contains an underscore is kept as
            // it is.
            if (!fileSystemObjectMetaData.RangeMD5.Contains("_"))
            {
                fileSystemObjectMetaData.RangeMD5 = FileSystemObjectMetaData.FormatFullMD5Range(fileSystemObjectMetaData.Size, fileSystemObjectMetaData.RangeMD5);
            }
        }

        
        /// <summary>
        /// Full remote scan. It returns null when Init has not run, when the scan throws, or when
        /// the worker container does not finish with status Successful, and a converted list
        /// otherwise.
        /// </summary>
        public List<FileSystemObjectMetaData> GetAllFileSystemObject(FileSystemObjectMetaData folderInfo = null)
        {

            using (PerformanceLogger logger = new PerformanceLogger())
            {
                ContainerOfHierarchyInfo container = null;
                try
                {
                    if (!IsInit) return null;
                    // The quota is refreshed before the scan; UpdateQuota logs its own failures,
                    // so a quota error never stops the listing.
                    UpdateQuota();
                    // The container's threads are started and then awaited before any result is
                    // read; the Status check below decides whether the collected items are used.
                    container = RemoteController.GetAllHierarchyInfo(4, -1);
                    container.StartAllThreads();
                    container.WaitThreads();
                }
                catch (ThreadAbortException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    LogWriter.Instance.Write(ex);
                    return null;
                }
                finally
                {
                    // Worker threads are stopped in every outcome once a container exists,
                    // including success, an exception, and an early return.
                    if (container != null)
                        container.StopAllThreads();
                }
                if (container != null &&
                    container.Status == StatusOfMultiThreadedTasks.Successful)
                {
                    return ConvertHierarchyInfoToFileSystemObjectMetaData(container.GetAllHierarchyInfo());
                }
            }
            return null;
        }

        /// <summary>
        /// Items that fail conversion, such as an unparseable date or size, are logged and skipped,
        /// so the returned list can be shorter than the input.
        /// </summary>
        private List<FileSystemObjectMetaData> ConvertHierarchyInfoToFileSystemObjectMetaData(List<InfoFileOrFolderInHierarchy> items)
        {
            List<FileSystemObjectMetaData> result = new List<FileSystemObjectMetaData>();
            FileSystemObjectMetaData anotherFileSystemObject;
            foreach (InfoFileOrFolderInHierarchy item in items)
                try
                {
                    anotherFileSystemObject = GetFileSystemObjectMetaData(item);
                    result.Add(anotherFileSystemObject);
                }
                catch (ThreadAbortException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    LogWriter.Instance.Write(ex);
                }
            return result;
        }

        /// <summary>
        /// Fetches current and maximum quota. When AccountSettings reports a change, the global
        /// context is told for this account and the settings are saved. The current quota is
        /// returned, and the synchronization pass stores it as its full size.
        /// </summary>
        private Int64 UpdateQuota()
        {
            // Both values start at 1; if GetQuota throws before writing them, the error is logged
            // and 1 is returned as the current quota.
            Int64 currentQuota = 1, maxQuota = 1;
            try
            {
                RemoteController.GetQuota(ref currentQuota, ref maxQuota);
                if (AccountSettings.SetQuota(currentQuota, maxQuota))
                {
                    TORVOVIAPluginGlobalContext.Instance.UpdateQuota(AccountSettings.TORVOVIADiskAccountID());
                    TORVOVIAPluginGlobalContext.Instance.SaveSettings();
                }
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write("Ошибка получения квоты" + ex);
            }
            return currentQuota;
        }

        /// <summary>
        /// Builds metadata from one hierarchy listing entry. Dates are parsed from text and moved
        /// to UTC, the parent path is derived from path, name and type, and only files get a parsed
        /// size and a repaired RangeMD5.
        /// </summary>
        private static FileSystemObjectMetaData GetFileSystemObjectMetaData(InfoFileOrFolderInHierarchy item)
        {
            FileSystemObjectMetaData anotherFileSystemObject = new FileSystemObjectMetaData();
            anotherFileSystemObject.Name = item.object_name;
            anotherFileSystemObject.RelativePath = item.relative_path;
            anotherFileSystemObject.FileObjectType = item.is_folder ? FileSystemObjectType.Folder : FileSystemObjectType.File;
            anotherFileSystemObject.CreationDate = DateTime.Parse(item.dateCreate).ToUniversalTime();
            anotherFileSystemObject.ModifyDate = DateTime.Parse(item.dateModify).ToUniversalTime();
            anotherFileSystemObject.ParentRelativePath = FileSystemObjectMetaData.GetParentRelativePath(anotherFileSystemObject.RelativePath,
                                                                                                         anotherFileSystemObject.Name,
                                                                                                         anotherFileSystemObject.FileObjectType);
            anotherFileSystemObject.FileUUID = item.File_UUID;
            anotherFileSystemObject.ObjectUUID = item.Object_UUID;
            anotherFileSystemObject.IsShared = item.IsShared;
            if (anotherFileSystemObject.FileObjectType == FileSystemObjectType.File)
            {
                // Folders keep the default Size; a file whose size text is not numeric throws, and
                // the conversion loop logs it and skips the item.
                anotherFileSystemObject.Size = Int64.Parse(item.size);
                anotherFileSystemObject.RangeMD5 = item.RangeMD5;
                RepairRangeMD5(anotherFileSystemObject);
            }
            anotherFileSystemObject.FormalizedFileName = item.formalized_file_name;
            return anotherFileSystemObject;
        }

        /// <summary>
        /// Fills the Remote side of the tree and reports whether it succeeded. Rights are applied
        /// to the tree only after a delta restore, because the full-scan branch already sets rights
        /// on its list before mapping it.
        /// </summary>
        public Boolean MapFileSystemObjectsOnTree(LSRTree LSRTree, LSRNodeType nodeType, CacheFileMetaDataController cacheController, ref long fullSize)
        {
            var restoredByDeltaItems = false;

            Boolean isMappedOnRemote = MapFileSystemObjectsOnTree(LSRTree, ref fullSize, ref restoredByDeltaItems);
            if (restoredByDeltaItems)
                FillRights(LSRTree);

            return isMappedOnRemote;
        }

        /// <summary>
        /// Sends one batch request for every item's FileUUID; items whose FileUUID has no entry in
        /// the returned dictionary keep their previous AccessRightType.
        /// </summary>
        private void FillRights(List<FileSystemObjectMetaData> remoteItems)
        {
            if (remoteItems == null)
                return;

            Dictionary<string, FileSystemObjectRight> fileUUIDSFileSystemObjectRightsDictionary = GetObjectRigthsByFileUUIDs(remoteItems);
            if (fileUUIDSFileSystemObjectRightsDictionary == null)
                return;

            //Заполняем для каждого объекта, используя UUID
            foreach (FileSystemObjectMetaData remoteItem in remoteItems)
            {
                if (fileUUIDSFileSystemObjectRightsDictionary.ContainsKey(remoteItem.FileUUID))
                {
                    FillAccessRight(remoteItem, fileUUIDSFileSystemObjectRightsDictionary[remoteItem.FileUUID].AccessRightTypeAsInt);
                }
            }
        }

        /// <summary>
        /// Used after a delta restore: takes the Remote items already mapped on the tree and
        /// fetches their rights in one request. It then visits every node except the main root to
        /// apply them.
        /// </summary>
        private void FillRights(LSRTree LSRTree)
        {
            List<FileSystemObjectMetaData> remoteItems = LSRTree.GetAllFileSystemObjectMetaDataByType(LSRNodeType.Remote);
            Dictionary<string, FileSystemObjectRight> rights = GetObjectRigthsByFileUUIDs(remoteItems);
            
            if (rights == null)
                return;
            
            // Выставляем права всем объектам в дереве
            BaseVisitor visitor = new BaseVisitor();
            visitor.BeforeVisitNodeHandler = (currentNode, level, startVisitNode) =>
            {
                var item = (LSRTreeNode)currentNode.Data;
                if (item != null && !currentNode.IsMainRoot)
                {
                    var remoteItem = item[LSRNodeType.Remote];
                    if (remoteItem != null && rights.ContainsKey(remoteItem.FileUUID))
                    {
                        var accessRightTypeAsInt = rights[remoteItem.FileUUID].AccessRightTypeAsInt;
                        FillAccessRight(remoteItem, accessRightTypeAsInt);
                        // The updated item is assigned back through the node's indexer so the
                        // node's Remote slot holds it.
                        item[LSRNodeType.Remote] = remoteItem;
                    }
                }
            };
            LSRTree.VisitAll(visitor);
        }

        /// <summary>
        /// One remote request covers the whole list; a null dictionary is logged here and passed
        /// on, and both FillRights overloads return early on it.
        /// </summary>
        private Dictionary<string, FileSystemObjectRight> GetObjectRigthsByFileUUIDs(List<FileSystemObjectMetaData> remoteItems)
        {
            List<string> fileUUIDs = new List<string>();
            remoteItems.ForEach(c => fileUUIDs.Add(c.FileUUID));

            Dictionary<string, FileSystemObjectRight> fileUUIDSFileSystemObjectRightsDictionary = RemoteController.GetFileSystemObjectRights(fileUUIDs);
            if (fileUUIDSFileSystemObjectRightsDictionary == null)
                LogWriter.Instance.Write("FillRights: не удалось получить права!", LogType.GlobalEventsExeption);

            return fileUUIDSFileSystemObjectRightsDictionary;
        }

        /// <summary>
        /// Ordered pipeline: clear cached IDs, load the last saved snapshot, refresh the quota,
        /// read the head revision, and try a delta restore. When that restore fails, a full scan is
        /// filtered, mapped and saved as the new snapshot. Any exception other than a thread abort
        /// gives false.
        /// </summary>
        private Boolean MapFileSystemObjectsOnTree(LSRTree LSRTree, ref long fullSize, ref bool restoredByDeltaItems)
        {
            try
            {
                restoredByDeltaItems = false;

                // Cached ID mappings are dropped first, so the IDs registered during this pass do
                // not mix with entries from an earlier one.
                RemoteController.ClearCachedIDs();
                SyncInfo prevSyncInfoWithRevision = SyncRepository.GetSyncInfoWithRevisionByPath(AccountSettings.SyncPath);
                List<FileSystemObjectMetaData> filteredFileSystemObjects = null;
                fullSize = UpdateQuota();
                // The head revision may be null; the delta restore then declines, and the full
                // scan result is mapped but not saved as a snapshot.
                var currentRevision = RemoteController.GetHeadRevision(RemoteController.GetMyRootFolderName());
                restoredByDeltaItems = RestoreRemoteTreeByDeltaItems(prevSyncInfoWithRevision, LSRTree, currentRevision);
                if (restoredByDeltaItems)
                    return true;
                filteredFileSystemObjects = GetAllFileSystemObject(null);
                if (filteredFileSystemObjects != null)
                {
                    FillRights(filteredFileSystemObjects);

                    // The blacklist filter applies only to what goes on the tree; the unfiltered
                    // list is what gets saved, so a later delta restore starts from every remote
                    // object and filters again itself.
                    List<FileSystemObjectMetaData>
                        filtered
                            = FileSystemObjectMetaData.FilterFileSystemObjectsByBlackList(AccountSettings.SyncPath,
                                                                                          FilePathChecker,
                                                                                          filteredFileSystemObjects);
                    LSRTree.MapNodesOnTree(filtered,
                                           LSRNodeType.Remote);
                    // The previous snapshot's root folder UUID is reused when present; otherwise
                    // it is fetched, and a failed fetch stores null in the new snapshot.
                    String RootFolderUUIDAsString = prevSyncInfoWithRevision != null &&
                                                    !String.IsNullOrEmpty(prevSyncInfoWithRevision.RootFolderObjectUUID)
                                                        ? prevSyncInfoWithRevision.RootFolderObjectUUID
                                                        : GetObjectUUIDOfRootFolder();
                    SaveAllRemoteNodesOfCurrentRevision(currentRevision,
                                                        RootFolderUUIDAsString,
                                                        filteredFileSystemObjects);
                    return true;
                }
                return false;
            }
            catch (System.Threading.ThreadAbortException)
            {
                throw;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
            }
            return false;
        }

        /// <summary>
        /// Rebuilds the remote listing from the last saved snapshot and the delta items since its
        /// revision, without a full scan. It needs a snapshot, a known head revision, a non-null
        /// delta list and a successful topological sort; when any of these is missing it returns
        /// false and the caller scans everything instead.
        /// </summary>
        private Boolean RestoreRemoteTreeByDeltaItems(SyncInfo prevSyncInfoWithRevision, LSRTree LSRTree, Int32? currentRevision)
        {
            List<FileSystemObjectMetaData> savedNodes = null;
            Boolean isRestored = false;
            try
            {
                if (prevSyncInfoWithRevision != null)
                {
                    // The snapshot must be younger than 7200 seconds: one created 90 minutes ago
                    // (5400 s) is replayed, one from three hours ago (10800 s) is not. The delta
                    // path never saves a new snapshot, so the window counts from the last full
                    // scan.
                    if ((DateTime.UtcNow - prevSyncInfoWithRevision.CreationDate).TotalSeconds < 3600 * 2 &&
                        currentRevision.HasValue)
                    {
                        LogWriter.Instance.Write(string.Format("[CurrentRevision] = {0}", currentRevision.Value), LogType.ToDebug);
                        // Deltas are requested from the snapshot's RevisionID, so each restore
                        // replays every change since the last full scan, not only the changes
                        // since the previous restore.
                        var deltaItems = RemoteController.GetDeltaItems((Int32)prevSyncInfoWithRevision.RevisionID, RemoteController.GetMyRootFolderName());
                        if (deltaItems != null)
                        {
                            savedNodes = SyncRepository.GetFileSystemObjectMetaDataBySyncInfoID(prevSyncInfoWithRevision.ID);
                            // Added or changed items are sorted so that each parent is placed in
                            // the temp tree before its children. A child whose parent is not yet
                            // there gets a null parent path and is logged and skipped.
                            var addedDeltaItems = deltaItems.FindAll(c => c.Deleted == false);
                            var addedDeltaItemsSorted = RevisionHelper.TopologicalSort(addedDeltaItems);
                            if (addedDeltaItemsSorted != null)
                            {
                                var deletedDeltaItems = deltaItems.FindAll(c => c.Deleted == true);
                                Predicate<LSRTreeNode> remotePredicate;
                                List<string> fileUUIDsOfNewObjects = new List<string>();
                                // The saved nodes are loaded into a scratch tree as Remote values;
                                // every change below is applied to this tree, and the real LSRTree
                                // is only touched at the end.
                                LSRTree tempTree = new LSRTree("");
                                tempTree.MapNodesOnTree(savedNodes, LSRNodeType.Remote);
                                foreach (DeltaItem item in addedDeltaItemsSorted)
                                {
                                    // An existing object is matched by ObjectUUID when the delta
                                    // carries no File_UUID, and by FileUUID when it does.
                                    remotePredicate = c => c.GetRemoteByReference() != null &&
                                                           ((c.GetRemoteByReference().ObjectUUID == item.Object_UUID &&
                                                             DeltaItem.IsEmptyValue(item.File_UUID))
                                                            ||
                                                            (!DeltaItem.IsEmptyValue(item.File_UUID) &&
                                                             item.File_UUID == c.GetRemoteByReference().FileUUID
                                                             )
                                                            );
                                    var existNode = tempTree.GetNodeByPredicate(remotePredicate);
                                    String currentRelativePath = null;
                                    if (existNode != null && existNode.GetRemoteByReference() != null)
                                    {
                                        String nodeID = existNode.NodeID;
                                        var existTreeNode = tempTree.FindByID(nodeID);
                                        var remote = existNode.GetRemoteByReference();
                                        if (remote != null)
                                        {
                                            // Size and RangeMD5 are changed on the referenced
                                            // Remote object itself, and only when the delta
                                            // carries both values.
                                            if (item.Size.HasValue && !String.IsNullOrEmpty(item.RangeMD5))
                                            {
                                                remote.Size = item.Size.Value;
                                                remote.RangeMD5 = item.RangeMD5;
                                            }
                                        }

                                        // A name change copies the node and its subtree to a new
                                        // relative path under the same parent, removes the old
                                        // Remote entry, and looks the node up again, because node
                                        // IDs are relative paths.
                                        if (existTreeNode != null && 
                                            existTreeNode.Data != null &&
                                            item.Name != null &&
                                            item.Name != remote.Name)
                                        {
                                            // rename
                                            var existTreeNodeType = (existTreeNode.Data as LSRTreeNode).IsFolderNode ? FileSystemObjectType.Folder : FileSystemObjectType.File;
                                            var relativePath = FileSystemObjectMetaData.GetRelativePath(existTreeNode.ParentNodeID, 
                                                                                                        item.Name, 
                                                                                                        existTreeNodeType);
                                            tempTree.CopyMovedOrRenamedSubNodesFromOrigin(existTreeNode,
                                                                                          LSRNodeType.Remote,
                                                                                          existTreeNode.NodeID,
                                                                                          relativePath,
                                                                                          item.Name,
                                                                                          item.ModifyDate.HasValue ? item.ModifyDate.Value : DateTime.UtcNow);
                                            tempTree.RemoveByIDAndType(existTreeNode.NodeID, LSRNodeType.Remote, false);

                                            existTreeNode = tempTree.FindByID(relativePath);
                                        }

                                        // After any rename, the parent path given by the delta's
                                        // parent object is compared with the node's current
                                        // parent; a different value means the object moved, and
                                        // the subtree is copied under the new parent.
                                        currentRelativePath = GetCurrentRelativePathByDeltaItem(prevSyncInfoWithRevision.RootFolderObjectUUID, tempTree, item);
                                        if (existTreeNode != null && 
                                            existTreeNode.Data != null &&
                                            currentRelativePath != null &&
                                            currentRelativePath != existTreeNode.ParentNodeID)
                                            {
                                                // don't equal index, so need change parentID
                                                var existTreeNodeType = (existTreeNode.Data as LSRTreeNode).IsFolderNode ? FileSystemObjectType.Folder : FileSystemObjectType.File;
                                                var relativePath = FileSystemObjectMetaData.GetRelativePath(currentRelativePath,
                                                                                                            item.Name, 
                                                                                                            existTreeNodeType);
                                                tempTree.CopyMovedOrRenamedSubNodesFromOrigin(existTreeNode,
                                                                                              LSRNodeType.Remote,
                                                                                              existTreeNode.NodeID,
                                                                                              relativePath,
                                                                                              item.Name,
                                                                                              item.ModifyDate.HasValue ? item.ModifyDate.Value : DateTime.UtcNow);
                                                tempTree.RemoveByIDAndType(existTreeNode.NodeID, LSRNodeType.Remote, false);
                                            }

                                    }
                                    else
                                    {
                                        // An unknown object is added only when it has a name and
                                        // its parent can be resolved; the presence of Size decides
                                        // between file and folder.
                                        currentRelativePath = GetCurrentRelativePathByDeltaItem(prevSyncInfoWithRevision.RootFolderObjectUUID, tempTree, item);
                                        if (!String.IsNullOrEmpty(item.Name) && 
                                            currentRelativePath != null)
                                        {
                                            var remoteObjectByDeltaItem = new FileSystemObjectMetaData()
                                            {
                                                FileObjectType = item.Size.HasValue ? FileSystemObjectType.File : FileSystemObjectType.Folder,
                                                Size = item.Size.HasValue ? item.Size.Value : 0,
                                                FileUUID = item.File_UUID,
                                                ObjectUUID = item.Object_UUID,
                                                CreationDate = DateTime.UtcNow,
                                                ModifyDate = item.ModifyDate.HasValue ? item.ModifyDate.Value : DateTime.UtcNow,
                                                Name = item.Name,
                                                ParentRelativePath = currentRelativePath,
                                                RelativePath = FileSystemObjectMetaData.GetRelativePath(currentRelativePath, 
                                                                                                        item.Name, 
                                                                                                        item.Size.HasValue ? FileSystemObjectType.File : FileSystemObjectType.Folder),
                                                RangeMD5 = item.RangeMD5
                                            };
                                            tempTree.AddValueToNode(remoteObjectByDeltaItem, LSRNodeType.Remote);
                                            // File UUIDs of newly added objects are collected
                                            // because delta items lack full metadata; those
                                            // objects are refilled from the server after
                                            // filtering.
                                            fileUUIDsOfNewObjects.Add(item.File_UUID);
                                        }
                                        else
                                        {
                                            LogWriter.Instance.Write(String.Format("Попытка добавить файловый объект на основе delt  c пустым именем или пустым parentRelativePath ({0})",item.ToString()), LogType.GlobalEventsExeption);
                                        }
                                    }
                                }

                                // Deletions are applied after all additions, and a node is removed
                                // only when both ObjectUUID and FileUUID match and its Remote
                                // value is a file or folder.
                                foreach (DeltaItem item in deletedDeltaItems)
                                {
                                    remotePredicate = c => c.GetRemoteByReference() != null &&
                                                           c.GetRemoteByReference().ObjectUUID == item.Object_UUID &&
                                                           c.GetRemoteByReference().FileUUID == item.File_UUID &&
                                                           (c.GetRemoteByReference().FileObjectType == FileSystemObjectType.Folder ||
                                                            c.GetRemoteByReference().FileObjectType == FileSystemObjectType.File);
                                    var existNode = tempTree.GetNodeByPredicate(remotePredicate);
                                    if (existNode != null)
                                        tempTree.RemoveByIDAndType(existNode.NodeID, LSRNodeType.Remote, false);
                                }
                                savedNodes = tempTree.GetAllFileSystemObjectMetaDataByType(LSRNodeType.Remote);
                                // With the cached IDs cleared earlier, the mapping is rebuilt from
                                // the restored list: the root folder name maps to the empty path,
                                // and each FileUUID maps to its RelativePath.
                                RemoteController.RegisterID(RemoteController.GetMyRootFolderName(), String.Empty);
                                foreach (FileSystemObjectMetaData fileSystemObjectsItem in savedNodes)
                                {
                                    RemoteController.RegisterID(fileSystemObjectsItem.FileUUID, fileSystemObjectsItem.RelativePath);
                                }
                                var filtered = FileSystemObjectMetaData.FilterFileSystemObjectsByBlackList(AccountSettings.SyncPath,
                                                                                                           FilePathChecker,
                                                                                                           savedNodes);
                                // Only new objects that survive the blacklist filter are refilled:
                                // the request lists all new UUIDs, but records missing from the
                                // filtered dictionary are ignored.
                                FillManyFileSystemObjectMetaData(filtered, fileUUIDsOfNewObjects);
                                tempTree = null;
                                LSRTree.MapNodesOnTree(filtered,
                                                       LSRNodeType.Remote);
                                isRestored = true;
                            }
                            else
                            {
                                LogWriter.Instance.Write("Топологическая сортировка не удалась", LogType.GlobalEventsExeption);
                                isRestored = false;
                            }
                        }
                    }
                }
                return isRestored;
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
            }
            return false;
        }

        /// <summary>
        /// Indexes the list by FileUUID, skipping empty ones; when two items share a UUID the last
        /// one wins. A single GetMetaDataByIds request then fills only the requested new objects.
        /// </summary>
        private void FillManyFileSystemObjectMetaData(List<FileSystemObjectMetaData> filteredFileSystemObjects, List<String> fileUUIDsOfNewObjects)
        {
            if (fileUUIDsOfNewObjects != null &&
                fileUUIDsOfNewObjects != null &&
                fileUUIDsOfNewObjects.Count > 0)
            {
                Dictionary<String, FileSystemObjectMetaData> dicOfFileSystemObjectMetaData = new Dictionary<String, FileSystemObjectMetaData>();
                foreach (FileSystemObjectMetaData item in filteredFileSystemObjects)
                    if (!String.IsNullOrEmpty(item.FileUUID))
                        dicOfFileSystemObjectMetaData[item.FileUUID] = item;

                String response = RemoteController.GetMetaDataByIds(fileUUIDsOfNewObjects.ToArray());
                FillManyFileSystemObjectMetaData(response, dicOfFileSystemObjectMetaData);
            }
        }

        /// <summary>
        /// A null result means the parent object is not in the scratch tree; the caller then skips
        /// a new object or leaves a moved object under its current parent.
        /// </summary>
        private static string GetCurrentRelativePathByDeltaItem(String rootFolderObjectUUID, LSRTree tempTree, DeltaItem item)
        {
            // Если установлен RootFolderObject_UUID - проверяем не в нём ли находится файл. Если да - то ParentRelativePath будет равно String.Empty
            // В противном случае ищем parentObject в дереве tempTree и если находим - cчитаем родительским объектом
            LSRTreeNode parentObjectAsLSRTreeNode;
            String currentRelativePath;
            if (!String.IsNullOrEmpty(rootFolderObjectUUID) &&
                rootFolderObjectUUID == item.ParentObject_UUID)
            {
                currentRelativePath = String.Empty;
            }
            else
            {
                parentObjectAsLSRTreeNode = tempTree.GetNodeByPredicate(c => c.GetRemoteByReference() != null &&
                                                                             c.GetRemoteByReference().ObjectUUID == item.ParentObject_UUID);
                currentRelativePath = parentObjectAsLSRTreeNode != null ? parentObjectAsLSRTreeNode.NodeID : null;
            }
            return currentRelativePath;
        }

        /// <summary>
        /// Returns the "result" field of the object lookup for the root folder as text, or null
        /// after logging when the request or parsing fails.
        /// </summary>
        private String GetObjectUUIDOfRootFolder()
        {
            try
            {
                var response = RemoteController.GetObjectOfFile(RemoteController.GetMyRootFolderName());
                var jsonObject = JsonConvert.Deserialize<JsonObject>(response);
                return jsonObject["result"].ToString();
            }
            catch (System.Threading.ThreadAbortException)
            {
                throw;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
                return null;
            }
        }

        /// <summary>
        /// Writes a snapshot only when the head revision is known. The SyncInfo is saved first,
        /// then every object is stamped with syncInfo.ID and saved, and IsFlushed is set and stored
        /// last, so it is true only after the objects are written.
        /// </summary>
        private void SaveAllRemoteNodesOfCurrentRevision(Int32? currentRevision, String RootFolderUUIDAsString, List<FileSystemObjectMetaData> fileSystemObjects)
        {
            if (currentRevision.HasValue)
            {
                SyncInfo syncInfo = new SyncInfo()
                    {
                        AbsoluteSyncPath = AccountSettings.SyncPath,
                        CreationDate = DateTime.UtcNow,
                        UserFirstName = AccountSettings.FirstName,
                        UserLastName = AccountSettings.LastName,
                        UserMiddleName = AccountSettings.MiddleName,
                        UserUUID = AccountSettings.UUID,
                        RevisionID = currentRevision.Value,
                        RootFolderObjectUUID = RootFolderUUIDAsString,
                        Domain = AccountSettings.Domain,
                        IsPersonalCabinet = AccountSettings.IsPersonalCabinet
                    };
                SyncRepository.SaveSyncInfo(syncInfo);
                // The items are stamped with the ID that syncInfo holds after SaveSyncInfo, which
                // ties them to this snapshot for a later GetFileSystemObjectMetaDataBySyncInfoID.
                fileSystemObjects.ForEach(c => c.SyncInfoID = syncInfo.ID);
                SyncRepository.SaveFileSystemObjectMetaData(fileSystemObjects);
                syncInfo.IsFlushed = true;
                SyncRepository.UpdateSyncInfo(syncInfo);
            }
        }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="folderInfo"></param>
        /// <returns>
        ///0 - успешно
        /// -1 - не удалось
        /// </returns>
        public int AddFolder(ref FileSystemObjectMetaData folderInfo)
        {
            // The path check comes before the IsInit check in this method and the other mutating
            // ones.
            if (!IsAllowed(folderInfo))
                return -1;
            if (!IsInit)
                return -1;

            String destinationURL = GetDestinationURL(folderInfo.ParentRelativePath);
            // A null stream with the folder flag asks the server to create the folder under its
            // parent; GetDestinationURL throws when the parent has no known ID, and the upload's
            // own outcome does not change the return of 0.
            RemoteController.UploadFileOrFolder(null, destinationURL, folderInfo.Name, true);
            return 0;
        }

        public int AddFile(ref FileSystemObjectMetaData folderInfo, Byte[] content)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Uploads first, then reports the file as recently used when its path resolves to an ID;
        /// the upload's result code is returned unchanged.
        /// </summary>
        public int AddFile(ref FileSystemObjectMetaData fileInfo, Stream stream)
        {
            if (!IsAllowed(fileInfo))
                return -1;
            if (!IsInit)
                return -1;
            Int32 result = UploadFileFromStream(ref fileInfo, stream);
            NotifyRecentFile(fileInfo);
            return result;
        }

        protected int UploadFileFromStream(ref FileSystemObjectMetaData fileInfo, Stream stream)
        {
            // At most 20 * 1024 * 1024 = 20,971,520 bytes goes in one request to the parent
            // folder; a stream one byte longer takes the resumable chunked path.
            if (stream.Length <= 20 * 1024 * 1024)
            {
                String destinationURL = GetDestinationURL(fileInfo.ParentRelativePath);
                RemoteController.UploadFileOrFolder(stream, destinationURL, fileInfo.Name, false);
                return 0;
            }
            return ChunkUploadFileFromStream(ref fileInfo, stream);
        }
        
        /// <summary>
        /// Tries to send only changed blocks, built against the remote block hashes. It returns 0
        /// on success and -1 to -8 for the different refusals, so callers can fall back on any
        /// negative value. The temp patch is always deleted and the stream rewound, which lets a
        /// fallback upload read from the start.
        /// </summary>
        private int UploadByRollingHashes(ref FileSystemObjectMetaData fileInfo, Stream localFileStream)
        {
            String absolutePathToPatchTemp = null;
            try
            {
                // проверяем не получилось ли закачать файл  посредством chunk
                ChunkedFileMetaData chunkedFileMetaData = GetPrevSyncMetaData(fileInfo);
                // A patch is refused while a chunked upload record exists for this file;
                // GetPrevSyncMetaData has already discarded stale or mismatched records.
                if (chunkedFileMetaData != null)
                {
                    LogWriter.Instance.Write("Нельзя использовать patch загрузку, т.к. уже есть попытка закачать посредством chunk'ов", LogType.GlobalEventsExeption);
                    return -1;
                }

                // The remote object is fetched with hashes so its Adler32 and MD5 lists can seed
                // the difference search.
                FileSystemObjectMetaData prevSyncObject = GetFileSystemObjectMetaDataByRelativePath(fileInfo.RelativePath,true);
                if (prevSyncObject.IsContainsRollingHashes)
                {
                    // The helper works with 256 * 1024 = 262,144-byte blocks.
                    RollingHashHelper rollingHashHelper = new RollingHashHelper(256 * 1024);
                    RollingHashDictionary remoteRollingHashDictionary
                                = new RollingHashDictionary(FileSystemObjectMetaData.GetRollingHashItems(prevSyncObject));
                    // The local MD5 is taken before diffing, and the stream is rewound because
                    // hashing reads it to the end.
                    String localMD5 = FileHelper.GetMd5Hash(localFileStream);
                    FileHelper.SetPositionOnStream(localFileStream, 0);
                    List<DiffItem> diffItemsOfLocalFile = rollingHashHelper.GetDifferenceMatrix(remoteRollingHashDictionary, localFileStream, 0);
                    // Проверка является ли полученный patch файлом - случай когда весь файл поменялся
                    if (diffItemsOfLocalFile.Count == 1 &&
                        diffItemsOfLocalFile[0].TypeBlock == TypeBlock.BlockWithDifference &&
                        diffItemsOfLocalFile[0].LocalDiff != null &&
                        diffItemsOfLocalFile[0].LocalDiff.Size == prevSyncObject.Size)
                    {
                        // A single differing block with the same size as the remote file means
                        // nothing matched, so a patch would carry the whole file; -2 sends the
                        // caller to a full upload.
                        LogWriter.Instance.Write("Не удалось сформировать patch весь файл поменялся", LogType.GlobalEventsExeption);
                        return -2;
                    }
                    // The patch is written to a temp file under the sync root; the finally block
                    // removes it.
                    absolutePathToPatchTemp = FileHelper.GenerateAbsolutePathOfTempFile(SyncPath);
                    Int64 sizeOfPathAsRollingHash = rollingHashHelper.BuildRemoteNewDataPatch(localFileStream, diffItemsOfLocalFile, absolutePathToPatchTemp);
                    if (sizeOfPathAsRollingHash >= 0)
                    {
                        // A negative patch size means building failed (-6), and a patch of
                        // 20,971,520 bytes or more is refused (-5) instead of being split.
                        if (sizeOfPathAsRollingHash < 20 * 1024 * 1024)
                        {
                            RollingHashAPIInfo rollingHashAPIInfo = rollingHashHelper.GenerateRollingHashAPIInfo(diffItemsOfLocalFile);
                            if (rollingHashAPIInfo == null || !rollingHashAPIInfo.IsValid())
                            {
                                LogWriter.Instance.Write(String.Format("Неправильный параметры для patch запроса ({0})",
                                                                       rollingHashAPIInfo != null ? rollingHashAPIInfo.ToString() : "epmty"), LogType.GlobalEventsExeption);
                                return -3;
                            }

                            // The MD5 is taken again after building the patch; a different value
                            // means the local file changed during the work, so nothing is sent and
                            // -4 is returned.
                            String localMD5AfterUpdating = FileHelper.GetMd5Hash(localFileStream);
                            String destinationURL = GetDestinationURL(fileInfo.RelativePath);
                            if (localMD5AfterUpdating.Equals(localMD5))
                            {
                                // Opened with sharing that includes Delete, so the temp file can
                                // be deleted in the finally block while this stream may still be
                                // open.
                                Stream rollingHashFileStream
                                    = System.IO.LongPath.File.Open(absolutePathToPatchTemp,
                                                                   FileMode.Open,
                                                                   FileAccess.Read,
                                                                   FileShare.Read | FileShare.Write | FileShare.Delete);
                                // The patch goes to the file's own URL, not its parent's, together
                                // with the expected RangeMD5 and the block layout built from the
                                // diff.
                                RemoteController.UpdateFile(rollingHashFileStream, destinationURL, fileInfo.Name, fileInfo.RangeMD5, rollingHashAPIInfo);
                                return 0;
                            }
                            LogWriter.Instance.Write(String.Format("MD5 хэш не совпадает с первоначальным значением"), LogType.GlobalEventsExeption);
                            return -4;
                        }
                        LogWriter.Instance.Write(String.Format("Patch данных слишком большой  (size= {0}) для отправки за один раз",
                                                               sizeOfPathAsRollingHash), LogType.GlobalEventsExeption);
                        return -5;
                    }
                    LogWriter.Instance.Write("Не удалось построить patch данных для отправки c local на remote", LogType.GlobalEventsExeption);
                    return -6;
                }
                LogWriter.Instance.Write("Не удалось получить хэши для отправки c local на remote", LogType.GlobalEventsExeption);
                return -7;
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
                return -8;
            }
            finally
            {
                // Cleanup runs on every exit path, including the early refusals, so the stream is
                // always back at position 0 for the caller.
                if (!String.IsNullOrEmpty(absolutePathToPatchTemp))
                    FileHelper.DeleteFile(absolutePathToPatchTemp);
                if (localFileStream != null)
                    localFileStream.Seek(0, SeekOrigin.Begin);
            }
        }

        /// <summary>
        /// Resumable upload for large files. An unexpired record with a matching MD5 is reused;
        /// otherwise a new one is made. Progress is saved through handlers during the transfer, the
        /// upload is finalized on success, and the record is kept on failure so the next call can
        /// continue.
        /// </summary>
        private int ChunkUploadFileFromStream(ref FileSystemObjectMetaData fileInfo, Stream stream)
        {
            ChunkedFileMetaData currentChunkedFile = GetPrevSyncMetaData(fileInfo);
            if (currentChunkedFile == null)
            {
                currentChunkedFile = new ChunkedFileMetaData(fileInfo);
                currentChunkedFile.MetaDataCreateDate = DateTime.UtcNow;
                currentChunkedFile.IsFromLocalToRemote = true;
                currentChunkedFile.AbsoluteSyncPath = SyncPath;
            }
            // A file in the sync root uploads to the documents URL; any other file uses its
            // parent's URL, which throws when the parent has no known ID.
            String destinationURL = String.IsNullOrEmpty(fileInfo.ParentRelativePath)
                                        ? String.Format("https://{0}/disk/api/v1/mydocs/", AccountSettings.Domain)
                                        : GetDestinationURL(fileInfo.ParentRelativePath);
            // логика отправки файла частями -> получение параметра href, начальная точка отправки записываемая в запросе(для частичной отправки файла)
            Message msg = new Message(){href = destinationURL};
            String httpBody = JsonConvert.Serialize(msg, false);
            // A new upload session is opened only when the record's ID is 0; a resumed record
            // keeps the RemoteURL it was saved with.
            if (currentChunkedFile.ID == 0)
                currentChunkedFile.RemoteURL = RemoteController.StartUploadUpdateCompoundFile(fileInfo.Name, httpBody, fileInfo.Size);
            // Bytes already confirmed by earlier runs; both handlers add the newly appended count
            // to this base, and the upload starts from this offset.
            Int64 prevValueOfDownloadedBytes = currentChunkedFile.SizeOfDownloadedBytes;
            Boolean result = false;
            // Saves progress only when a 20 MiB boundary is crossed. Starting from 0, 10 MiB does
            // not save (0 vs 0), 25 MiB saves (1 vs 0), and 30 MiB does not (1 vs 1), because the
            // stored value changes only when it is saved.
            AppendByteHandler newSuccessSendedBytesHandler
                            = (appendedBytes, path) =>
                              {
                                    Int64 newValue = appendedBytes + prevValueOfDownloadedBytes;
                                    if (SyncRepository != null && ((newValue / (20 * 1024 * 1024)) != (currentChunkedFile.SizeOfDownloadedBytes / (20 * 1024 * 1024))))
                                  {
                                      currentChunkedFile.SizeOfDownloadedBytes = newValue;
                                    SyncRepository.SaveChunkedFileMetaData(currentChunkedFile);
                                  }
                              };
            // Unlike the handler above, this one stores and saves every value it receives.
            AppendByteHandler successSendedBytesHandler
                            = (appendedBytes, path) =>
                              {
                                  Int64 newValue = appendedBytes + prevValueOfDownloadedBytes;
                                  if (SyncRepository != null)
                                  {
                                      currentChunkedFile.SizeOfDownloadedBytes = newValue;
                                      SyncRepository.SaveChunkedFileMetaData(currentChunkedFile);
                                  }
                              };
            // The local absolute path is formed by joining the canonical sync root and the
            // relative path, and it is passed to the uploader with the handlers.
            try
            {
                result = RemoteController.UploadPartFile(stream,
                                                         currentChunkedFile.RemoteURL,
                                                         prevValueOfDownloadedBytes,
                                                         newSuccessSendedBytesHandler,
                                                         successSendedBytesHandler,
                                                         FileHelper.GetCanonicalPathFromPathString(SyncPath) + fileInfo.RelativePath);
            }
            catch(ThreadAbortException)
            {
                throw;
            }
            catch(Exception ex)
            {
                LogWriter.Instance.Write(ex);
                result = false;
            }
            
            // On success the session is closed and its response validated, the chunk record is
            // deleted, and fileInfo is replaced by a fresh lookup, which may be null.
            if (result)
            {
                String response = RemoteController.StopUploadFilePart(currentChunkedFile.RemoteURL, fileInfo.Name);
                RemoteController.ValidateResponse(response);
                if (SyncRepository != null)
                    SyncRepository.DeleteChunkedFileMetaData(currentChunkedFile.RelativePath, currentChunkedFile.IsFromLocalToRemote);
                fileInfo = GetFileSystemObjectMetaDataByRelativePath(currentChunkedFile.RelativePath, false);
                return 0;
            }
            // A failed or interrupted transfer saves the record with its last progress, so a later
            // call with the same MD5 resumes from that offset.
            if (SyncRepository != null)
                SyncRepository.SaveChunkedFileMetaData(currentChunkedFile);
            return -1;
        }

        private String GetMyDocsUrl()
        {
            return String.Format("https://{0}/disk/api/v1/mydocs/", AccountSettings.Domain);
        }

        /// <summary>
        /// Filled with the account domain and a remote object ID to address that object.
        /// </summary>
        private String urlTemplate =  "https://{0}/disk/api/v1/{1}";

        /// <summary>
        /// Turns a relative path into an object URL. It returns null before Init, returns the
        /// documents URL for the empty path when no ID is registered for it, and logs and throws
        /// TORVOVIADiskException for any other path without an ID.
        /// </summary>
        private String GetDestinationURL(String relativePath)
        {
            if (!IsInit)
                return null;
            String uuid = RemoteController.GetIDByRelativePath(relativePath);
            if (uuid == null && relativePath == String.Empty)
                return GetMyDocsUrl();
            if (String.IsNullOrEmpty(uuid))
            {
                TORVOVIADiskException ex = new TORVOVIADiskException(String.Format("TORVOVIADiskSyncProvider.GetDestinationURL: не удалось получить UUID объекта (RelativePath={0}...",
                                                    relativePath));
                LogWriter.Instance.Write(ex);
                throw ex;
            }
            return String.Format(urlTemplate, AccountSettings.Domain, uuid);
        }
       
        /// <summary>
        /// Looks the path up in RemoteController's ID mapping, which this class fills during a
        /// delta restore.
        /// </summary>
        public string GetRelativePath(string uuid)
        {
            var relativePath = RemoteController.GetRelativePathByID(uuid);
            return relativePath;
        }

        /// <summary>
        /// These pass-throughs keep RemoteController's ID-to-path mapping current after deletes,
        /// moves and renames, which the path lookups in this class depend on.
        /// </summary>
        public void UnRegisterIDOfDeletedObject(string uuid)
        {
            RemoteController.UnRegisterIDOfDeletedObject(uuid);
        }
        
        public void RegisterIDOfMovedObject(string ID, String destinationID)
        {
            RemoteController.RegisterIDOfMovedObject(ID,destinationID);
        }

        public void RegisterIDOfRenamedObject(string id, string newName)
        {
            RemoteController.RegisterIDOfRenamedObject(id,newName);
        }

        public void RegisterID(string id, string relativePath)
        {
            RemoteController.RegisterID(id, relativePath);
        }

        public string GetRelativePath(string uuid, Boolean findInDeleted)
        {
            var relativePath = RemoteController.GetRelativePathByID(uuid, findInDeleted);
            return relativePath;
        }
        
        public byte[] GetContentOfFile(FileSystemObjectMetaData folderInfo)
        {
            throw new NotSupportedException();
        }

        public int ChangeFile(FileSystemObjectMetaData beforeMoved, ref FileSystemObjectMetaData afterMoved, Byte[] content)
        {
            throw new NotSupportedException();
        }
        
        /// <summary>
        /// Only the target location is checked; the result code of the update is returned after the
        /// recent-file notice.
        /// </summary>
        public int ChangeFile(FileSystemObjectMetaData beforeMoved, ref FileSystemObjectMetaData afterMoved, Stream stream)
        {
            // Проверка на то что файл создаётся в заблокированной папке или в не заблокированной, но при этом исходный находится в заблокированной папке
            if (!IsAllowed(afterMoved))
                return -1;
            if (!IsInit)
                return -1;
            Int32 result = UpdateFileFromStream(ref afterMoved, stream);
            NotifyRecentFile(afterMoved);
            return result;
        }

        /// <summary>
        /// Uses the same 20,971,520-byte split as the first upload: at or below it the small-file
        /// path is taken, above it the patch-then-chunk path.
        /// </summary>
        private int UpdateFileFromStream(ref FileSystemObjectMetaData fileInfo, Stream stream)
        {
            if (stream.Length <= 20 * 1024 * 1024)
                return UpdateSmallFile(ref fileInfo, stream);
            return UpdateBigFile(ref fileInfo, stream);
        }

        /// <summary>
        /// Always returns 0. A path with no known ID is uploaded as a new file into its parent; a
        /// known file is patched first and overwritten whole when the patch returns any negative
        /// code.
        /// </summary>
        private int UpdateSmallFile(ref FileSystemObjectMetaData fileInfo, Stream stream)
        {
            int anyValue;
            if (RemoteController.GetIDByRelativePath(fileInfo.RelativePath) == null)
                {
                    String destinationURL = GetDestinationURL(fileInfo.ParentRelativePath);
                    RemoteController.UploadFileOrFolder(stream, destinationURL, fileInfo.Name, false);
                }
            else
                {
                    anyValue = UploadByRollingHashes(ref fileInfo, stream);
                    if (anyValue < 0)
                    {
                        // The full overwrite can reread the content because UploadByRollingHashes
                        // rewinds the stream on every exit.
                        String destinationURL = GetDestinationURL(fileInfo.RelativePath);
                        RemoteController.UpdateFile(stream, destinationURL, fileInfo.Name, fileInfo.RangeMD5, null);
                    }
                }

            return 0;
        }

        /// <summary>
        /// A patch is tried first, and any negative code falls through to the chunked upload, whose
        /// result is returned.
        /// </summary>
        private int UpdateBigFile(ref FileSystemObjectMetaData fileInfo, Stream stream)
        {
            Int32 result = UploadByRollingHashes(ref fileInfo, stream);
            if (result < 0)
            {
                result = ChunkUploadFileFromStream(ref fileInfo, stream);
            }
            return result;
        }

        
        /// <summary>
        /// Only files are reported, and only when their path resolves to a non-empty ID; folders
        /// and unknown paths are ignored.
        /// </summary>
        private void NotifyRecentFile(FileSystemObjectMetaData fileInfo)
        {
            if (fileInfo.FileObjectType == FileSystemObjectType.File)
            {
                String id = RemoteController.GetIDByRelativePath(fileInfo.RelativePath);
                if (!String.IsNullOrEmpty(id))
                    RemoteController.NotifyRecentFileById(id);
            }
        }
        
        public int ChangeFolder(FileSystemObjectMetaData beforeMoved, ref FileSystemObjectMetaData afterMoved)
        {
            throw new NotSupportedException();
        }
        
        public int DeleteFile(ref FileSystemObjectMetaData fileInfo)
        {
            return DeleteFileSystemObject(fileInfo);
        }
        
        public int DeleteFolder(ref FileSystemObjectMetaData folderInfo)
        {
            return DeleteFileSystemObject(folderInfo);
        }

        /// <summary>
        /// Resolves the path to an ID and deletes it in a one-element batch, then refreshes the
        /// quota, because deleting changes used space; an unresolved path returns -1 without a
        /// remote call.
        /// </summary>
        private int DeleteFileSystemObject(FileSystemObjectMetaData someObject)
        {
            // Проверка на то что удаляется файл в заблокированной папке
            if (!IsAllowed(someObject))
                return -1;
            if (!IsInit)
                return -1;
            String targetUUID = RemoteController.GetIDByRelativePath(someObject.RelativePath);
            if (targetUUID != null)
            {
                RemoteController.Delete(new String[] { targetUUID });
                UpdateQuota();
                return 0;
            }
            return -1;
        }

        
        public int MoveFile(FileSystemObjectMetaData beforeMoved, ref FileSystemObjectMetaData afterMoved)
        {
            return MoveFileSystemObject(beforeMoved, afterMoved);
        }
        
        public int MoveFolder(FileSystemObjectMetaData beforeMoved, ref FileSystemObjectMetaData afterMoved)
        {
            return MoveFileSystemObject(beforeMoved, afterMoved);
        }

        /// <summary>
        /// The object is found by its old path and the destination is the parent of its new path;
        /// only the source ID decides between -1 and the move.
        /// </summary>
        private int MoveFileSystemObject(FileSystemObjectMetaData beforeMoved, FileSystemObjectMetaData afterMoved)
        {
            if (!IsAllowed(afterMoved))
                return -1;
            if (!IsInit)
                return -1;
            String targetUUID = RemoteController.GetIDByRelativePath(beforeMoved.RelativePath);
            String destinationUUID = RemoteController.GetIDByRelativePath(afterMoved.ParentRelativePath);
            if (targetUUID != null)
            {
                RemoteController.Move(new String[] { targetUUID }, destinationUUID);
                return 0;
            }
            return -1; // failure
        }
        
        public int RenameFile(FileSystemObjectMetaData beforeMoved, ref FileSystemObjectMetaData afterMoved)
        {
            return RenameFileSystemObject(beforeMoved, afterMoved);
        }
        
        public int RenameFolder(FileSystemObjectMetaData beforeMoved, ref FileSystemObjectMetaData afterMoved)
        {
            return RenameFileSystemObject(beforeMoved, afterMoved);
        }
        
        /// <summary>
        /// Only the new name is sent; the object keeps its parent, and the ID is looked up by its
        /// old path.
        /// </summary>
        private int RenameFileSystemObject(FileSystemObjectMetaData beforeRename, FileSystemObjectMetaData afterRename)
        {
            if (!IsAllowed(afterRename))
                return -1;

            if (!IsInit)
                return -1;

            String targetUUID = RemoteController.GetIDByRelativePath(beforeRename.RelativePath);
            if (targetUUID != null)
            {
                RemoteController.Rename(targetUUID, afterRename.Name);
                return 0;
            }
            return -1; // failure
        }
        
        public int CopyFile(FileSystemObjectMetaData beforeMoved, ref FileSystemObjectMetaData afterMoved)
        {
            return CopyFileSystemObject(beforeMoved, afterMoved);
        }
        
        public int CopyFolder(FileSystemObjectMetaData beforeMoved, ref FileSystemObjectMetaData afterMoved)
        {
            return CopyFileSystemObject(beforeMoved, afterMoved);
        }
        
        /// <summary>
        /// Both the source and the destination parent must resolve to IDs; otherwise -1 is returned
        /// without a remote call.
        /// </summary>
        private int CopyFileSystemObject(FileSystemObjectMetaData beforeCopy, FileSystemObjectMetaData afterCopy)
        {
            if (!IsAllowed(afterCopy))
                return -1;
            if (!IsInit)
                return -1;

            String sourceUUID = RemoteController.GetIDByRelativePath(beforeCopy.RelativePath);
            String destinationUUID = RemoteController.GetIDByRelativePath(afterCopy.ParentRelativePath);
            if (sourceUUID != null && destinationUUID != null)
            {
                RemoteController.Copy(sourceUUID, destinationUUID);
                return 0;
            }
            return -1; // failure
        }

        /// <summary>
        /// Makes its own quota request and does not update AccountSettings, unlike UpdateQuota.
        /// </summary>
        public long GetMaxAllowedSizeOfStorage()
        {
            Int64 currentQuota = 0, maxQuota = 0;
            RemoteController.GetQuota(ref currentQuota, ref maxQuota);
            return maxQuota;
        }

        public long GetCurrentSizeOfStorage()
        {
            Int64 currentQuota = 0, maxQuota = 0;
            RemoteController.GetQuota(ref currentQuota, ref maxQuota);
            return currentQuota;
        }

        /// <summary>
        /// Builds a byte range only for a positive offset within the file. For Size 1000, offset
        /// 400 gives 400–999 and offset 1000 gives 999–999, the last byte only. A null, zero or
        /// out-of-range offset gives no range.
        /// </summary>
        public Stream GetStreamOfFile(FileSystemObjectMetaData fileInfo, Int64? offset = null)
        {
            Range range = null;
            if (offset.HasValue && offset.Value != 0 && fileInfo.Size >= 0 && fileInfo.Size >= offset.Value)
            {
                if (fileInfo.Size == offset.Value)
                    range = new Range(fileInfo.Size - 1,
                                      fileInfo.Size - 1);
                else
                    range = new Range(offset.Value,
                                      fileInfo.Size - 1);
            }
            else
                range = null;
            return GetStreamOfFile(fileInfo, range);
        }

        /// <summary>
        /// Resolves the path to an ID and fetches fresh metadata, with hashes when asked. Paths
        /// flagged as deleted are looked up again in the hierarchy listing. The method returns null
        /// before Init, for unresolved or deleted objects, and for formalized documents whose
        /// remote name no longer matches the path.
        /// </summary>
        public FileSystemObjectMetaData GetFileSystemObjectMetaDataByRelativePath(String relativePath, Boolean fillHashes = false)
        {
            FileSystemObjectMetaData result = null;
            if (!IsInit)
                return null;
            Boolean isDeleted = false;
            String UUID = RemoteController.GetIDByRelativePath(relativePath, ref isDeleted);
            if (UUID == null)
            {
                // When resolution fills result itself from the listing, the metadata request below
                // is skipped and that listing entry is returned.
                if (isDeleted)
                    UUID = ClarifyUUIDParameter(relativePath, ref result);
            }
            // The literal text "null" is treated like a missing ID.
            if (UUID != null && result == null && UUID != "null")
            {
                String responseWithMetaData = RemoteController.GetMetaData(UUID,fillHashes);
                // The response is searched for the fixed error fragment the server returns for a
                // deleted object; a match leaves result null.
                if (!responseWithMetaData.Contains("\"code\":-32000,\"message\":\"Объект удалён.\",\"details\":\"Объект удалён.\""))
                {
                    result = new FileSystemObjectMetaData();
                    result.RelativePath = relativePath;
                    FillFileSystemObjectMetaData(responseWithMetaData, result);
                    result.ParentRelativePath = FileSystemObjectMetaData.GetParentRelativePath(result.RelativePath, result.Name, result.FileObjectType);
                    // For a formalized document whose remote name differs from the last segment of
                    // the requested path, the object is logged and null is returned instead of
                    // metadata under the old path.
                    if (FileHelper.GetNameOfFileOrFoderByPath(relativePath) != result.Name && IsFormalizedFile(responseWithMetaData))
                    {
                        LogWriter.Instance.Write(String.Format("Изменено имя формализованного документа (SourceRelativePath='{0}'  NewName='{1}')", relativePath, result.Name), LogType.GlobalEventsExeption);
                        return null;
                    }
                }
            }
            return result;
        }


        
        /// <summary>
        /// Finds a deleted or unregistered path by listing the hierarchy below its nearest ancestor
        /// that has an ID. If the immediate parent has no ID but its parent does, the listing
        /// starts from that grandparent. On an exact relative-path match it returns the entry's
        /// complete UUID and fills the metadata; otherwise it returns null.
        /// </summary>
        private String ClarifyUUIDParameter(String relativePath, ref FileSystemObjectMetaData fileSystemObjectMetaData)
        {
            try
            {
                String uuid = null;
                if (!String.IsNullOrEmpty(relativePath))
                {
                    String parentUUID = String.Empty;
                    List<InfoFileOrFolderInHierarchy> collect = new List<InfoFileOrFolderInHierarchy>();
                    String localRelativePath = FileSystemObjectMetaData.GetParentRelativePath(relativePath);
                    while(!String.IsNullOrEmpty(localRelativePath) && String.IsNullOrEmpty(parentUUID))
                    {
                        parentUUID = RemoteController.GetIDByRelativePath(localRelativePath);
                        if (parentUUID == null)
                            localRelativePath = FileSystemObjectMetaData.GetParentRelativePath(localRelativePath);
                    }
                    // When no ancestor resolves, the listing starts from the documents root with
                    // an empty base path.
                    if (String.IsNullOrEmpty(parentUUID))
                    {
                        parentUUID = MyDocsUUID;
                        localRelativePath = String.Empty;
                    }
                    RemoteController.GetAllHierarchyInfoRecursion(parentUUID, localRelativePath, collect, -1);
                    if (collect.Count > 0)
                    {
                        // Only an exact relative_path match is accepted; entries elsewhere in the
                        // collected subtree are ignored.
                        if (collect.FindIndex(c => c.relative_path == relativePath) != -1)
                        {
                            InfoFileOrFolderInHierarchy infoFileOrFolderInHierarchy = collect.Find(c => c.relative_path == relativePath);
                            uuid = infoFileOrFolderInHierarchy.UUID_complete;
                            fileSystemObjectMetaData = GetFileSystemObjectMetaData(infoFileOrFolderInHierarchy);
                        }
                    }
                }
                return uuid;
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
                // On error the out metadata is reset to null, so the caller does not keep a
                // half-filled object.
                fileSystemObjectMetaData = null;
                return null;
            }
        }

        /// <summary>
        /// Refetches by the stored FileUUID, without any path lookup, and keeps the previous
        /// relative and parent paths. It returns null when there is no UUID or the server reports
        /// the object deleted.
        /// </summary>
        public FileSystemObjectMetaData GetRefreshedFileSystemObjectMetaData(FileSystemObjectMetaData prevValue)
        {
            if (prevValue != null &&
                !String.IsNullOrEmpty(prevValue.FileUUID))
            {
                String responseWithMetaData = RemoteController.GetMetaData(prevValue.FileUUID,false);
                if (!responseWithMetaData.Contains("\"code\":-32000,\"message\":\"Объект удалён.\",\"details\":\"Объект удалён.\""))
                {
                    FileSystemObjectMetaData fileSystemObjectMetaData = new FileSystemObjectMetaData();
                    fileSystemObjectMetaData.RelativePath = prevValue.RelativePath;
                    fileSystemObjectMetaData.ParentRelativePath = prevValue.ParentRelativePath;
                    FillFileSystemObjectMetaData(responseWithMetaData, fileSystemObjectMetaData);

                    return fileSystemObjectMetaData;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the local-to-remote chunk record for this path only while it is still valid. A
        /// record whose MD5 differs from the file's or that is older than
        /// CHUNKED_FILE_EXPIRATION_TIMESPAN is deleted, so a changed or long-idle file starts a
        /// fresh upload.
        /// </summary>
        public ChunkedFileMetaData GetPrevSyncMetaData(FileSystemObjectMetaData fileInfo)
        {
            ChunkedFileMetaData result = null;
            Boolean isLocalToRemote = true;
            if (fileInfo != null)
            {
                result = ChunkedFileMetaData.GetPrevSyncMetaData(SyncRepository, AccountSettings.SyncPath, fileInfo.RelativePath, isLocalToRemote);
                if (result != null)
                    if (result.MD5 != fileInfo.MD5 ||
                        (DateTime.UtcNow - result.MetaDataCreateDate) > Constants.CHUNKED_FILE_EXPIRATION_TIMESPAN)
                    {
                        ChunkedFileMetaData.Delete(SyncRepository, AccountSettings.SyncPath, result);
                        result = null;
                    }
            }
            return result;
        }
        
     
        
        public Stream GetStreamOfFile(FileSystemObjectMetaData fileInfo, Range rangeInfo)
        {
            
            if (!IsInit)
                return null;
            // The URL is that of the file itself; GetDestinationURL throws when its path has no
            // known ID.
            String sourceURL = GetDestinationURL(fileInfo.RelativePath);
            String name = fileInfo.Name;
            // The name is passed by reference through a local copy, so any change the download
            // makes to it does not reach fileInfo.
            return RemoteController.DownloadFile(sourceURL, ref name, fileInfo.RangeMD5, rangeInfo);
        }

        /// <summary>
        /// Looks the object up by path and asks the server to set its public access from the flag
        /// value. It returns 0 only when the response contains a "result" key, and -1 in every
        /// other case, including errors, which are logged.
        /// </summary>
        public int UpdateAccessRights(String relativePath, int accessRightsAsInt)
        {
            try
            {
                FileSystemObjectMetaData fileProp = GetFileSystemObjectMetaDataByRelativePath(relativePath, false);

                if (fileProp != null)
                {
                      // The request is sent when either mask leaves a nonzero bit. The flag passed
                      // on comes from the first mask alone, so a value that matches only the
                      // second mask sends false.
                      if ((accessRightsAsInt & 9999) != 0 || (accessRightsAsInt & -9999) != 0)
                            {
                        Boolean isGivenReadAccessRight = (accessRightsAsInt & 9999) != 0;
                        var result = RemoteController.SetPublicAccessRight(fileProp.FileUUID, isGivenReadAccessRight);
                        var jsonObject = JsonConvert.Deserialize<JsonObject>(result);
                        if (((Dictionary<String, IJsonType>)jsonObject).ContainsKey("result"))
                        {
                            return 0;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
            }
            return -1;
        }
    }
}
