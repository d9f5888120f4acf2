/*
 * Holds one file-system entry as seen from three sides, Local, Sync and Remote, and works out from
 * them which synchronization step the entry needs. Each side is stored as a private clone of its
 * metadata. When Local or Remote matches Sync, that field is set to null and a flag records that
 * the Sync copy stands in for it, so the indexer getter returns a clone of Sync for that side.
 * Side values are written mainly through the indexer setter, which sends read-only entries down a
 * separate path that folds the local value into Sync. Instance properties read the raw fields, so
 * a merged side is null to them, while the static Check helpers read through the indexer, so a
 * merged side equals Sync.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using System.Diagnostics.Contracts;

using NormeVio.DomainModel.Logic;
using NormeVio.Common;

namespace NormeVio.DomainModel.Models
{
    /// <summary>
    /// Класс, реализующий логическую абстракцию дерева файловой системы
    /// в котором хранится информация о трех сторонах: Local, Remote, Sync (LRS)
    /// <remarks>Local - файловая система, доступная на локальном устройстве</remarks>
    /// <remarks>Remote - файловая система из облака</remarks>
    /// <remarks>Sync - файловая система, уже синхронизированная, в которой хранится мета-информация
    /// для идентификации изменений в других файловых системах</remarks>
    /// Здесь, при совпадении, абстрактно версии трех структур объединяются в одну (LSR)
    /// Целью является предоставление лучших методов работы с абстракцией файловой системы.
    /// </summary>
    public class LSRTreeNode : BaseTreeNode
    {
        /*Поле которое хранит информацию о том, что сейчас в файловй системе Local
         * и синхронизированной файловой системе Sync одни и те же файлы по контенту
         * Тоесть размер контента и MD5 равны в этих файловых системах*/
        public bool LocalAndSyncNodesAreSimilar;

        /*Поле которое хранит информацию о том, что сейчас в файловй системе Remote
        * и синхронизированной файловой системе Sync одни и те же файлы по контенту
        * Тоесть размер контента и MD5 равны в этих файловых системах*/
        public bool RemoteAndSyncNodesAreSimilar;

        /*Список задач на синхронизацию для текущего файла*/
        public List<SyncTask> AdditionalTasks = new List<SyncTask>();

        /*Объект, который выполняем операцию синхронизации*/
        public SyncTaskExecutor SyncTaskExecutor;

        /*Если файл занят - пользовательская специфичная метка*/
        public bool NeedToSpecify;

        /*Если возникла ошибка синхронизации в файле, информация прокидывается в UI*/
        public bool IsBrokenNode;

        /*Сообщении об ошибке, которое возвращается после неудачной синхронизации*/
        public ErrorMessage ErrorMessage;

        public bool SynchronizationIsAllowed = true;

        /*Информация о локальной файловой системе*/
        private FileSystemObjectMetaData Local;

        /*Информация о синхронизированной файловой системе*/
        private FileSystemObjectMetaData Sync;

        /*Информация об удаленном облаке*/
        private FileSystemObjectMetaData Remote;

        /// <summary>
        /// Set to the current UTC time on creation and again at the end of each indexer write, on
        /// either the normal or the read-only path. It is exposed read-only as ModifyDate.
        /// </summary>
        private DateTime _modifyDate = DateTime.UtcNow;

        /// <summary>
        /// Starts at the shared default constant, the same value MergeParametersOfEqualObjects
        /// treats as having no date when it copies a metadata object's own SynchonizationDate.
        /// </summary>
        public DateTime SynchonizationDate = Constants.DEFAULT_DATETIME_VALUE;

        #region для больше для интерфейса

        /// <summary>
        /// The StatusForShow setter clears this whenever the shown status changes, so each new
        /// status starts with its icon marked as not shown.
        /// </summary>
        public bool IconIsShown = false;

        //Значение может быть только UTC
        public DateTime ShowIconDate = DateTime.MinValue.ToUniversalTime();
        /// <summary>
        /// Backing field for StatusForShow; it holds the last status assigned.
        /// </summary>
        private LSRNodeSyncStatus _PrevStatusForShow;

        #endregion

        /*Тип прав на объект
         * Не возвращаемый с synccloud и НЕ хранящийся в БД (в этом плане информация избыточна, но для сокращения обращений к БД, таким образом происходит хранение)
         * В комбинации с Remote - надежное хранилище информации */
        private Int64 AccessRightType = Constants.DEFAULT_RIGHTS_VALUE;

        /// <summary>
        /// SetRemoteValue overwrites this, together with the stored rights, from every non-null
        /// value it receives. GetSyncStatusOfNode uses it to choose the Shared variants of a
        /// status.
        /// </summary>
        public bool IsShared = false;

        /// <summary>
        /// Creates a node with no side data. Both similarity flags start false, so every side reads
        /// as null until it is assigned.
        /// </summary>
        public LSRTreeNode(string nodeID)
        {
            this.NodeID = nodeID;
        }

        /// <summary>
        /// Same as the one-argument constructor, but also records the parent identifier.
        /// </summary>
        public LSRTreeNode(string nodeID, string parentNodeID)
        {
            this.NodeID = nodeID;
            this.ParentNodeID = parentNodeID;
        }

        /// <summary>
        /// Takes both identifiers from the metadata, then stores it through the indexer setter. The
        /// value is therefore cloned and compared with the still-null Sync, and it may take the
        /// read-only path if PermissionController reports it as read-only.
        /// </summary>
        public LSRTreeNode(LSRNodeType LSRNodeType, FileSystemObjectMetaData fileSystemObject)            
        {
            this.NodeID = fileSystemObject.NodeID;
            this.ParentNodeID = fileSystemObject.ParentNodeID;
            this[LSRNodeType] = fileSystemObject;
        }

        /// <summary>
        /// Handles only the Local side of a read-only node, and only when PermissionController also
        /// allows deletion on the remote side. It clears Local and its similarity flag directly
        /// instead of using the indexer. It returns false for Sync and Remote, and for Local when
        /// either permission check fails, which leaves the caller to do an ordinary delete.
        /// </summary>
        private bool MarkAsDeleteReadOnlyNode(LSRNodeType type)
        {
            bool result = false;

            if (type == LSRNodeType.Local)//если удаляем локальный узел
            {
                if (
                    PermissionController.IsReadOnly(this)//если он только на чтение
                    && PermissionController.RemoteDeleteIsAllowed(this)//если есть запись на удаление
                    )
                {
                    //то удаляем в синке
                    SetLocalValue(null, false, null);
                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Clears one side. For a read-only node with tryToDeleteReadOnlyNodes set, the special
        /// Local handling runs first, and the method stops there if it applied. In every other case
        /// the side is set to null through the indexer, which may itself take the read-only path.
        /// </summary>
        public void DeleteValueByType(LSRNodeType type, bool tryToDeleteReadOnlyNodes = false)
        {			
            if (PermissionController.IsReadOnly(this) )
            {
                if (tryToDeleteReadOnlyNodes)
                {
                    bool readOnlyNodeWasProcessed = MarkAsDeleteReadOnlyNode(type);

                    if (readOnlyNodeWasProcessed)
                    {
                        return;
                    }
                }
            }

            this[type] = null;
        }

        /// <summary>
        /// Tests run in a fixed order of precedence: broken beats synchronized, synchronized beats
        /// pending work, and each shared variant is tested before its plain form. For example, a
        /// shared node that is both broken and synchronized yields SharedError. An unsynchronized
        /// node with no executor yields WaitForSync; one with an executor yields InProcess or
        /// SharedInProcess, depending on IsShared.
        /// </summary>
        public static LSRNodeSyncStatus GetSyncStatusOfNode(LSRTreeNode node)
        {
            if (node.IsShared && node.IsBrokenNode)
            {
                return LSRNodeSyncStatus.SharedError;
            }

            if (node.IsBrokenNode)
            {
                return LSRNodeSyncStatus.Error;
            }

            if (node.IsShared && node.IsSynchronized)
            {
                return LSRNodeSyncStatus.SharedCompleted;
            }

            if (node.IsSynchronized)
            {
                return LSRNodeSyncStatus.Completed;
            }

            if (!node.IsSynchronized && node.SyncTaskExecutor == null)
            {
                return LSRNodeSyncStatus.WaitForSync;
            }

            if (node.IsShared && node.SyncTaskExecutor != null)
            {
                return LSRNodeSyncStatus.SharedInProcess;
            }

            if (node.SyncTaskExecutor != null)
            {
                return LSRNodeSyncStatus.InProcess;
            }

            return LSRNodeSyncStatus.Unknown;
        }

        /// <summary>
        /// Проверка занятости узла (NeedToSpecify)
        /// </summary>
        public bool IsNeededToBeSpecified
        {
            get
            {
                // Folders and broken nodes never need specifying; for files, any single condition
                // below is enough.
                if (!IsFolderNode && !IsBrokenNode)
                {
                    // These conditions read the raw fields, so a side merged into Sync is null
                    // here and Sync's hash is checked in its place: MD5 for the Local side and
                    // RangeMD5 for the Remote side. A Size of -1 is the value
                    // MergeParametersOfEqualObjects treats as a size not yet known. The fifth case
                    // flags a pairing with no Sync where Remote has a RangeMD5 but Local has none
                    // yet.
                    if (NeedToSpecify
                        || (
                            (Local != null) 
                            && (String.IsNullOrEmpty(Local.MD5) || (Local.Size == -1))
                            )
                        || (
                            (LocalAndSyncNodesAreSimilar)
                            && (Local == null) 
                            && (Sync != null)
                            && String.IsNullOrEmpty(Sync.MD5)
                            )
                        || (
                            (RemoteAndSyncNodesAreSimilar)
                            && (Remote == null) 
                            && (Sync != null)
                            && String.IsNullOrEmpty(Sync.RangeMD5)
                            )
                        || (
                            (Remote != null)
                            && (Sync == null)
                            && (Local != null)
                            && String.IsNullOrEmpty(Local.RangeMD5)
                            && !String.IsNullOrEmpty(Remote.RangeMD5)
                            )
                        || (
                            (Remote != null) 
                            && (String.IsNullOrEmpty(Remote.RangeMD5) || Remote.Size == -1)
                            )
                        )
                    {
                        return true;
                    }
                    return false;
                }
                return false;
            }
        }

        /// <summary>
        /// Проверка типа узла (Это папка)
        /// </summary>
        public bool IsFolderNode
        {
            get
            {
                // A node counts as a folder if any stored side is a folder. A side merged into
                // Sync is covered by the Sync test.
                if ((Local != null && Local.FileObjectType == FileSystemObjectType.Folder)
                    || (Sync != null && Sync.FileObjectType == FileSystemObjectType.Folder)
                    || (Remote != null && Remote.FileObjectType == FileSystemObjectType.Folder))
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Определяет, это ли узел заглушка добавления папки
        /// </summary>
        public bool IsAddFolderTask
        {
            get
            {
                // An add task is a folder present on only Local or only Remote, with no Sync
                // record, on a node that is neither synchronized nor broken.
                if (!IsSynchronized && !IsBrokenNode && ( 
                    (Local == null && Sync == null && Remote != null && Remote.FileObjectType == FileSystemObjectType.Folder) 
                    || (Remote == null && Sync == null && Local != null && Local.FileObjectType == FileSystemObjectType.Folder) 
                    ))
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// A folder update needs a Sync record, one side merged into Sync, and the other side
        /// stored apart as a folder. A side is stored apart only when it did not match Sync at the
        /// time it was set.
        /// </summary>
        public bool IsUpdateFolderTask
        {
            get
            {
                if (!IsSynchronized && !IsBrokenNode && Sync != null && ( 
                        (LocalAndSyncNodesAreSimilar && Remote != null && Remote.FileObjectType == FileSystemObjectType.Folder) 
                        || (RemoteAndSyncNodesAreSimilar && Local != null && Local.FileObjectType == FileSystemObjectType.Folder) 
                    ))
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Same shape as IsAddFolderTask, but for files: a file present on only Local or only
        /// Remote, with no Sync record.
        /// </summary>
        public bool IsAddFileTask
        {
            get
            {
                if (!IsSynchronized && !IsBrokenNode && (
                        (Local == null && Sync == null && Remote != null && Remote.FileObjectType == FileSystemObjectType.File)
                        || (Remote == null && Sync == null && Local != null && Local.FileObjectType == FileSystemObjectType.File)
                        ))
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// A file deletion needs a Sync record that is a file, with one side gone. The four cases
        /// are: Local merged and Remote removed; Local stored apart but equal in content to Sync,
        /// with Remote removed; and the two mirror cases in which Local is the side removed.
        /// </summary>
        public bool IsDeleteFileTask
        {
            get
            {
                if (!IsSynchronized && !IsBrokenNode && Sync != null && Sync.FileObjectType == FileSystemObjectType.File && (
                        ((LocalAndSyncNodesAreSimilar && !RemoteAndSyncNodesAreSimilar && Remote == null))
                        || (!LocalAndSyncNodesAreSimilar && !RemoteAndSyncNodesAreSimilar && Remote == null && Local != null && Local.EqualsByContent(Sync, false))
                        || ((RemoteAndSyncNodesAreSimilar && !LocalAndSyncNodesAreSimilar && Local == null))
                        || (!RemoteAndSyncNodesAreSimilar && !LocalAndSyncNodesAreSimilar && Local == null && Remote != null && Remote.EqualsByContent(Sync, true))
                    ))
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Two groups joined by OR. The first group covers unsynchronized, non-broken nodes with a
        /// Sync record: it fires when one side is merged and the other side is a file whose content
        /// differs from Sync. The second group needs no Sync: Local and Remote are both files with
        /// different content. The IsSynchronized and IsBrokenNode checks belong to the first group
        /// only.
        /// </summary>
        public bool IsUpdateFileTask
        {
            get
            {
                if ((!IsSynchronized
                    && !IsBrokenNode
                    && Sync != null
                    && ((LocalAndSyncNodesAreSimilar && Remote != null && Remote.FileObjectType == FileSystemObjectType.File && !Remote.EqualsByContent(Sync, true))
                    || (RemoteAndSyncNodesAreSimilar && Local != null && Local.FileObjectType == FileSystemObjectType.File && !Local.EqualsByContent(Sync, true))))
                    || (Sync == null && Remote != null && Remote.FileObjectType == FileSystemObjectType.File && Local != null && Local.FileObjectType == FileSystemObjectType.File && !Remote.EqualsByContent(Local, true))
                    )
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Static form that works on three loose metadata values. It first works out whether local
        /// or remote matches sync by content and meta info, in place of the similarity flags. It
        /// then applies the same three cases as IsUpdateFileTask, without the synchronized and
        /// broken checks. When sync is null, both like-sync values are false, so only the no-Sync
        /// case can fire.
        /// </summary>
        public static bool CheckIsUpdateFileTask(FileSystemObjectMetaData local, FileSystemObjectMetaData sync, FileSystemObjectMetaData remote)
        {
            Boolean localIsLikeSync = sync != null && sync.EqualsByContent(local, false) && sync.EqualsByMetaInfo(local);
            Boolean remoteIsLikeSync = sync != null && sync.EqualsByContent(remote, true) && sync.EqualsByMetaInfo(remote);

            if ((localIsLikeSync && remote != null && remote.FileObjectType == FileSystemObjectType.File && !remote.EqualsByContent(sync, true))
                || (remoteIsLikeSync && local != null && local.FileObjectType == FileSystemObjectType.File && !local.EqualsByContent(sync, true))
                || (sync == null && remote != null && remote.FileObjectType == FileSystemObjectType.File && local != null && local.FileObjectType == FileSystemObjectType.File && !remote.EqualsByContent(local, true))
                )
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same four cases as IsDeleteFileTask, except that the Sync record must be a folder.
        /// </summary>
        public bool IsDeleteFolderTask
        {
            get
            {
                if (!IsSynchronized && !IsBrokenNode && Sync != null && Sync.FileObjectType == FileSystemObjectType.Folder && (
                        ((LocalAndSyncNodesAreSimilar && !RemoteAndSyncNodesAreSimilar && Remote == null))
                        || (!LocalAndSyncNodesAreSimilar && !RemoteAndSyncNodesAreSimilar && Remote == null && Local != null && Local.EqualsByContent(Sync, false))
                        || ((RemoteAndSyncNodesAreSimilar && !LocalAndSyncNodesAreSimilar && Local == null))
                        || (!RemoteAndSyncNodesAreSimilar && !LocalAndSyncNodesAreSimilar && Local == null && Remote != null && Remote.EqualsByContent(Sync, true))
                    ))
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Reports rights work when meta info differs between sides. The first group covers
        /// non-broken nodes with a stored Remote: it compares Remote with Sync when Local is
        /// merged, or with a stored Local. The second group needs a stored Local: it compares Local
        /// with Sync when Remote is merged, or with a stored Remote, and it does not look at
        /// IsBrokenNode.
        /// </summary>
        public bool NeedToUpdateRights
        {
            get
            {
                //Устанавливаем права, если они различаются
                if ((!IsBrokenNode &&
                    Remote != null && (
                        (Sync != null && LocalAndSyncNodesAreSimilar && !Sync.EqualsByMetaInfo(Remote))
                        || (Local != null && !Local.EqualsByMetaInfo(Remote))
                        ))
                    || (Local != null && (
                        (Sync != null && RemoteAndSyncNodesAreSimilar && !Sync.EqualsByMetaInfo(Local))
                        || (Remote != null && !Remote.EqualsByMetaInfo(Local))
                        )))
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// A narrower static check than IsNeededToBeSpecified. It reads through the indexer, so a
        /// merged side is replaced by a clone of Sync. It tests only NeedToSpecify, the Local MD5
        /// and size, and the Remote RangeMD5 and size. It ignores IsBrokenNode, and it returns
        /// false for a null node.
        /// </summary>
        public static bool CheckIsNeededToBeSpecified(LSRTreeNode node)
        {
            if (node != null && !LSRTreeNode.CheckIsFolderNode(node))
            {
                if (node.NeedToSpecify
                    || ((node[LSRNodeType.Local] != null) && (String.IsNullOrEmpty(node[LSRNodeType.Local].MD5) || node[LSRNodeType.Local].Size == -1))
                    || ((node[LSRNodeType.Remote] != null) && (String.IsNullOrEmpty(node[LSRNodeType.Remote].RangeMD5) || node[LSRNodeType.Remote].Size == -1))
                    )                
                {
                    return true;
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// Null-safe static form of IsFolderNode. Through the indexer a merged side resolves to
        /// Sync, which the Sync test already covers.
        /// </summary>
        public static bool CheckIsFolderNode(LSRTreeNode node)
        {
            if (node != null && 
                ((node[LSRNodeType.Local] != null && node[LSRNodeType.Local].FileObjectType == FileSystemObjectType.Folder)
                || (node[LSRNodeType.Sync] != null && node[LSRNodeType.Sync].FileObjectType == FileSystemObjectType.Folder)
                || (node[LSRNodeType.Remote] != null && node[LSRNodeType.Remote].FileObjectType == FileSystemObjectType.Folder))
                )
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Static form of IsAddFolderTask. Through the indexer, a merged side reads as null only
        /// when Sync is null, so the result matches the property.
        /// </summary>
        public static bool CheckIsAddFolderTask(LSRTreeNode node)
        {
            if (node != null && !node.IsSynchronized && !node.IsBrokenNode && (
                    (node[LSRNodeType.Local] == null && node[LSRNodeType.Sync] == null && node[LSRNodeType.Remote] != null && node[LSRNodeType.Remote].FileObjectType == FileSystemObjectType.Folder)
                    || (node[LSRNodeType.Remote] == null && node[LSRNodeType.Sync] == null && node[LSRNodeType.Local] != null && node[LSRNodeType.Local].FileObjectType == FileSystemObjectType.Folder)
                    ))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Unlike IsUpdateFolderTask, this check does not require a Sync record.
        /// </summary>
        public static bool CheckIsUpdateFolderTask(LSRTreeNode node)
        {
            if (node != null && !node.IsSynchronized && !node.IsBrokenNode && (
                    (node.LocalAndSyncNodesAreSimilar && node[LSRNodeType.Remote] != null && node[LSRNodeType.Remote].FileObjectType == FileSystemObjectType.Folder)
                    || (node.RemoteAndSyncNodesAreSimilar && node[LSRNodeType.Local] != null && node[LSRNodeType.Local].FileObjectType == FileSystemObjectType.Folder)
                    ))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Pure shape test for an add: exactly one of local or remote is present and is a file, and
        /// sync is null. There are no synchronized or broken checks here; the node overload adds
        /// them.
        /// </summary>
        public static bool CheckIsAddFileTask(FileSystemObjectMetaData local, FileSystemObjectMetaData sync, FileSystemObjectMetaData remote)
        {
            if (((local == null && sync == null && remote != null && remote.FileObjectType == FileSystemObjectType.File)
                || (remote == null && sync == null && local != null && local.FileObjectType == FileSystemObjectType.File)
                ))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Passes the three indexer values, with merged sides resolved to Sync, to the three-value
        /// overload after the null, synchronized and broken checks.
        /// </summary>
        public static bool CheckIsAddFileTask(LSRTreeNode node)
        {
            if (node != null && !node.IsSynchronized && !node.IsBrokenNode && CheckIsAddFileTask(node[LSRNodeType.Local], node[LSRNodeType.Sync], node[LSRNodeType.Remote]))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Update check written against the raw fields, with explicit Sync null checks. It fires
        /// when one side is merged and the other is a file differing from Sync, or when neither
        /// side is merged and Local and Remote are both files with different content. Unlike
        /// IsUpdateFileTask, that last case does not require Sync to be null.
        /// </summary>
        public static bool CheckIsUpdateFileTask(LSRTreeNode node)
        {
            if (node != null && !node.IsSynchronized
                    && !node.IsBrokenNode
                    && ((node.LocalAndSyncNodesAreSimilar && node.GetRemoteByReference() != null && node.GetRemoteByReference().FileObjectType == FileSystemObjectType.File && node.GetSyncByReference() != null && !node.GetRemoteByReference().EqualsByContent(node.GetSyncByReference(), true))
                    || (node.RemoteAndSyncNodesAreSimilar && node.GetLocalByReference() != null && node.GetLocalByReference().FileObjectType == FileSystemObjectType.File && node.GetSyncByReference() != null && !node.GetSyncByReference().EqualsByContent(node.GetLocalByReference(), true))
                    || (!node.RemoteAndSyncNodesAreSimilar && !node.LocalAndSyncNodesAreSimilar && node.GetRemoteByReference() != null && node.GetLocalByReference() != null && node.GetLocalByReference().FileObjectType == FileSystemObjectType.File && node.GetRemoteByReference().FileObjectType == FileSystemObjectType.File && !node.GetLocalByReference().EqualsByContent(node.GetRemoteByReference(), true))
                    ))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Shape test for a deletion: one side is absent, and the other is a file whose content
        /// equals sync. As elsewhere in this class, the content comparison flag is false for local
        /// and true for remote.
        /// </summary>
        public static bool CheckIsDeleteFileTask(FileSystemObjectMetaData local, FileSystemObjectMetaData sync, FileSystemObjectMetaData remote)
        {
            if (
                (local != null && local.EqualsByContent(sync, false) && remote == null && local.FileObjectType == FileSystemObjectType.File)
                || (remote != null && remote.EqualsByContent(sync, true) && local == null && remote.FileObjectType == FileSystemObjectType.File)
                )
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// A side counts as empty when its raw field is null and it is either not merged, or merged
        /// with a null Sync; the node is empty only when both Local and Remote are empty. Sync
        /// alone does not make a node non-empty: with both sides null and unmerged but Sync set,
        /// the result is true. This method expects a non-null node; NeedToSaveInDB checks for null
        /// before calling it.
        /// </summary>
        public static bool IsEmptyNode(LSRTreeNode node)
        {
            return ((node.GetLocalByReference() == null && !node.LocalAndSyncNodesAreSimilar) || (node.GetLocalByReference() == null && node.LocalAndSyncNodesAreSimilar && node.GetSyncByReference() == null)) 
                && ((node.GetRemoteByReference() == null && !node.RemoteAndSyncNodesAreSimilar) || (node.GetRemoteByReference() == null && node.RemoteAndSyncNodesAreSimilar && node.GetSyncByReference() == null));
        }

        /// <summary>
        /// Returns the first stored metadata whose FileUUID is not null, checking Remote, then
        /// Sync, then Local. The object returned is the stored reference, not a clone, so changes
        /// to it alter the node. A merged side is null in its raw field, so it is skipped in favour
        /// of Sync.
        /// </summary>
        public static FileSystemObjectMetaData ExtractMetaDataWithFileUUID(LSRTreeNode lsrTreeNode)
        {
            if (lsrTreeNode != null)
            {
                if (lsrTreeNode.GetRemoteByReference() != null && lsrTreeNode.GetRemoteByReference().FileUUID != null)
                {
                    return lsrTreeNode.GetRemoteByReference();
                }
                if (lsrTreeNode.GetSyncByReference() != null && lsrTreeNode.GetSyncByReference().FileUUID != null)
                {
                    return lsrTreeNode.GetSyncByReference();
                }
                if (lsrTreeNode.GetLocalByReference() != null && lsrTreeNode.GetLocalByReference().FileUUID != null)
                {
                    return lsrTreeNode.GetLocalByReference();
                }
            }

            return null;
        }

        /// <summary>
        /// Node form of the deletion check: the indexer values, with merged sides resolved to Sync,
        /// go to the three-value overload after the null, synchronized and broken checks. Example:
        /// with Local merged and Remote removed, local equals sync and remote is null, so the
        /// result is true when the Sync record is a file.
        /// </summary>
        public static bool CheckIsDeleteFileTask(LSRTreeNode node)
        {
            if (node != null && !node.IsSynchronized && !node.IsBrokenNode && CheckIsDeleteFileTask(node[LSRNodeType.Local], node[LSRNodeType.Sync], node[LSRNodeType.Remote]))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Folder deletion check on indexer values. When Local is merged, node[Local] is a clone of
        /// Sync, so the first case reduces to Remote gone and a Sync record that is a folder. The
        /// second case mirrors this with Local gone.
        /// </summary>
        public static bool CheckIsDeleteFolderTask(LSRTreeNode node)
        {
            if (node != null && !node.IsSynchronized && !node.IsBrokenNode && (
                    (node.LocalAndSyncNodesAreSimilar && node[LSRNodeType.Remote] == null && node[LSRNodeType.Local] != null && node[LSRNodeType.Local].FileObjectType == FileSystemObjectType.Folder)
                    || (node.RemoteAndSyncNodesAreSimilar && node[LSRNodeType.Local] == null && node[LSRNodeType.Remote] != null && node[LSRNodeType.Remote].FileObjectType == FileSystemObjectType.Folder)
                    ))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// True when changes should flow from Local to Remote. This holds when Remote is unchanged
        /// (merged into Sync), when only Local exists and there is no Sync, or when Remote still
        /// matches Sync in content while Local is missing or differs from Sync.
        /// </summary>
        public bool IsActionFromLocalToRemote
        {
            get
            {
                if (RemoteAndSyncNodesAreSimilar || (Sync == null && Remote == null && Local != null)
                    || (Sync != null && Remote != null && Sync.EqualsByContent(Remote, true) && !LocalAndSyncNodesAreSimilar && (Local == null || (Local != null && !Local.EqualsByContent(Sync, false)))))
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Mirror of IsActionFromLocalToRemote. It holds when Local is unchanged, when only Remote
        /// exists, or when Local still matches Sync while Remote is missing or differs.
        /// </summary>
        public bool IsActionFromRemoteToLocal
        {
            get
            {
                if (LocalAndSyncNodesAreSimilar || (Sync == null && Local == null && Remote != null) 
                    || (Sync != null && Local != null && Sync.EqualsByContent(Local, false) && !RemoteAndSyncNodesAreSimilar && (Remote == null || (Remote != null && !Remote.EqualsByContent(Sync, true)))))
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Returns the node itself as its data.
        /// </summary>
        public override Object Data
        {
            get
            {
                return this;
            }
        }

        /// <summary>
        /// Synchronized when both sides are merged into Sync, when the stored sides match each
        /// other, or when one side is merged and the other matches Sync; each match needs both
        /// content and meta info. Example: with Local merged, and Remote stored and equal to Sync
        /// in content and meta info, the result is true even though Remote was never folded into
        /// Sync.
        /// </summary>
        public bool IsSynchronized
        {
            get
            {
                if ((LocalAndSyncNodesAreSimilar && RemoteAndSyncNodesAreSimilar) 
                    || (Local != null && Remote != null && Local.EqualsByContent(Remote, true) && Local.EqualsByMetaInfo(Remote))
                    || (LocalAndSyncNodesAreSimilar && Sync != null && Remote != null && Sync.EqualsByContent(Remote, true) && Sync.EqualsByMetaInfo(Remote))
                    || (RemoteAndSyncNodesAreSimilar && Sync != null && Local != null && Sync.EqualsByContent(Local, true) && Sync.EqualsByMetaInfo(Local))
                    )
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Raw accessors. Unlike the indexer, they return the stored objects themselves rather than
        /// clones, and they return null for a side merged into Sync.
        /// </summary>
        public FileSystemObjectMetaData GetLocalByReference()
        {
            return Local;
        }
        public FileSystemObjectMetaData GetSyncByReference()
        {
            return Sync;
        }
        public FileSystemObjectMetaData GetRemoteByReference()
        {            
            return Remote;
        }

        /// <summary>
        /// Time of the last side write through the indexer, in UTC, or the creation time if there
        /// has been no write.
        /// </summary>
        public DateTime ModifyDate
        {
            get
            {
                return _modifyDate;
            }
        }

        /// <summary>
        /// Setting a status different from the current one clears IconIsShown; setting the same
        /// status leaves it unchanged.
        /// </summary>
        public LSRNodeSyncStatus StatusForShow
        {
            set
            {
                if (_PrevStatusForShow != value)
                {
                    IconIsShown = false;
                }

                _PrevStatusForShow = value;
            }

            get
            {
                return _PrevStatusForShow;
            }
        }

        /// <summary>
        /// Unlike the fields filled by MergeParametersOfEqualObjects, AccessRightType and IsShared
        /// are overwritten here even when the local object already has values of its own.
        /// </summary>
        public void MergeOnLocalRemoteInfo(FileSystemObjectMetaData local, FileSystemObjectMetaData appendedRemoteInfo)
        {
            if (local != null && appendedRemoteInfo != null)
            {
                //Дополнения, которые нельзя определить локально и для которых не отслеживается SyncObject
                local.AccessRightType = appendedRemoteInfo.AccessRightType;
                local.IsShared = appendedRemoteInfo.IsShared;
            }

            MergeParametersOfEqualObjects(local, appendedRemoteInfo);
        }
        /// <summary>
        /// Only fills blank fields of the remote object from the local one.
        /// </summary>
        public void MergeOnRemoteLocalInfo(FileSystemObjectMetaData remote, FileSystemObjectMetaData appendedLocalInfo)
        {
            MergeParametersOfEqualObjects(remote, appendedLocalInfo);
        }
        /// <summary>
        /// Only fills blank fields of the Sync object from the local one, which is how a local
        /// value matching Sync gets folded in.
        /// </summary>
        public void MergeOnSyncLocalInfo(FileSystemObjectMetaData sync, FileSystemObjectMetaData appendedLocalInfo)
        {
            MergeParametersOfEqualObjects(sync, appendedLocalInfo);
        }
        /// <summary>
        /// Like MergeOnLocalRemoteInfo, but targets the Sync object. SetRemoteValue uses it when
        /// folding a Remote value into Sync, so that Sync carries the latest rights and shared
        /// state.
        /// </summary>
        public void MergeOnSyncRemoteInfo(FileSystemObjectMetaData sync, FileSystemObjectMetaData appendedRemoteInfo)
        {
            if (sync != null && appendedRemoteInfo != null)
            {
                //Дополнения, которые нельзя определить локально и для которых отслеживается SyncObject
                sync.AccessRightType = appendedRemoteInfo.AccessRightType;
                sync.IsShared = appendedRemoteInfo.IsShared;
            }

            MergeParametersOfEqualObjects(sync, appendedRemoteInfo);
        }
        /// <summary>
        /// Fills destination from appendedInfo without overwriting. Hashes and identifiers are
        /// copied only when the destination's are empty, and Size only when the destination's is -1
        /// and the new one is 0 or more. FormalizedFileName and SynchonizationDate do overwrite:
        /// the first when destination is a file and the source is formalized, the second whenever
        /// the source date is not the default constant. Nothing happens if either argument is null.
        /// </summary>
        protected void MergeParametersOfEqualObjects(FileSystemObjectMetaData destination, FileSystemObjectMetaData appendedInfo)
        {
            if (appendedInfo != null && destination != null)
            {
                if (!String.IsNullOrEmpty(appendedInfo.RangeMD5) && String.IsNullOrEmpty(destination.RangeMD5))
                {
                    destination.RangeMD5 = appendedInfo.RangeMD5;
                }

                if (!String.IsNullOrEmpty(appendedInfo.FileUUID) && String.IsNullOrEmpty(destination.FileUUID))
                {
                    destination.FileUUID = appendedInfo.FileUUID;
                }

                if (!String.IsNullOrEmpty(appendedInfo.ObjectUUID) && String.IsNullOrEmpty(destination.ObjectUUID))
                {
                    destination.ObjectUUID = appendedInfo.ObjectUUID;
                }

                if (!String.IsNullOrEmpty(appendedInfo.MD5) && String.IsNullOrEmpty(destination.MD5))
                {
                    destination.MD5 = appendedInfo.MD5;
                }

                if (destination.Size == -1 && appendedInfo.Size >= 0)
                {
                    destination.Size = appendedInfo.Size;
                }

                if (destination.FileObjectType == FileSystemObjectType.File && appendedInfo.IsFormalizedFile)
                {
                    destination.FormalizedFileName = appendedInfo.FormalizedFileName;
                }

                if (appendedInfo.SynchonizationDate != Constants.DEFAULT_DATETIME_VALUE)
                {
                    destination.SynchonizationDate = appendedInfo.SynchonizationDate;
                }
            }
        }

        /// <summary>
        /// The getter hands out clones, so callers cannot change stored state through the object
        /// returned; a side merged into Sync returns a clone of Sync. Example: after Local was set
        /// equal to Sync, this[Local] and this[Sync] return separate clones of the same data. Any
        /// other enum value returns null.
        /// </summary>
        public FileSystemObjectMetaData this[LSRNodeType type]
        {
            get
            {
                switch (type)
                {
                    case LSRNodeType.Local:
                        if (LocalAndSyncNodesAreSimilar)
                        {
                            return Sync != null ? (FileSystemObjectMetaData)Sync.Clone() : null;
                        }
                        else
                        {
                            return Local != null ? (FileSystemObjectMetaData)Local.Clone() : null;
                        }
                    case LSRNodeType.Sync:
                        return Sync != null ? (FileSystemObjectMetaData)Sync.Clone() : null;
                    case LSRNodeType.Remote:
                        if (RemoteAndSyncNodesAreSimilar)
                        {
                            return Sync != null ? (FileSystemObjectMetaData)Sync.Clone() : null;
                        }
                        else
                        {
                            return Remote != null ? (FileSystemObjectMetaData)Remote.Clone() : null;
                        }
                    default:
                        return null;
                }
            }
            set
            {
                // The value is cloned before it is stored, and its likeness to Sync is decided
                // before anything changes, so the comparison is against the old Sync. Nodes or
                // values that PermissionController reports as read-only go through
                // SetValueForReadOnlyNode instead of SetValue.
                FileSystemObjectMetaData clonedValue = value != null ? (FileSystemObjectMetaData)value.Clone() : null;

                /*Признак того, что значение совпадает с синхронизированным*/
                bool isLikeSync = IsLikeSync(type, value);
                
                if (IsReadOnly(type, value))
                {
                    SetValueForReadOnlyNode(type, value, clonedValue, ref isLikeSync);
                }
                else
                {
                    SetValue(type, value, clonedValue, isLikeSync);
                }
            }
        }

        /// <summary>
        /// Normal write path: it dispatches to the setter for the given side and then stamps the
        /// modify date. Any other type updates only the date.
        /// </summary>
        private void SetValue(LSRNodeType type, FileSystemObjectMetaData value, FileSystemObjectMetaData clonedValue, bool isLikeSync)
        {
            switch (type)
            {
                case LSRNodeType.Local:
                    SetLocalValue(value, isLikeSync, clonedValue);                            
                    break;
                case LSRNodeType.Sync:
                    SetSyncValue(value, isLikeSync, clonedValue);
                    break;
                case LSRNodeType.Remote:
                    SetRemoteValue(value, isLikeSync, clonedValue);
                    break;
            }

            _modifyDate = DateTime.UtcNow;
        }

        //Если новое значение является правом только на чтение
        private void SetValueForReadOnlyNode(LSRNodeType type, FileSystemObjectMetaData value, FileSystemObjectMetaData clonedValue, ref bool isLikeSync)
        {
            // On this path the Local side is always merged into Sync. Setting Local makes the new
            // value the Sync record and then rechecks the stored Remote against it. For Sync or
            // Remote, when Local is stored apart, the current Local first becomes Sync; a Sync
            // value itself is not stored, while a Remote value is then set against the new Sync.
            // When Local is already merged, the Sync case changes only the modify date.
            switch (type)
            {
                case LSRNodeType.Local:
                    CopyLocalValueIntoSync(clonedValue, isLikeSync);
                    isLikeSync = true;
                    // Passes the stored Remote as both the value and the clone, so no new copy is
                    // made; only its merge state against the new Sync is recalculated.
                    SetRemoteValue(Remote, IsLikeSync(LSRNodeType.Remote, Remote), Remote);
                    break;
                case LSRNodeType.Sync:
                    if (!LocalAndSyncNodesAreSimilar || type == LSRNodeType.Local)
                    {
                        FileSystemObjectMetaData newLocalValue = null;

                        if (LocalAndSyncNodesAreSimilar)
                        {
                            newLocalValue = Sync != null ? (FileSystemObjectMetaData)Sync.Clone() : null;
                        }
                        else
                        {
                            newLocalValue = Local != null ? (FileSystemObjectMetaData)Local.Clone() : null;
                        }

                        CopyLocalValueIntoSync(newLocalValue, true);                        
                        isLikeSync = type == LSRNodeType.Sync;
                    }
                    break;
                case LSRNodeType.Remote:
                    if (!LocalAndSyncNodesAreSimilar || type == LSRNodeType.Local)
                    {
                        FileSystemObjectMetaData newLocalValue = null;

                        if (LocalAndSyncNodesAreSimilar)
                        {
                            newLocalValue = Sync != null ? (FileSystemObjectMetaData)Sync.Clone() : null;
                        }
                        else
                        {
                            newLocalValue = Local != null ? (FileSystemObjectMetaData)Local.Clone() : null;
                        }

                        CopyLocalValueIntoSync(newLocalValue, true);
                        isLikeSync = type == LSRNodeType.Sync;
                    }

                    // The isLikeSync value computed by the indexer was compared with the old Sync.
                    // It is recalculated here because Sync may have just been replaced.
                    if (type == LSRNodeType.Remote)
                    {
                        isLikeSync = IsLikeSync(type, value);
                        SetRemoteValue(value, isLikeSync, clonedValue);
                    }
                    break;
            }

            _modifyDate = DateTime.UtcNow;
        }


        /// <summary>
        /// Makes newLocalValue the Sync record and marks Local as merged into it. If Remote was
        /// merged, it is first split out as a clone of the old Sync; otherwise replacing Sync would
        /// also change the Remote side. When the new value matches the old Sync, its blank fields
        /// are filled from the old Sync before the swap. A null value leaves Sync null with the
        /// Local flag still set.
        /// </summary>
        private void CopyLocalValueIntoSync(FileSystemObjectMetaData newLocalValue, bool isLikeSync)
        {
            Local = null;

            if (RemoteAndSyncNodesAreSimilar && Sync != null)
            {
                Remote = Sync.Clone() as FileSystemObjectMetaData;
                RemoteAndSyncNodesAreSimilar = false;
            }

            if (isLikeSync && newLocalValue != null)
            {
                MergeOnSyncLocalInfo(newLocalValue, Sync);
            }

            Sync = newLocalValue;

            if (newLocalValue != null && Sync != null)
            {
                Sync.AccessRightType = newLocalValue.AccessRightType;
            }

            LocalAndSyncNodesAreSimilar = true;
        }

        /// <summary>
        /// Decides whether a value can be folded into Sync. A null value matches only a null Sync.
        /// A non-null value must equal Sync by meta info and by content, using the Remote
        /// comparison flag for the Remote side.
        /// </summary>
        public bool IsLikeSync(LSRNodeType type, FileSystemObjectMetaData value)
        {
            if (value == null || 
                !(value.EqualsByContent(Sync, (type == LSRNodeType.Remote)) && value.EqualsByMetaInfo(Sync)))
            {
                if (value == null)
                {
                    return Sync == null;
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Read-only when PermissionController reports either the node as a whole, or the incoming
        /// value for that side, as read-only.
        /// </summary>
        private bool IsReadOnly(LSRNodeType typeOfValue, FileSystemObjectMetaData setValue)
        {
            if (PermissionController.IsReadOnly(this)
                || PermissionController.IsReadOnly(typeOfValue, setValue)
                )
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Rights as PermissionController computes them for this node, as opposed to
        /// RealRightsType, which returns the stored value.
        /// </summary>
        public AccessRightType EffectiveRightsType
        {
            get
            {
                return PermissionController.GetEffectiveRights(this);
            }
        }

        /// <summary>
        /// Casts the stored numeric rights, which are either the constant default or the value last
        /// copied from a value given to SetRemoteValue.
        /// </summary>
        public AccessRightType RealRightsType
        {
            get
            {
                return (AccessRightType)this.AccessRightType;
            }
        }

        /// <summary>
        /// A value matching Sync is folded in: the Remote field is dropped, blank Sync fields are
        /// filled from the value, and rights and shared state are copied onto Sync. Otherwise the
        /// clone is stored and the flag cleared. In both cases a non-null value also updates the
        /// node's own rights and IsShared.
        /// </summary>
        private void SetRemoteValue(FileSystemObjectMetaData value, bool isLikeSync, FileSystemObjectMetaData clonedValue)
        {
            if (isLikeSync)
            {
                Remote = null;

                MergeOnSyncRemoteInfo(Sync, value);
                RemoteAndSyncNodesAreSimilar = true;
            }
            else
            {
                Remote = clonedValue;
                RemoteAndSyncNodesAreSimilar = false;
            }

            if (value != null)
            {
                AccessRightType = value.AccessRightType;
                IsShared = value.IsShared;
            }
        }
        /// <summary>
        /// Does nothing when the new value equals the current Sync. Otherwise each side is
        /// reconciled with the new Sync. A side that was merged is split out as a clone of the old
        /// Sync, so it keeps its previous data. A side stored apart is merged if it now matches the
        /// new Sync, or if both are null. Example: with Local merged into S1, setting a different
        /// S2 leaves Local holding a copy of S1 and clears the flag.
        /// </summary>
        private void SetSyncValue(FileSystemObjectMetaData value, bool isLikeSync, FileSystemObjectMetaData clonedValue)
        {
            var prevSync = Sync != null ? (FileSystemObjectMetaData)Sync.Clone() : null;

            if (!isLikeSync)
            {
                Sync = clonedValue;

                if (LocalAndSyncNodesAreSimilar)
                {
                    Local = prevSync;
                    LocalAndSyncNodesAreSimilar = false;
                }
                else if ((Sync == null && Local == null) || 
                    (Sync != null && Sync.EqualsByContent(Local, false) && Sync.EqualsByMetaInfo(Local)))
                {
                    MergeOnSyncLocalInfo(Sync, Local);
                    Local = null;
                    LocalAndSyncNodesAreSimilar = true;
                }
                
                if (RemoteAndSyncNodesAreSimilar)
                {
                    Remote = prevSync;
                    RemoteAndSyncNodesAreSimilar = false;
                }
                else if ((Sync == null && Remote == null) || 
                    (Sync != null && Sync.EqualsByContent(Remote, true) && Sync.EqualsByMetaInfo(Remote)))
                {
                    MergeOnSyncRemoteInfo(Sync, Remote);
                    Remote = null;
                    RemoteAndSyncNodesAreSimilar = true;
                }                
            }
        }

        /// <summary>
        /// A value matching Sync is folded in: Local is dropped, Sync takes the value's ModifyDate
        /// and any blank fields, and the flag is set. Otherwise the clone is stored apart.
        /// DeleteValueByType relies on the second branch with a null value to clear Local without
        /// touching Sync.
        /// </summary>
        private void SetLocalValue(FileSystemObjectMetaData value, bool isLikeSync, FileSystemObjectMetaData clonedValue)
        {
            if (isLikeSync)
            {
                Local = null;

                if (Sync != null && value != null)
                {
                    // Операция необходима для того, чтобы при сравнении локально находящихся объектов дата и время модификации объекта
                    // были одинаковыми, даже если была ситуация типа
                    // ObjectA, который фигурирует в series_1: <local ModifyDate="t_1" Operation="Create"></local>
                    // было решено установить следующее значение:
                    // <local ModifyDate="t_2" LocalCreateDate="t_1" Operation="Create" LastOperation="Created"></local>
                    // где t1 < t2, при этом объект был синхронизирован
                    Sync.ModifyDate = value.ModifyDate;
                }

                MergeOnSyncLocalInfo(Sync, value);
                LocalAndSyncNodesAreSimilar = true;
            }
            else
            {
                Local = clonedValue;
                LocalAndSyncNodesAreSimilar = false;
            }
        }

        #region Операции для БД

        /// <summary>
        /// A node is worth storing only when it is not empty and is either synchronized or already
        /// has a Sync record.
        /// </summary>
        public static bool NeedToSaveInDB(LSRTreeNode someNode)
        {
            if (someNode != null && !LSRTreeNode.IsEmptyNode(someNode) && (someNode.IsSynchronized || someNode.GetSyncByReference() != null))
            {
                return true;
            }

            return false;
        }

        #endregion

        /// <summary>
        /// Swaps Local and Remote; Sync and any other value are returned unchanged.
        /// </summary>
        public static LSRNodeType GetOppositeType(LSRNodeType nodeType)
        {
            if (nodeType == LSRNodeType.Remote)
            {
                return LSRNodeType.Local;
            }
            if (nodeType == LSRNodeType.Local)
            {
                return LSRNodeType.Remote;
            }
            return nodeType;
        }

        /// <summary>
        /// Builds a one-line dump from the raw fields, so a merged side prints as NULL and the
        /// similarity flags show which side Sync stands in for.
        /// </summary>
        public override string ToString()
        {
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();

            stringBuilder.Append("{");                                    
            stringBuilder.Append(String.Format("NodeID:{0}; ", NodeID));
            stringBuilder.Append(String.Format("ParentNodeID:{0}; ", ParentNodeID));
            stringBuilder.Append(String.Format("ModifyDate:{0}; ", ModifyDate.ToString()));
            stringBuilder.Append(String.Format("NeedToSpecify:{0}; ", NeedToSpecify));
            stringBuilder.Append(String.Format("IsBrokenNode:{0}; ", IsBrokenNode));
            stringBuilder.Append(String.Format("IsSynchronized:{0}; ", IsSynchronized));
            stringBuilder.Append(String.Format("Local:{0}; ", Local != null ? Local.ToString() : "NULL"));
            stringBuilder.Append(String.Format("LocalAndSyncNodesAreSimilar:{0}; ", LocalAndSyncNodesAreSimilar));
            stringBuilder.Append(String.Format("RemoteAndSyncNodesAreSimilar:{0}; ", RemoteAndSyncNodesAreSimilar));
            stringBuilder.Append(String.Format("AccessRightType:{0}; ", AccessRightType.ToString()));
            stringBuilder.Append(String.Format("IsShared:{0}; ", IsShared.ToString()));
            stringBuilder.Append(String.Format("Sync:{0}; ", Sync != null ? Sync.ToString() : "NULL"));
            stringBuilder.Append(String.Format("Remote:{0}; ", Remote != null ? Remote.ToString() : "NULL"));
            stringBuilder.Append("}");

            return stringBuilder.ToString();
        }
    }
}
