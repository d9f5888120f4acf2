/*
 * Runs one synchronization task between a local store and a remote store. The task type picks the
 * operation (add, delete, update, rename, copy, move or change) and the direction picks which
 * provider and file monitor act as destination. When a task asks to hide monitor events, each
 * operation first builds the file monitor events its own write will cause and registers them with
 * the destination monitor. It then calls the provider and finally sets a 25-second skip wait on
 * those same event objects. Init must run first, because every method reads the environment and
 * tree it stores. Remote-to-local downloads try a rolling-hash patch before a full or resumed
 * stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NormeVio.Common;
using NormeVio.DomainModel.Logic;
using NormeVio.DomainModel.Logic.Common;
using NormeVio.DomainModel.Models;
using NormeVio.DomainModel.Models.Common;

namespace NormeVio.DomainModel.Contracts
{
    /// <summary>
    /// Subclasses supply SyncNodes. The helpers here share the providers, monitors and cache
    /// controller from SyncTaskEnvironment, and the list of every event they have asked a monitor
    /// to skip.
    /// </summary>
    public abstract class BaseSyncStrategy
    {
        #region BaseStrategy
        /// <summary>
        /// Collects every event passed to SkipEventsInMonitor since the last Init, across all
        /// tasks. ExecuteSyncTask uses it on failure to give all of them the skip wait. Init
        /// creates it, and SkipEventsInMonitor appends to it without a null check, so Init must
        /// come first.
        /// </summary>
        protected List<FileMonitorEventArgs> skippedEvents { get; set; }
        /// <summary>
        /// Set by Init; BeforeSyncNodes validates each task's linked nodes against this tree.
        /// </summary>
        public LSRTree Tree { get; set; }
        /// <summary>
        /// Gives access to SyncProviders and FileMonitors keyed by Local and Remote, the optional
        /// CacheController and AccountSettings.SyncPath. Set only by Init.
        /// </summary>
        protected SyncTaskEnvironment SyncTaskEnvironment;

        /// <summary>
        /// Each subclass performs the synchronization for a task and reports the outcome as a
        /// SyncTaskStatus.
        /// </summary>
        public abstract SyncTaskStatus SyncNodes(SyncTask task);

        /// <summary>
        /// Overrides that call this base run the permission check before anything is written.
        /// PreValidation throws TORVOVIADiskException when it ends with an error message, which
        /// stops the sync.
        /// </summary>
        public virtual void BeforeSyncNodes(SyncTask task)
        {
            PreValidation(task.LinkedNodes, Tree);
        }

        /// <summary>
        /// Hook with an empty default, so subclasses can act once a task has finished with its
        /// status.
        /// </summary>
        public virtual void AfterSyncNodes(SyncTask task, SyncTaskStatus syncTaskStatus)
        {

        }

        /// <summary>
        /// Builds an error message in stages and throws once it is non-empty. A missing pair of
        /// inputs sets it first. Only when no error exists yet does
        /// PermissionController.IsValidSharedNodes get a chance to fill it through the ref
        /// parameter. The message is logged under AccessRightValidation together with the linked
        /// nodes before the exception is thrown.
        /// </summary>
        private void PreValidation(LinkedNodes linkedNodes, LSRTree tree)
        {
            string error = string.Empty;

            // The message is set only when both the linked nodes and the tree are missing.
            if (linkedNodes == null && tree == null)
            {
                error = "Не заданы параметры синхронизации...";
            }
            // The four delete task types are written to the log using the first node of the chain,
            // before the permission check can reject them.
            if (linkedNodes.SyncTaskType == SyncTaskType.DeleteFileInRemoteSystem || linkedNodes.SyncTaskType == SyncTaskType.DeleteFileInLocalSystem
                || linkedNodes.SyncTaskType == SyncTaskType.DeleteFolderInLocalSystem || linkedNodes.SyncTaskType == SyncTaskType.DeleteFolderInRemoteSystem)
            {
                LogWriter.Instance.Write(String.Format("Удаление узла...{0}", linkedNodes[0].ToString()));
            }
            // Skipping the permission check when an error already exists keeps the first message
            // as the one that is reported.
            if (string.IsNullOrEmpty(error))
            {
                PermissionController.IsValidSharedNodes(SyncTaskEnvironment, linkedNodes, tree, ref error);
            }

            // Reached with an error either from the missing-input test or from IsValidSharedNodes.
            if (!String.IsNullOrEmpty(error))
            {
                LogWriter.Instance.Write(error + linkedNodes, LogType.AccessRightValidation);
                throw new TORVOVIADiskException(error);
            }
        }
        #endregion


        #region UpdateRights
        /// <summary>
        /// Targets the last node of the chain and asks the remote provider to update its access
        /// rights with the value 9999. Success is reported only when the provider returns 0; any
        /// other return value gives false.
        /// </summary>
        public bool ShareFileSystemObject(LinkedNodes linkedNodes, LSRTree tree)
        {
            // The chain must hold at least one node, because the target is read from index Count -
            // 1.
            var node = linkedNodes[linkedNodes.Count - 1];
            int result = SyncTaskEnvironment.SyncProviders[SyncProviderType.Remote].UpdateAccessRights(node.NodeID, 9999);
            return result == 0;
        }

        /// <summary>
        /// Starts from true and ANDs in the local rights update. A target node with a null or empty
        /// NodeID is left untouched and the method returns true.
        /// </summary>
        public bool UpdateRights(LinkedNodes linkedNodes, LSRTree tree)
        {
            var result = true;
            var node = linkedNodes[linkedNodes.Count - 1];
            if (!String.IsNullOrEmpty(node.NodeID))
            {
                result &= UpdateLocalAccessRightsOfFileSystemObject(node, tree);
            }
            return result;
        }
        #endregion


        /// <summary>
        /// Creates a fresh skippedEvents list, so events recorded in an earlier run are no longer
        /// covered by ExecuteSyncTask's failure handling. Then stores the environment and tree that
        /// all other members read.
        /// </summary>
        public void Init(SyncTaskEnvironment syncTaskEnvironment, LSRTree tree)
        {
            skippedEvents = new List<FileMonitorEventArgs>();

            this.SyncTaskEnvironment = syncTaskEnvironment;
            Tree = tree;
        }

        /// <summary>
        /// Обновляет локальные права для объекта
        /// </summary>
        /// <param name="node"></param>
        /// <param name="lsrTree"></param>
        public bool UpdateLocalAccessRightsOfFileSystemObject(LSRTreeNode node, LSRTree lsrTree)
        {

            // Copies the remote rights onto the local object only when the two differ. Any
            // exception other than ThreadAbortException is logged and turned into false.
            // ThreadAbortException is rethrown so an aborting thread is not swallowed here.
            try
            {
                FileSystemObjectMetaData local = node[LSRNodeType.Local];
                FileSystemObjectMetaData remote = node[LSRNodeType.Remote];

                // Nothing is done when the node has no local metadata. Remote may still be null at
                // this point and is passed to AccessRightEquals as is.
                if (local != null && !PermissionController.AccessRightEquals(local, remote))
                {
                    // Bit 1 is always set and bit 2 is added only when the remote effective rights
                    // include Write. Example: remote with Write gives 1 | 2 = 3; remote missing or
                    // read-only leaves 1. The value is sent to the local provider keyed by the
                    // local relative path.
                    int value = 1;
                    if (remote != null && (remote.EffectiveRightsType & AccessRightType.Write) != 0)
                        value = value | 2;
                    SyncTaskEnvironment.SyncProviders[SyncProviderType.Local].UpdateAccessRights(local.RelativePath, value);
                }
                return true;
            }
            catch (System.Threading.ThreadAbortException) { throw; }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
                return false;
            }
        }


        /// <summary>
        /// The task's direction picks the roles. For local-to-remote, the remote provider and
        /// remote monitor are the destination and the local provider is the source; otherwise the
        /// roles swap. Each case returns the metadata its handler produced. A task type with no
        /// case returns null. On any exception the accumulated skip events get their wait, and the
        /// exception is rethrown.
        /// </summary>
        protected FileSystemObjectMetaData ExecuteSyncTask(SyncTask item)
        {
            var sourceIsLocal = item.IsActionFromLocalToRemote;

            // Example: IsActionFromLocalToRemote true selects SyncProviderType.Remote here,
            // SyncProviderType.Local for the source and FileMonitorType.Remote for the monitor.
            var destinationProvider = SyncTaskEnvironment.SyncProviders[sourceIsLocal ? SyncProviderType.Remote : SyncProviderType.Local];

            var sourceProvider = SyncTaskEnvironment.SyncProviders[sourceIsLocal ? SyncProviderType.Local : SyncProviderType.Remote];

            var destinationMonitor = SyncTaskEnvironment.FileMonitors[sourceIsLocal ? FileMonitorType.Remote : FileMonitorType.Local];

            try
            {
                LogWriter.Instance.Write(String.Format("{0}", item.SyncTaskType.ToString()), LogType.SyncTaskStatus);
                // Local and remote variants of each operation share one handler because the
                // direction was already folded into the chosen provider and monitor.
                switch (item.SyncTaskType)
                {
                    case SyncTaskType.AddFileInLocalSystem:
                    case SyncTaskType.AddFileInRemoteSystem:

                        return AddFile(item, destinationProvider, sourceProvider, destinationMonitor, item.LSRTree);

                    case SyncTaskType.AddFolderInLocalSystem:
                    case SyncTaskType.AddFolderInRemoteSystem:

                        return AddFolder(item, destinationProvider, destinationMonitor, item.LSRTree);

                    case SyncTaskType.DeleteFileInLocalSystem:
                    case SyncTaskType.DeleteFileInRemoteSystem:

                        return DeleteFile(item, destinationProvider, destinationMonitor, item.LSRTree);

                    case SyncTaskType.DeleteFolderInLocalSystem:
                    case SyncTaskType.DeleteFolderInRemoteSystem:

                        return DeleteFolder(item, destinationProvider, destinationMonitor, item.LSRTree);

                    case SyncTaskType.UploadFileFromRemoteIntoLocalSystem:
                    case SyncTaskType.UploadFileFromLocalIntoRemoteSystem:

                        return UpdateFile(item, destinationProvider, sourceProvider, destinationMonitor, item.LSRTree);

                    case SyncTaskType.UploadFolderFromRemoteIntoLocalSystem:
                    case SyncTaskType.UploadFolderFromLocalIntoRemoteSystem:

                        return ChangeFolder(item, destinationProvider, destinationMonitor, item.LSRTree);

                    case SyncTaskType.RenameFileInLocalSystem:
                    case SyncTaskType.RenameFileInRemoteSystem:

                        return RenameFile(item, destinationProvider, destinationMonitor, item.LSRTree);

                    case SyncTaskType.RenameFolderInLocalSystem:
                    case SyncTaskType.RenameFolderInRemoteSystem:

                        return RenameFolder(item, destinationProvider, destinationMonitor, item.LSRTree);

                    case SyncTaskType.CopyFileInLocalSystem:
                    case SyncTaskType.CopyFileInRemoteSystem:

                        return CopyFile(item, destinationProvider, destinationMonitor, item.LSRTree);

                    case SyncTaskType.CopyFolderInLocalSystem:
                    case SyncTaskType.CopyFolderInRemoteSystem:

                        return CopyFolder(item, destinationProvider, destinationMonitor, item.LSRTree);

                    case SyncTaskType.MoveFileInLocalSystem:
                    case SyncTaskType.MoveFileInRemoteSystem:

                        return MoveFile(item, destinationProvider, destinationMonitor, item.LSRTree);

                    case SyncTaskType.MoveFolderInLocalSystem:
                    case SyncTaskType.MoveFolderInRemoteSystem:

                        return MoveFolder(item, destinationProvider, destinationMonitor, item.LSRTree);
                }
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
                // A failed operation may leave registered skip events behind. The whole
                // accumulated list, not just this task's events, is given the same 25-second wait
                // that a normal completion sets.
                if (skippedEvents != null && skippedEvents.Count > 0)
                {
                    RemoveSkippedEventsInMonitor(destinationMonitor, skippedEvents.ToArray());
                }
                throw ex;
            }

            // Only task types absent from the switch reach this point, and they produce no
            // metadata.
            return null;
        }


        /// <summary>
        /// Looks the node up in the tree by its ID and does nothing when the tree does not hold it.
        /// The passed node is refreshed from both providers and the tree rechecks its
        /// synchronization. With checkChildrenNodes set, the same is done for every descendant of
        /// the tree's copy. Recursive calls pass copySyncValue false, so only the top node's Sync
        /// slot is overwritten.
        /// </summary>
        protected void SpecifyNodesAfterExecute(LSRTreeNode node, LSRTree lsrTree, bool checkChildrenNodes, bool copySyncValue = true)
        {
            var n = lsrTree.FindByID(node.NodeID);
            if (n == null)
                return;

            LogWriter.Instance.Write(String.Format("BaseSyncStrategy.SpecifyNodesAfterExecute"));

            SpecifyNode(node, copySyncValue);

            lsrTree.CheckSynchronizationOfNode(node);

            // Leaf nodes, and nodes whose ChildrenNodes is null, stop here even when
            // checkChildrenNodes is true.
            if (n.ChildrenNodes == null || n.ChildrenNodes.Count <= 0)
                return;

            if (!checkChildrenNodes)
                return;

            // Children are taken from the tree's node, not from the passed one, visited from the
            // last index down, and their Data is cast to LSRTreeNode.
            for (int i = n.ChildrenNodes.Count - 1; i >= 0; i--)
            {
                var child = n.ChildrenNodes[i];
                SpecifyNodesAfterExecute(child.Data as LSRTreeNode, lsrTree, true, false);
            }
        }

        /// <summary>
        /// Reads fresh metadata from both providers, using the node ID as the relative path with
        /// false as the second argument. It then hands both results to the static overload, which
        /// may replace them through ref.
        /// </summary>
        protected void SpecifyNode(LSRTreeNode node, bool copySyncValue)
        {
            var remote = SyncTaskEnvironment.SyncProviders[SyncProviderType.Remote].GetFileSystemObjectMetaDataByRelativePath(node.NodeID, false);
            var local = SyncTaskEnvironment.SyncProviders[SyncProviderType.Local].GetFileSystemObjectMetaDataByRelativePath(node.NodeID, false);
            SpecifyNode(node, copySyncValue, ref local, ref remote);
        }

        /// <summary>
        /// PostValidation runs first, so an add task whose source has vanished keeps the node's
        /// stored metadata instead of null. A node with neither direction flag set gets no slot
        /// updates after validation.
        /// </summary>
        public static void SpecifyNode(LSRTreeNode node, bool copySyncValue, ref FileSystemObjectMetaData local, ref FileSystemObjectMetaData remote)
        {
            LogWriter.Instance.Write(String.Format("BaseSyncStrategy.SpecifyNode - local {0}, remote {1}", local, remote));

            PostValidation(node, ref local, ref remote);

            if (node.IsActionFromLocalToRemote)
            {
                SpecifyNodeWhenActionFromLocalToRemote(node, copySyncValue, local, remote);
            }
            else if (node.IsActionFromRemoteToLocal)
            {
                SpecifyNodeWhenActionFromRemoteToLocal(node, copySyncValue, local, remote);
            }
        }

        /// <summary>
        /// MergeOnLocalRemoteInfo runs while the node still holds its previous slot values. Only
        /// after that are Local, optionally Sync, and Remote replaced. Local is the source here, so
        /// Sync takes the local metadata.
        /// </summary>
        public static void SpecifyNodeWhenActionFromLocalToRemote(LSRTreeNode node, bool copySyncValue, FileSystemObjectMetaData local, FileSystemObjectMetaData remote)
        {
            node.MergeOnLocalRemoteInfo(local, remote);
            node[LSRNodeType.Local] = local;

            if (copySyncValue)
            {
                node[LSRNodeType.Sync] = local;
            }


            node[LSRNodeType.Remote] = remote;
        }

        /// <summary>
        /// Mirror of the local-to-remote case. Remote is the source, so the merge runs with remote
        /// first and Sync takes the remote metadata when copySyncValue is set.
        /// </summary>
        public static void SpecifyNodeWhenActionFromRemoteToLocal(LSRTreeNode node, bool copySyncValue, FileSystemObjectMetaData local, FileSystemObjectMetaData remote)
        {

            node.MergeOnRemoteLocalInfo(remote, local);
            node[LSRNodeType.Remote] = remote;

            if (copySyncValue)
            {
                node[LSRNodeType.Sync] = remote;
            }


            node[LSRNodeType.Local] = local;
        }

        /// <summary>
        /// Applies only to add-file and add-folder tasks. When the provider returned null for the
        /// source side, a warning is logged and that side falls back to the metadata already stored
        /// in the node. The destination side is never changed here. Example: a local-to-remote add
        /// whose local lookup returned null gets local = node[LSRNodeType.Local].
        /// </summary>
        public static void PostValidation(LSRTreeNode node, ref FileSystemObjectMetaData local, ref FileSystemObjectMetaData remote)
        {
            if (node.IsAddFileTask || node.IsAddFolderTask)
            {
                if ((local == null && node.IsActionFromLocalToRemote) || (remote == null && node.IsActionFromRemoteToLocal))
                {
                    LogWriter.Instance.Write("Внимание! Не удалось получить источник отправки новых данных! Возможно, данные были удалены!");

                    if (node.IsActionFromLocalToRemote)
                    {
                        local = node[LSRNodeType.Local];
                    }
                    else
                    {
                        remote = node[LSRNodeType.Remote];
                    }
                }
            }
        }

        /// <summary>
        /// The hidden events cover the folder itself: the move, a delete at the source path, and an
        /// add and a change at the destination path. Every descendant the tree knows on the
        /// destination side adds a delete, an add and a change as well. All are registered before
        /// the provider moves the folder, so the monitor already holds them when the changes
        /// appear.
        /// </summary>
        private FileSystemObjectMetaData MoveFolder(SyncTask item, ISyncProvider destinationProvider, IFileMonitor destinationMonitor, LSRTree tree)
        {
            LogWriter.Instance.Write(String.Format("BaseSyncStrategy.MoveFolder - SyncTask {0}", item));
            if (item.TryToHideEventsInMonitor)
            {
                // This local list is separate from the skippedEvents field. SkipEventsInMonitor
                // still appends each of its entries to the field.
                List<FileMonitorEventArgs> skippedEvents = new List<FileMonitorEventArgs>{
                    new FileMonitorEventArgs { 
                        ActionType = FileMonitorActionType.MoveFolder,
                        NameAfter = item.Destination.Name,
                        RelativePathAfter = item.Destination.RelativePath,
                         
                        NameBefore = item.Source.Name,
                        RelativePathBefore = item.Source.RelativePath,
                    },
                    new FileMonitorEventArgs { 
                        ActionType = FileMonitorActionType.DeleteFolder,
                         
                        NameBefore = item.Source.Name,
                        RelativePathBefore = item.Source.RelativePath,
                    }, 
                    
                    new FileMonitorEventArgs { 
                        ActionType = FileMonitorActionType.AddFolder,
                        NameAfter = item.Destination.Name,
                        RelativePathAfter = item.Destination.RelativePath,
                         
                    },
                    new FileMonitorEventArgs { 
                        ActionType = FileMonitorActionType.ChangeFolder,
                        NameAfter = item.Destination.Name,
                        RelativePathAfter = item.Destination.RelativePath,
                         
                    },
                };
                // isLocal is true for remote-to-local tasks, so descendant state is read from the
                // tree slot of the side being written.
                FillSkippedEventsOfMovedSubFileObjects(item.Source, item.Destination, !item.IsActionFromLocalToRemote, tree, skippedEvents);

                SkipEventsInMonitor(destinationMonitor, skippedEvents.ToArray());

                // The provider receives Destination by ref and may replace it. The method returns
                // whatever object the provider leaves there.
                destinationProvider.MoveFolder(item.Source, ref item.Destination);

                RemoveSkippedEventsInMonitor(destinationMonitor, skippedEvents.ToArray());
            }
            else
            {
                destinationProvider.MoveFolder(item.Source, ref item.Destination);
            }

            return item.Destination;
        }

        /// <summary>
        /// Hides four events: the move, a delete at the old path, and an add and a change at the
        /// new path. After the move, cached objects for both paths are dropped regardless of the
        /// task direction.
        /// </summary>
        private FileSystemObjectMetaData MoveFile(SyncTask item,
            ISyncProvider destinationProvider, IFileMonitor destinationMonitor, LSRTree tree)
        {
            LogWriter.Instance.Write(String.Format("BaseSyncStrategy.MoveFile - SyncTask {0}", item));

            if (item.TryToHideEventsInMonitor)
            {
                var e1 = new FileMonitorEventArgs
                {
                    ActionType = FileMonitorActionType.MoveFile,
                    NameAfter = item.Destination.Name,
                    RelativePathAfter = item.Destination.RelativePath,

                    NameBefore = item.Source.Name,
                    RelativePathBefore = item.Source.RelativePath,
                };

                var e2 = new FileMonitorEventArgs
                {

                    ActionType = FileMonitorActionType.DeleteFile,

                    NameBefore = item.Source.Name,
                    RelativePathBefore = item.Source.RelativePath,
                };

                var e3 = new FileMonitorEventArgs
                {
                    ActionType = FileMonitorActionType.AddFile,
                    NameAfter = item.Destination.Name,
                    RelativePathAfter = item.Destination.RelativePath,
                };

                var e4 = new FileMonitorEventArgs
                {
                    ActionType = FileMonitorActionType.ChangeFile,
                    NameAfter = item.Destination.Name,
                    RelativePathAfter = item.Destination.RelativePath,
                };


                // Registration has to come before the provider call, because the filesystem
                // changes the move causes are what these entries match.
                SkipEventsInMonitor(destinationMonitor, e1, e2, e3, e4);

                destinationProvider.MoveFile(item.Source, ref item.Destination);

                RemoveSkippedEventsInMonitor(destinationMonitor, e1, e2, e3, e4);
            }
            else
            {
                destinationProvider.MoveFile(item.Source, ref item.Destination);
            }

            // The path overload checks only that a CacheController exists. Unlike the task
            // overload, it acts for both directions.
            RemoveFromCache(item.Source.RelativePath);
            RemoveFromCache(item.Destination.RelativePath);

            return item.Destination;
        }

        /// <summary>
        /// Hands each event to the monitor and records it in the skippedEvents field, in array
        /// order. With a null monitor or an empty array, nothing is registered and nothing is
        /// recorded.
        /// </summary>
        protected void SkipEventsInMonitor(IFileMonitor monitor, params FileMonitorEventArgs[] events)
        {
            LogWriter.Instance.Write(String.Format(
                "BaseSyncStrategy.SkipEventsInMonitor - events count {0}", events.LongLength));
            if (monitor != null && events != null && events.Length > 0)
            {
                for (int i = 0; i < events.Length; i++)
                {
                    var skipEvent = events[i];
                    skippedEvents.Add(skipEvent);


                    monitor.AddSkippedEvent(skipEvent);
                }
            }
        }

        /// <summary>
        /// Sets SkipWaitTimeInMilSec to 25000 (25 seconds) on each passed event and makes no call
        /// on the monitor, which is only checked for null. FileMonitorEventArgs is a reference
        /// type, so these are the same objects that were handed to AddSkippedEvent and kept in
        /// skippedEvents.
        /// </summary>
        protected void RemoveSkippedEventsInMonitor(IFileMonitor monitor, params FileMonitorEventArgs[] events)
        {
            LogWriter.Instance.Write(String.Format(
                "BaseSyncStrategy.RemoveSkippedEventsInMonitor - events count {0}", events.LongLength));
            if (monitor != null && events != null && events.Length > 0)
            {
                for (int i = 0; i < events.Length; i++)
                {
                    var skipEvent = events[i];
                    skipEvent.SkipWaitTimeInMilSec = 25000;
                }
            }
        }

        /// <summary>
        /// Hides three events for the folder: the copy, and an add and a change at the destination.
        /// Each object under the source folder adds its own add and change events. Unlike the file
        /// operations, no cache entries are dropped afterwards.
        /// </summary>
        protected FileSystemObjectMetaData CopyFolder(SyncTask item,
            ISyncProvider destinationProvider, IFileMonitor destinationMonitor, LSRTree tree)
        {
            LogWriter.Instance.Write(String.Format("BaseSyncStrategy.CopyFolder - item {0}", item));

            if (item.TryToHideEventsInMonitor)
            {
                var skipEvents = new List<FileMonitorEventArgs>{
                    new FileMonitorEventArgs { 
                        ActionType = FileMonitorActionType.CopyFolder,
                        NameAfter = item.Destination.Name,
                        RelativePathAfter = item.Destination.RelativePath,
                         
                        NameBefore = item.Source.Name,
                        RelativePathBefore = item.Source.RelativePath,
                    },
                    
                    new FileMonitorEventArgs { 
                        ActionType = FileMonitorActionType.AddFolder,
                        NameAfter = item.Destination.Name,
                        RelativePathAfter = item.Destination.RelativePath,
                    },
                    new FileMonitorEventArgs { 
                        ActionType = FileMonitorActionType.ChangeFolder,
                        NameAfter = item.Destination.Name,
                        RelativePathAfter = item.Destination.RelativePath,
                    },
                };


                // The descendants are listed by the destination provider from the source metadata,
                // not read from the tree.
                FillSkippedEventsOfCopiedSubFileObjects(item.Source, item.Destination, destinationProvider, skipEvents);


                SkipEventsInMonitor(destinationMonitor, skipEvents.ToArray());

                destinationProvider.CopyFolder(item.Source, ref item.Destination);

                RemoveSkippedEventsInMonitor(destinationMonitor, 
                    skipEvents.ToArray());
            }
            else
            {
                destinationProvider.CopyFolder(item.Source, ref item.Destination);
            }

            return item.Destination;
        }

        /// <summary>
        /// Adds two events per listed object, an add and a change, each using the file or folder
        /// variant by object type. Each path is rewritten from the source folder to the destination
        /// folder. Example: source "A", destination "B" and item "A/x.txt" give "B/x.txt" for both
        /// events. A null list adds nothing.
        /// </summary>
        private void FillSkippedEventsOfCopiedSubFileObjects(FileSystemObjectMetaData source, FileSystemObjectMetaData destination, ISyncProvider destinationProvider, List<FileMonitorEventArgs> skipEvents)
        {
            LogWriter.Instance.Write(String.Format(
                "BaseSyncStrategy.FillSkippedEventsOfCopiedSubFileObjects - source {0}, destination {1}", source, destination));

            var fileObjects = destinationProvider.GetAllFileSystemObject(source);
            if (fileObjects != null)
            {
                foreach (var item in fileObjects)
                {
                    skipEvents.Add(new FileMonitorEventArgs
                    {
                        ActionType = item.FileObjectType == NormeVio.DomainModel.Models.FileSystemObjectType.File ? FileMonitorActionType.AddFile : FileMonitorActionType.AddFolder,
                        NameAfter = item.Name,
                        RelativePathAfter = item.RelativePath.Replace(source.RelativePath, destination.RelativePath)
                    });

                    skipEvents.Add(new FileMonitorEventArgs
                    {
                        ActionType = item.FileObjectType == NormeVio.DomainModel.Models.FileSystemObjectType.File ? FileMonitorActionType.ChangeFile : FileMonitorActionType.ChangeFolder,
                        NameAfter = item.Name,
                        RelativePathAfter = item.RelativePath.Replace(source.RelativePath, destination.RelativePath),
                    });
                }
            }
        }

        /// <summary>
        /// Hides three events for the file: the copy, and an add and a change at the destination
        /// path. RemoveFromCache(item) afterwards drops cache entries only for remote-to-local
        /// copies.
        /// </summary>
        protected FileSystemObjectMetaData CopyFile(SyncTask item,
            ISyncProvider destinationProvider, IFileMonitor destinationMonitor, LSRTree tree)
        {
            LogWriter.Instance.Write(String.Format("BaseSyncStrategy.CopyFile - SyncTask {0}", item));
            if (item.TryToHideEventsInMonitor)
            {
                var e1 = new FileMonitorEventArgs
                {
                    ActionType = FileMonitorActionType.CopyFile,
                    NameAfter = item.Destination.Name,
                    RelativePathAfter = item.Destination.RelativePath,

                    NameBefore = item.Source.Name,
                    RelativePathBefore = item.Source.RelativePath,
                };

                var e2 = new FileMonitorEventArgs
                {
                    ActionType = FileMonitorActionType.AddFile,
                    NameAfter = item.Destination.Name,
                    RelativePathAfter = item.Destination.RelativePath,

                };

                var e3 = new FileMonitorEventArgs
                {
                    ActionType = FileMonitorActionType.ChangeFile,
                    NameAfter = item.Destination.Name,
                    RelativePathAfter = item.Destination.RelativePath,

                };


                SkipEventsInMonitor(destinationMonitor, e1, e2, e3);

                destinationProvider.CopyFile(item.Source, ref item.Destination);

                RemoveSkippedEventsInMonitor(destinationMonitor, e1, e2, e3);
            }
            else
            {
                destinationProvider.CopyFile(item.Source, ref item.Destination);
            }

            RemoveFromCache(item);

            return item.Destination;
        }

        /// <summary>
        /// Uses the same pattern as MoveFolder. The folder itself gets rename, delete, add and
        /// change events, and every descendant in the tree gets a delete, an add and a change, all
        /// registered before the provider renames the folder.
        /// </summary>
        protected FileSystemObjectMetaData RenameFolder(SyncTask item,
            ISyncProvider destinationProvider, IFileMonitor destinationMonitor, LSRTree tree)
        {
            LogWriter.Instance.Write(String.Format("BaseSyncStrategy.RenameFolder - SyncTask {0}", item));
            if (item.TryToHideEventsInMonitor)
            {
                var skipEvents = new List<FileMonitorEventArgs>{
                    new FileMonitorEventArgs { 
                        ActionType = FileMonitorActionType.RenameFolder,
                        NameAfter = item.Destination.Name,
                        RelativePathAfter = item.Destination.RelativePath,
                         
                        NameBefore = item.Source.Name,
                        RelativePathBefore = item.Source.RelativePath,
                    },
                    new FileMonitorEventArgs { 
                        ActionType = FileMonitorActionType.DeleteFolder,
                         
                        NameBefore = item.Source.Name,
                        RelativePathBefore = item.Source.RelativePath,
                    }, 
                    
                    new FileMonitorEventArgs { 
                        ActionType = FileMonitorActionType.AddFolder,
                        NameAfter = item.Destination.Name,
                        RelativePathAfter = item.Destination.RelativePath,
                         
                    },
                    new FileMonitorEventArgs { 
                        ActionType = FileMonitorActionType.ChangeFolder,
                        NameAfter = item.Destination.Name,
                        RelativePathAfter = item.Destination.RelativePath,
                         
                    },
                };
                // The direction is inverted here so the tree slot read for descendants is the
                // destination side's.
                FillSkippedEventsOfMovedSubFileObjects(item.Source, item.Destination, !item.IsActionFromLocalToRemote, tree, skipEvents);

                SkipEventsInMonitor(destinationMonitor, skipEvents.ToArray());

                destinationProvider.RenameFolder(item.Source, ref item.Destination);

                RemoveSkippedEventsInMonitor(destinationMonitor,
                    skipEvents.ToArray());
            }
            else
            {
                destinationProvider.RenameFolder(item.Source, ref item.Destination);
            }

            return item.Destination;
        }

        /// <summary>
        /// For each delete event of the source subtree, three entries are added: the delete itself,
        /// and an add and a change at the mapped destination path. A DeleteFile maps to the file
        /// variants; any other action maps to the folder variants. Example: moving "Docs" to
        /// "Old/Docs" with a tree entry "Docs/a.txt" adds a delete of "Docs/a.txt" plus an add and
        /// a change of "Old/Docs/a.txt".
        /// </summary>
        private static void FillSkippedEventsOfMovedSubFileObjects(FileSystemObjectMetaData source, FileSystemObjectMetaData destination,
            bool isLocal, LSRTree tree, List<FileMonitorEventArgs> skipEvents)
        {
            LogWriter.Instance.Write(String.Format(
                "BaseSyncStrategy.FillSkippedEventsOfMovedSubFileObjects - source {0}, destination {1}", source, destination));

            var skippedEventsFromDeletedFolder = GetSkippedEventsOfDeletedFolder(source.RelativePath, tree, isLocal);
            foreach (var item in skippedEventsFromDeletedFolder)
            {
                skipEvents.Add(item);

                skipEvents.Add(new FileMonitorEventArgs
                {
                    ActionType = item.ActionType == FileMonitorActionType.DeleteFile ? FileMonitorActionType.AddFile : FileMonitorActionType.AddFolder,
                    NameAfter = item.NameBefore,
                    RelativePathAfter = item.RelativePathBefore.Replace(source.RelativePath, destination.RelativePath)
                });
                skipEvents.Add(new FileMonitorEventArgs
                {
                    ActionType = item.ActionType == FileMonitorActionType.DeleteFile ? FileMonitorActionType.ChangeFile : FileMonitorActionType.ChangeFolder,
                    NameAfter = item.NameBefore,
                    RelativePathAfter = item.RelativePathBefore.Replace(source.RelativePath, destination.RelativePath)
                });
            }
        }



        /// <summary>
        /// Hides four events: the rename, a delete of the old name, and an add and a change of the
        /// new name. Cache entries are dropped afterwards through the task overload, which acts
        /// only for remote-to-local tasks.
        /// </summary>
        protected FileSystemObjectMetaData RenameFile(SyncTask item,
            ISyncProvider destinationProvider, IFileMonitor destinationMonitor, LSRTree tree)
        {
            LogWriter.Instance.Write(String.Format("BaseSyncStrategy.RenameFile - SyncTask {0}", item));
            if (item.TryToHideEventsInMonitor)
            {
                var e1 = new FileMonitorEventArgs
                {
                    ActionType = FileMonitorActionType.RenameFile,
                    NameAfter = item.Destination.Name,
                    RelativePathAfter = item.Destination.RelativePath,

                    NameBefore = item.Source.Name,
                    RelativePathBefore = item.Source.RelativePath,
                };

                var e2 = new FileMonitorEventArgs
                {
                    ActionType = FileMonitorActionType.DeleteFile,
                    NameBefore = item.Source.Name,
                    RelativePathBefore = item.Source.RelativePath,
                };

                var e3 = new FileMonitorEventArgs
                {
                    ActionType = FileMonitorActionType.AddFile,
                    NameAfter = item.Destination.Name,
                    RelativePathAfter = item.Destination.RelativePath,

                };

                var e4 = new FileMonitorEventArgs
                {
                    ActionType = FileMonitorActionType.ChangeFile,
                    NameAfter = item.Destination.Name,
                    RelativePathAfter = item.Destination.RelativePath,

                };

                SkipEventsInMonitor(destinationMonitor, e1, e2, e3, e4);

                destinationProvider.RenameFile(item.Source, ref item.Destination);

                RemoveSkippedEventsInMonitor(destinationMonitor, e1, e2, e3, e4);
            }
            else
            {
                destinationProvider.RenameFile(item.Source, ref item.Destination);
            }

            RemoveFromCache(item);

            return item.Destination;
        }

        /// <summary>
        /// Hides a single ChangeFolder event at the destination path around the provider call. No
        /// cache entries are dropped.
        /// </summary>
        protected FileSystemObjectMetaData ChangeFolder(SyncTask item,
            ISyncProvider destinationProvider, IFileMonitor destinationMonitor, LSRTree tree)
        {
            LogWriter.Instance.Write(String.Format("BaseSyncStrategy.ChangeFolder - SyncTask {0}", item));
            if (item.TryToHideEventsInMonitor)
            {
                var skipEvent = new FileMonitorEventArgs
                {
                    ActionType = FileMonitorActionType.ChangeFolder,
                    NameAfter = item.Destination.Name,
                    RelativePathAfter = item.Destination.RelativePath,
                };
                SkipEventsInMonitor(destinationMonitor, skipEvent);

                destinationProvider.ChangeFolder(item.Source, ref item.Destination);

                RemoveSkippedEventsInMonitor(destinationMonitor, skipEvent);
            }
            else
            {
                destinationProvider.ChangeFolder(item.Source, ref item.Destination);
            }

            return item.Destination;
        }

        /// <summary>
        /// Local-to-remote tasks upload a stream. Remote-to-local tasks first try the rolling-hash
        /// patch path in UpdateFileFromRemoteToLocal.
        /// </summary>
        protected FileSystemObjectMetaData UpdateFile(SyncTask item,
            ISyncProvider destinationProvider, ISyncProvider sourceProvider,
            IFileMonitor destinationMonitor, LSRTree tree)
        {
            LogWriter.Instance.Write(String.Format("BaseSyncStrategy.UpdateFile - SyncTask {0}", item));
            // если мы должны отправить файл из локального хранилища на портал
            if (item.IsActionFromLocalToRemote)
            {
                return UpdateFileFromLocalToRemote(item, destinationProvider, sourceProvider,
                    destinationMonitor, tree);
            }

            return UpdateFileFromRemoteToLocal(item, destinationProvider, sourceProvider,
                destinationMonitor, tree);
        }

        /// <summary>
        /// When the destination has metadata from an earlier attempt, its SizeOfDownloadedBytes
        /// goes to GetStreamOfFile; otherwise null is passed. The hidden events pair an add at the
        /// source path with a change at the destination path. A ChangeFile result other than 0
        /// becomes a TORVOVIADiskException. The finally block closes the source stream on every
        /// path, including the throw.
        /// </summary>
        protected FileSystemObjectMetaData UpdateFileFromLocalToRemote(SyncTask item,
            ISyncProvider destinationProvider, ISyncProvider sourceProvider,
            IFileMonitor destinationMonitor, LSRTree tree)
        {
            Stream sourceStream = null;
            int processingComplete = -1;
            try
            {
                //ищем место хвоста
                var prevSyncStatus = destinationProvider.GetPrevSyncMetaData(item.Destination);

                sourceStream = sourceProvider.GetStreamOfFile(item.Source,
                    prevSyncStatus != null ? prevSyncStatus.SizeOfDownloadedBytes : (long?)null);

                if (item.TryToHideEventsInMonitor)
                {
                    var skippedEvent1 = new FileMonitorEventArgs
                    {
                        ActionType = FileMonitorActionType.AddFile,
                        NameAfter = item.Source.Name,
                        RelativePathAfter = item.Source.RelativePath,
                    };
                    var skippedEvent2 = new FileMonitorEventArgs
                    {
                        ActionType = FileMonitorActionType.ChangeFile,
                        NameAfter = item.Destination.Name,
                        RelativePathAfter = item.Destination.RelativePath,
                    };

                    SkipEventsInMonitor(destinationMonitor, skippedEvent1, skippedEvent2);

                    processingComplete = destinationProvider.ChangeFile(item.Source,
                        ref item.Destination, sourceStream);
                    RemoveSkippedEventsInMonitor(destinationMonitor, skippedEvent1, skippedEvent2);
                }
                else
                {
                    processingComplete = destinationProvider.ChangeFile(item.Source,
                        ref item.Destination, sourceStream);
                }

                // This runs before the result check. On this path the task is local-to-remote, so
                // the task overload of RemoveFromCache only writes its log line.
                RemoveFromCache(item);

                // ChangeFile returns 0 on success; processingComplete starts at -1, so a missing
                // assignment would also count as failure.
                if (processingComplete != 0)
                    throw new TORVOVIADiskException("Операция 'UpdateFileFromLocalToRemote' не удалась");
            }
            finally
            {
                FileHelper.CloseStream(sourceStream);
            }

            return item.Destination;
        }

        /// <summary>
        /// Метод для скачивания файла на локальную машину
        /// </summary>
        /// <param name="item"></param>
        /// <param name="destinationProvider"></param>
        /// <param name="sourceProvider"></param>
        /// <param name="destinationMonitor"></param>
        /// <param name="tree"></param>
        /// <returns></returns>
        protected FileSystemObjectMetaData UpdateFileFromRemoteToLocal(SyncTask item,
            ISyncProvider destinationProvider, ISyncProvider sourceProvider,
            IFileMonitor destinationMonitor, LSRTree tree)
        {
            // The stream starts as null so the finally block can close it whether or not it was
            // ever opened.
            Stream sourceStream = null;
            int processingComplete = -1;
            try
            {
                // With no earlier partial transfer recorded, a rolling-hash patch is tried first,
                // and a result of 0 ends the method there. Any non-zero code, from -1 for no
                // differing data to -8 for an exception, falls through to the stream download
                // below. A recorded earlier transfer skips the patch and resumes instead.
                var prevSyncStatus = destinationProvider.GetPrevSyncMetaData(item.Destination);
                if(prevSyncStatus == null)
                {
                    #region Скачивание файла
                    int resultOfDownload = DownloadFileFromRemoteToLocalByRollingHashes(item.Source,
                       ref item.Destination, destinationProvider, sourceProvider);
                    
                    if (resultOfDownload == 0)
                        return item.Destination;
                    #endregion
                }

                // Here a null prevSyncStatus means the patch attempt failed, so the stream is
                // requested with a null offset.
                sourceStream = sourceProvider.GetStreamOfFile(item.Source,
                    prevSyncStatus != null ? 
                    prevSyncStatus.SizeOfDownloadedBytes : 
                    (long?)null);

                if (item.TryToHideEventsInMonitor)
                {
                    var skippedEvent1 = new FileMonitorEventArgs
                    {
                        ActionType = FileMonitorActionType.AddFile,
                        NameAfter = item.Source.Name,
                        RelativePathAfter = item.Source.RelativePath,
                    };
                    var skippedEvent2 = new FileMonitorEventArgs
                    {
                        ActionType = FileMonitorActionType.ChangeFile,
                        NameAfter = item.Destination.Name,
                        RelativePathAfter = item.Destination.RelativePath,
                    };

                    SkipEventsInMonitor(destinationMonitor, skippedEvent1, skippedEvent2);

                    processingComplete = destinationProvider.ChangeFile(item.Source,
                        ref item.Destination, sourceStream);
                    RemoveSkippedEventsInMonitor(destinationMonitor, skippedEvent1, skippedEvent2);
                }
                else
                {
                    processingComplete = destinationProvider.ChangeFile(item.Source,
                        ref item.Destination, sourceStream);
                }

                RemoveFromCache(item);

                // The exception is thrown inside the try, so the finally block still closes the
                // source stream.
                if (processingComplete != 0)
                    throw new TORVOVIADiskException("Операция 'UpdateFileFromRemoteToLocal' не удалась");
            }
            finally
            {
                FileHelper.CloseStream(sourceStream);
            }

            return item.Destination;
        }


        /// <summary>
        /// Rebuilds the destination file from the local copy plus only the byte ranges of the
        /// remote file that differ. Return codes: 0 success, -1 nothing differs, -2 patch download
        /// failed, -3 local file hash changed, -4 rebuild failed, -5 patch too large, -6 no local
        /// stream, -7 no remote rolling hashes, -8 any other exception.
        /// </summary>
        private int DownloadFileFromRemoteToLocalByRollingHashes(FileSystemObjectMetaData source, ref FileSystemObjectMetaData destination, 
            ISyncProvider destinationProvider, ISyncProvider sourceProvider)
        {
            Stream localStream = null;
            Stream diffStream = null;
            Stream remoteDiffStream = null;

            String nameOfRebuildFile = null;
            String nameOfDiff = null;

            try
            {
                // The remote metadata is fetched with true as the second argument. Without rolling
                // hashes in it no patch can be computed, so the method returns -7 before opening
                // anything.
                var dfsoRemote = sourceProvider.GetFileSystemObjectMetaDataByRelativePath(source.RelativePath, true);
                if (!dfsoRemote.IsContainsRollingHashes)
                {
                    LogWriter.Instance.Write("Не удалось получить хэши для отправки c remote на local",
                        LogType.DownloadErrors);
                    return -7;
                }

                // The local file is opened from offset 0. A null stream leads to -6 after the
                // block.
                localStream = destinationProvider.GetStreamOfFile(destination, 0);
                
                if (localStream != null)
                {
                    //получаем хеш локального файла
                    var localEtalonHash = FileHelper.GetMd5Hash(localStream);


                    // Rolling hashes are compared in blocks of 262144 bytes, as the inline comment
                    // notes, and the remote hash items are wrapped in a dictionary for lookup
                    // during the difference pass.
                    var param = new RollingHashHelper(262144); // 256Кб

                    var remoteHashItems = FileSystemObjectMetaData.GetRollingHashItems(dfsoRemote);

                    var clientSyncRollingHashes = new RollingHashDictionary(remoteHashItems);

                    // Hashing the stream above reads it, so it is rewound before the difference
                    // pass reads it again from position 0.
                    FileHelper.SetPositionOnStream(localStream, 0);

                    var localDiffItems = param.GetDifferenceMatrix(clientSyncRollingHashes, localStream, 0);

                    // вычисляем для данного дифф патча, какие хэши сооветствует данным удаленной стороны
                    var rangeForRemoteStream = param.BuildRemoteRangeInfoOfDiffData(clientSyncRollingHashes, localDiffItems,
                        dfsoRemote.Size);
                    // CountOfBytes is the total size of the remote ranges the patch needs. A null
                    // range info counts as 0.
                    long remoteDiffStreamSize = rangeForRemoteStream == null ? 0 : rangeForRemoteStream.CountOfBytes;
                        

                    // Zero bytes to fetch returns -1, so the caller falls back to a regular
                    // download.
                    if (remoteDiffStreamSize == 0)
                    {
                        LogWriter.Instance.Write(String.Format("Нет измененных данных на серверной (remote) стороне"),
                            LogType.DownloadErrors);
                        return -1;
                    }

                    // проверяем, что размер дифф потока содержит не более 20 мб (с учетом того, что
                    // файловый поток, который будет уходить в облако, будет 25 мб)
                    if (remoteDiffStreamSize < 20971520)
                    {
                        #region начали скачивать дифф патч
                        // Only the computed ranges are requested from the source provider, not the
                        // whole remote file.
                        remoteDiffStream = sourceProvider.GetStreamOfFile(source, rangeForRemoteStream);

                        // Both temporary files are created under the account's SyncPath and are
                        // deleted in the finally block whenever their names were set.
                        nameOfDiff = FileHelper.GenerateAbsolutePathOfTempFile(SyncTaskEnvironment.AccountSettings.SyncPath);
                        nameOfRebuildFile = FileHelper.GenerateAbsolutePathOfTempFile(SyncTaskEnvironment.AccountSettings.SyncPath);

                        diffStream = new FileStream(nameOfDiff, FileMode.OpenOrCreate, FileAccess.ReadWrite);

                        // CopyStream is limited to remoteDiffStreamSize bytes. A negative result
                        // returns -2 and leaves the cleanup to the finally block.
                        int resultDownloadDiff = FileHelper.CopyStream(remoteDiffStream, diffStream, remoteDiffStreamSize);
                        
                        if (resultDownloadDiff < 0)
                        {
                            LogWriter.Instance.Write(String.Format("Не удалось cкачать remote патч"), LogType.DownloadErrors);
                            return -2;
                        }
                        #endregion

                    
                        // RestoreFile combines the local stream, the downloaded patch, the remote
                        // hashes and the difference items into the rebuild file, sized to the
                        // remote file.
                        var resultOfBuildFile = param.RestoreFile(nameOfRebuildFile, localStream, diffStream, clientSyncRollingHashes,
                            localDiffItems, dfsoRemote.Size);
                                                
                        if (resultOfBuildFile)
                        {
                            // восстанавливаем дату из облака, чтобы не синхронизировались данные
                            System.IO.LongPath.File.SetFileTime(nameOfRebuildFile, source.CreationDate, source.ModifyDate);

                            // The local stream is closed before the destination path is hashed and
                            // replaced, so the open handle does not hold that file.
                            FileHelper.CloseStream(localStream);

                            // The hash compared here is taken from the file at the destination
                            // path, not from the rebuilt file. A match means the local file is
                            // unchanged since its hash was taken at the start; only then is the
                            // rebuilt file moved onto it.
                            var absPath = FileHelper.GetAbsolutePath(destination.RelativePath, SyncTaskEnvironment.AccountSettings.SyncPath);
                            // проверяем точно ли совпадает результирующий файл с оригинальным
                            var md5OfResultFile = FileHelper.GetMd5Hash(absPath);
                            if (md5OfResultFile.Equals(localEtalonHash))
                            {
                                System.IO.LongPath.File.Move(nameOfRebuildFile, absPath);
                                return 0;
                            }
                            LogWriter.Instance.Write(String.Format("MD5 хэш не совпадает с первоначальным значением"), LogType.DownloadErrors);
                            return -3;

                        }
                        LogWriter.Instance.Write(String.Format("Не удалось воссоздать файл"), LogType.DownloadErrors);
                        return -4;
                    }
                    LogWriter.Instance.Write(String.Format("Patch данных слишком большой (size= {0}) для отправки за один раз",
                        remoteDiffStreamSize), LogType.DownloadErrors);
                    return -5;
                }
                LogWriter.Instance.Write("Не удалось получить поток для local файлового объекта",
                    LogType.DownloadErrors);

                return -6;
            }
            catch (System.Threading.ThreadAbortException)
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
                // Runs on every return. It closes all three streams, including a local stream that
                // may already be closed, and removes any temporary files whose names were
                // generated.
                FileHelper.CloseStreams(new Stream[] { localStream, diffStream, remoteDiffStream });

                if (!String.IsNullOrEmpty(nameOfDiff))
                    FileHelper.DeleteFile(nameOfDiff);

                if (!String.IsNullOrEmpty(nameOfRebuildFile))
                    FileHelper.DeleteFile(nameOfRebuildFile);
            }
        }


        /// <summary>
        /// Walks the tree from the node whose ID matches the folder path. Every visited node that
        /// has metadata on the chosen side becomes a DeleteFolder or DeleteFile event, with the
        /// node ID as its path and the stored name. An unknown folder yields an empty list, and
        /// nodes without state on that side are left out.
        /// </summary>
        private static List<FileMonitorEventArgs> GetSkippedEventsOfDeletedFolder(string relativePathOfFolder, LSRTree tree, bool isLocal)
        {
            var result = new List<FileMonitorEventArgs>();

            var visitor = new BaseVisitor();
            visitor.BeforeVisitNodeHandler = (TreeNode currentNode, int level, TreeNode startVisitNode) =>
            {
                var nodeOfTree = (LSRTreeNode)currentNode.Data;
                var skipedEvent = new FileMonitorEventArgs();

                FileSystemObjectMetaData state = nodeOfTree[isLocal ? LSRNodeType.Local : LSRNodeType.Remote];
                if (state != null)
                {
                    skipedEvent.NameBefore = state.Name;
                    skipedEvent.RelativePathBefore = nodeOfTree.NodeID;
                    skipedEvent.ActionType = nodeOfTree.IsFolderNode ? FileMonitorActionType.DeleteFolder : FileMonitorActionType.DeleteFile;

                    result.Add(skipedEvent);
                }
            };

            var node = tree.FindByID(relativePathOfFolder);
            if (node != null)
            {
                tree.VisitAllFromSelectedNode(node, visitor);
            }

            return result;
        }

        /// <summary>
        /// The hidden delete events come from the tree's view of the destination side, so objects
        /// the tree does not know are not covered. No cache entries are dropped afterwards.
        /// </summary>
        protected FileSystemObjectMetaData DeleteFolder(SyncTask item,
            ISyncProvider destinationProvider, IFileMonitor destinationMonitor, LSRTree tree)
        {
            LogWriter.Instance.Write(String.Format("BaseSyncStrategy.DeleteFolder - SyncTask {0}", item));
            if (item.TryToHideEventsInMonitor)
            {
                var skippedEvents = GetSkippedEventsOfDeletedFolder(item.Destination.RelativePath, tree, !item.IsActionFromLocalToRemote);

                SkipEventsInMonitor(destinationMonitor, skippedEvents.ToArray());

                destinationProvider.DeleteFolder(ref item.Destination);

                RemoveSkippedEventsInMonitor(destinationMonitor, skippedEvents.ToArray());
            }
            else
            {
                destinationProvider.DeleteFolder(ref item.Destination);
            }

            return item.Destination;
        }

        /// <summary>
        /// Hides one DeleteFile event at the destination path. Cache entries are dropped afterwards
        /// only for remote-to-local tasks.
        /// </summary>
        protected FileSystemObjectMetaData DeleteFile(SyncTask item,
            ISyncProvider destinationProvider, IFileMonitor destinationMonitor, LSRTree tree)
        {
            LogWriter.Instance.Write(String.Format("BaseSyncStrategy.DeleteFile - SyncTask {0}", item));
            if (item.TryToHideEventsInMonitor)
            {
                var skippedEvent = new FileMonitorEventArgs
                {
                    ActionType = FileMonitorActionType.DeleteFile,
                    NameBefore = item.Destination.Name,
                    RelativePathBefore = item.Destination.RelativePath,
                };

                SkipEventsInMonitor(destinationMonitor, skippedEvent);

                destinationProvider.DeleteFile(ref item.Destination);

                RemoveSkippedEventsInMonitor(destinationMonitor, skippedEvent);
            }
            else
            {
                destinationProvider.DeleteFile(ref item.Destination);
            }
            RemoveFromCache(item);

            return item.Destination;
        }

        /// <summary>
        /// Source is passed by ref and returned. The provider creates the folder from the source
        /// metadata and may replace it, and the result is not kept in Destination.
        /// </summary>
        protected FileSystemObjectMetaData AddFolder(SyncTask item,
            ISyncProvider destinationProvider,
            IFileMonitor destinationMonitor, LSRTree tree)
        {
            LogWriter.Instance.Write(String.Format("BaseSyncStrategy.AddFolder - SyncTask {0}", item));
            if (item.TryToHideEventsInMonitor)
            {
                var skipEvents = GetSkippedEventsOnAddFolder(item);

                SkipEventsInMonitor(destinationMonitor, skipEvents);

                destinationProvider.AddFolder(ref item.Source);

                RemoveSkippedEventsInMonitor(destinationMonitor, skipEvents);
            }
            else
            {
                destinationProvider.AddFolder(ref item.Source);
            }

            return item.Source;
        }

        /// <summary>
        /// Builds the add-and-change pair a newly created folder produces, with both events
        /// carrying the same name and path.
        /// </summary>
        public static FileMonitorEventArgs[] GetSkippedEventsOnAddFolder(string relativePath, string folderName)
        {
            FileMonitorEventArgs skippedEvent = null;
            FileMonitorEventArgs skippedEvent1 = null;

            skippedEvent = new FileMonitorEventArgs
            {
                ActionType = FileMonitorActionType.AddFolder,
                NameAfter = folderName,
                RelativePathAfter = relativePath,
            };
            skippedEvent1 = new FileMonitorEventArgs
            {
                ActionType = FileMonitorActionType.ChangeFolder,
                NameAfter = folderName,
                RelativePathAfter = relativePath,
            };

            return new FileMonitorEventArgs[] { skippedEvent, skippedEvent1 };
        }


        /// <summary>
        /// Takes the name and path from the task's source.
        /// </summary>
        private static FileMonitorEventArgs[] GetSkippedEventsOnAddFolder(SyncTask item)
        {
            return GetSkippedEventsOnAddFolder(item.Source.RelativePath, item.Source.Name);
        }

        /// <summary>
        /// File counterpart of GetSkippedEventsOnAddFolder, returning an AddFile and a ChangeFile
        /// event for one path.
        /// </summary>
        public static FileMonitorEventArgs[] GetSkippedEventsOnAddFile(string relativePath, string fileName)
        {
            FileMonitorEventArgs skippedEvent = null;
            FileMonitorEventArgs skippedEvent1 = null;

            skippedEvent = new FileMonitorEventArgs
            {
                ActionType = FileMonitorActionType.AddFile,
                NameAfter = fileName,
                RelativePathAfter = relativePath,
            };
            skippedEvent1 = new FileMonitorEventArgs
            {
                ActionType = FileMonitorActionType.ChangeFile,
                NameAfter = fileName,
                RelativePathAfter = relativePath,
            };

            return new FileMonitorEventArgs[] { skippedEvent, skippedEvent1 };
        }

        /// <summary>
        /// Takes the name and path from the task's source.
        /// </summary>
        private static FileMonitorEventArgs[] GetSkippedEventsOnAddFile(SyncTask item)
        {
            return GetSkippedEventsOnAddFile(item.Source.RelativePath, item.Source.Name);
        }

        /// <summary>
        /// Earlier sync metadata is looked up by Source here, not by Destination as in the update
        /// paths. Its byte count is used as the resume offset only when it is above 0; otherwise
        /// null is passed. Any AddFile result other than 0 throws, and the stream is closed in
        /// finally.
        /// </summary>
        protected FileSystemObjectMetaData AddFile(SyncTask item,
            ISyncProvider destinationProvider,
            ISyncProvider sourceProvider,
            IFileMonitor destinationMonitor, LSRTree tree)
        {
            LogWriter.Instance.Write(String.Format("BaseSyncStrategy.AddFile - SyncTask {0}", item));
            Stream sourceStream = null;
            int processingComplete = -1;
            try
            {
                var prevSyncStatus = destinationProvider.GetPrevSyncMetaData(item.Source);

                sourceStream = sourceProvider.GetStreamOfFile(item.Source,
                    prevSyncStatus != null && prevSyncStatus.SizeOfDownloadedBytes > 0 ?
                        prevSyncStatus.SizeOfDownloadedBytes : (long?)null);

                if (item.TryToHideEventsInMonitor)
                {
                    var skipEvent = GetSkippedEventsOnAddFile(item);

                    SkipEventsInMonitor(destinationMonitor, skipEvent);

                    processingComplete = destinationProvider.AddFile(ref item.Source, sourceStream);

                    RemoveSkippedEventsInMonitor(destinationMonitor, skipEvent);
                }
                else
                {
                    processingComplete = destinationProvider.AddFile(ref item.Source, sourceStream);
                }

                // This runs before the result check, so a failed add in the remote-to-local
                // direction still clears the cache entry.
                RemoveFromCache(item);

                if (processingComplete != 0)
                    throw new TORVOVIADiskException("Операция 'AddFile' не удалась");
            }
            finally
            {
                FileHelper.CloseStream(sourceStream);
            }

            return item.Source;
        }

        /// <summary>
        /// Drops cached objects under the given path whenever a CacheController is configured,
        /// whatever the task direction.
        /// </summary>
        private void RemoveFromCache(String relativePath)
        {
            LogWriter.Instance.Write(String.Format("BaseSyncStrategy.RemoveFromCache - relativePath {0}", relativePath));
            if (SyncTaskEnvironment.CacheController != null)
            {
                SyncTaskEnvironment.CacheController.RemoveObjectsFromCacheByRelativePath(relativePath);
            }
        }

        /// <summary>
        /// Acts only for remote-to-local tasks with a CacheController. It prefers the destination
        /// path and falls back to the source path when the destination is null or has an empty
        /// path. Nothing is removed when both are unusable.
        /// </summary>
        private void RemoveFromCache(SyncTask item)
        {
            LogWriter.Instance.Write(String.Format("BaseSyncStrategy.RemoveFromCache - SyncTask {0}", item));
            if (!item.IsActionFromLocalToRemote && SyncTaskEnvironment.CacheController != null)
            {
                if (item.Destination != null && !String.IsNullOrEmpty(item.Destination.RelativePath))
                {
                    SyncTaskEnvironment.CacheController.RemoveObjectsFromCacheByRelativePath(item.Destination.RelativePath);
                }
                else if (item.Source != null && !String.IsNullOrEmpty(item.Source.RelativePath))
                {
                    SyncTaskEnvironment.CacheController.RemoveObjectsFromCacheByRelativePath(item.Source.RelativePath);
                }
            }
        }
    }
}
