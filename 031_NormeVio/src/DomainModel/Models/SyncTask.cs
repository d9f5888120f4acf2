/*
 * Describes one unit of sync work: the linked tree nodes, their strategy and priority, and the
 * source and destination metadata worked out from the task type and direction. The main
 * constructor sets SyncTaskType before filling source, destination and affected IDs, because both
 * fill steps read the fields set earlier. Extra per-task values live in a locked dictionary keyed
 * by enum name.
 */
using System;
using System.Collections.Generic;
using NormeVio.Common;
using NormeVio.DomainModel.Contracts;
using NormeVio.DomainModel.Logic;

namespace NormeVio.DomainModel.Models
{
    public class SyncTask
    {
        /// <summary>
        /// Keys are the enum member names, so two enum values with the same name would share one
        /// entry.
        /// </summary>
        private Dictionary<string, object> AdditionalParameters = new Dictionary<string, object>();
        /// <summary>
        /// Guards every access to AdditionalParameters.
        /// </summary>
        private object lockObject = new object();

        public void SetAdditionalParameter(SyncTaskAdditionalParameters additionalParameter, object parameter)
        {
            lock (lockObject)
            {
                // Overwrites any earlier value for the same key.
                AdditionalParameters[additionalParameter.ToString()] = parameter;
            }
        }

        public bool ContainsAdditionalParameter(SyncTaskAdditionalParameters additionalParameter)
        {
            lock (lockObject)
            {
                var key = additionalParameter.ToString();
                return AdditionalParameters.ContainsKey(key);
            }
        }

        /// <summary>
        /// Returns null both for a missing key and for a stored null. Use
        /// ContainsAdditionalParameter to tell them apart.
        /// </summary>
        public object GetAdditionalParameter(SyncTaskAdditionalParameters additionalParameter)
        {
            lock (lockObject)
            {
                var key = additionalParameter.ToString();
                if (AdditionalParameters.ContainsKey(key))
                {
                    return AdditionalParameters[key];
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Taken in UTC when the object is created, not when the task runs.
        /// </summary>
        public DateTime CreationDate = DateTime.UtcNow;
        public bool TryToHideEventsInMonitor = true;
        public bool IsHighPriority = false;
        public List<string> AffectedNodeIDs = new List<string>();
        public int PriorityID;
        public BaseSyncStrategy Strategy;
        public LSRTree LSRTree;
        public LinkedNodes LinkedNodes;
        public SyncTaskType SyncTaskType;

        public FileSystemObjectMetaData Source;
        public FileSystemObjectMetaData Destination;

        public SyncTask()
        {
        }

        /// <summary>
        /// The order matters: SyncTaskType and LinkedNodes must be set before the fill methods,
        /// which read this.SyncTaskType and LinkedNodes. A null linkedNodes throws at the
        /// SyncTaskType line.
        /// </summary>
        public SyncTask(int priority, BaseSyncStrategy strategy, LSRTree tree, LinkedNodes linkedNodes)
        {
            PriorityID = priority;
            Strategy = strategy;
            LSRTree = tree;
            LinkedNodes = linkedNodes;
            SyncTaskType = linkedNodes.SyncTaskType;
            FillSourceAndDestination(linkedNodes);
            FillAffectedNodeIDs();
        }

        public SyncTask(SyncTaskBasePriority priority, BaseSyncStrategy strategy, LSRTree tree, LinkedNodes linkedNodes)
            : this((int)priority, strategy, tree, linkedNodes)
        {
        }

        /// <summary>
        /// Chooses Source and Destination from the node count, the direction and the task type.
        /// Later blocks can overwrite what earlier ones set.
        /// </summary>
        private void FillSourceAndDestination(LinkedNodes linkedNodes)
        {
            if (linkedNodes != null && linkedNodes.Count == 1)
            {
                // Both direction checks run. If a node reports both directions, the
                // remote-to-local assignment runs second and wins.
                if (linkedNodes[0].IsActionFromLocalToRemote)
                {
                    Destination = linkedNodes[0][LSRNodeType.Remote];
                    Source = linkedNodes[0][LSRNodeType.Local];
                }

                if (linkedNodes[0].IsActionFromRemoteToLocal)
                {
                    Destination = linkedNodes[0][LSRNodeType.Local];
                    Source = linkedNodes[0][LSRNodeType.Remote];
                }

                // Copies size and MD5 into the destination metadata object itself, so the change
                // is visible to anyone else holding that object.
                if (Destination != null && Source != null)
                {
                    Destination.Size = Source.Size;
                    Destination.MD5 = Source.MD5;
                }
            }

            if (linkedNodes != null && linkedNodes.Count == 2)
            {
                if (isActionFromLocalToRemote(linkedNodes.SyncTaskType))
                {
                    // Copy tasks take the source from the side named here, and other tasks from
                    // the opposite side. The destination always comes from the second node.
                    if (SyncTaskType == SyncTaskType.CopyFileInLocalSystem || SyncTaskType == SyncTaskType.CopyFileInRemoteSystem ||
                        SyncTaskType == SyncTaskType.CopyFolderInLocalSystem || SyncTaskType == SyncTaskType.CopyFolderInRemoteSystem)
                    {//При копировании локального или удалённого файла
                        Source = linkedNodes[0][LSRNodeType.Local];
                    }
                    else
                    {
                        Source = linkedNodes[0][LSRNodeType.Remote];
                    }
                    Destination = linkedNodes[1][LSRNodeType.Local];
                }
                else
                {
                    if (SyncTaskType == SyncTaskType.CopyFileInLocalSystem || SyncTaskType == SyncTaskType.CopyFileInRemoteSystem ||
                        SyncTaskType == SyncTaskType.CopyFolderInLocalSystem || SyncTaskType == SyncTaskType.CopyFolderInRemoteSystem)
                    {//При копировании локального или удалённого файла
                        Source = linkedNodes[0][LSRNodeType.Remote];
                    }
                    else
                    {
                        Source = linkedNodes[0][LSRNodeType.Local];
                    }
                    Destination = linkedNodes[1][LSRNodeType.Remote];
                }

                if (this.SyncTaskType == SyncTaskType.RenameFileInLocalSystem || this.SyncTaskType == SyncTaskType.RenameFolderInLocalSystem ||
					this.SyncTaskType == SyncTaskType.RenameFileInRemoteSystem || this.SyncTaskType == SyncTaskType.RenameFolderInRemoteSystem)
                {
                    // Rename fallback: if the chosen side of the first node has no metadata, the
                    // side matching the direction is used instead.
                    if (Source == null)
                    {
						LSRNodeType lsrNodeType = isActionFromLocalToRemote(linkedNodes.SyncTaskType) ? LSRNodeType.Local : LSRNodeType.Remote;
                        Source = linkedNodes[0][lsrNodeType];
                    }
                }
            }

			// Share tasks override any earlier choice, taking Local as source and Remote as
			// destination. This check has no null guard, so a null argument throws here.
			if (linkedNodes.Nodes.Count == 1 && linkedNodes.SyncTaskType == SyncTaskType.ShareFileObject)
			{
				Source = linkedNodes[0][LSRNodeType.Local];
				Destination = linkedNodes[0][LSRNodeType.Remote];
			}
        }

        #region Static members

        /// <summary>
        /// True only for the remote-system add, delete, upload, rename, move and copy types listed.
        /// Every other value, including ShareFileObject and the local-system types, gives false.
        /// </summary>
        public static bool isActionFromLocalToRemote(SyncTaskType syncTaskType)
        {
            return
                syncTaskType == SyncTaskType.AddFileInRemoteSystem ||
                syncTaskType == SyncTaskType.AddFolderInRemoteSystem ||
                syncTaskType == SyncTaskType.DeleteFileInRemoteSystem ||
                syncTaskType == SyncTaskType.DeleteFolderInRemoteSystem ||
                syncTaskType == SyncTaskType.UploadFileFromLocalIntoRemoteSystem ||
                syncTaskType == SyncTaskType.UploadFileFromLocalIntoRemoteSystem ||
                syncTaskType == SyncTaskType.RenameFileInRemoteSystem ||
                syncTaskType == SyncTaskType.RenameFolderInRemoteSystem ||
                syncTaskType == SyncTaskType.MoveFileInRemoteSystem ||
                syncTaskType == SyncTaskType.MoveFolderInRemoteSystem ||
                syncTaskType == SyncTaskType.CopyFileInRemoteSystem ||
                syncTaskType == SyncTaskType.CopyFolderInRemoteSystem
            ;
        }
        #endregion
        public bool IsActionFromLocalToRemote
        {
            get { return isActionFromLocalToRemote(this.SyncTaskType); }
        }

        /// <summary>
        /// False when there are no linked nodes or any node already has an executor. An empty node
        /// list counts as ready.
        /// </summary>
        public bool IsReadyForExecute()
        {
            if (this.LinkedNodes != null)
            {
                foreach (var node in this.LinkedNodes.Nodes)
                {
                    if (node.SyncTaskExecutor != null)
                    {
                        return false;
                    }
                }

                return true;
            }

            return false;
        }

        private void FillAffectedNodeIDs()
        {
            if (LinkedNodes != null)
            {
                foreach (var node in LinkedNodes.Nodes)
                {
                    this.AffectedNodeIDs.Add(node.NodeID);
                }
            }
        }

        /// <summary>
        /// Two nulls compare as not equal. Both strategies must be set, since their runtime types
        /// are compared. Creation date, flags and extra parameters are ignored.
        /// </summary>
        public static bool Equals(SyncTask task1, SyncTask task2)
        {
            if (task1 != null && task2 != null &&
               (task1.Strategy.GetType() == task2.Strategy.GetType()) &&
               (task1.PriorityID == task2.PriorityID) &&
                LinkedNodes.EqualsByContent(task1.LinkedNodes, task2.LinkedNodes))
            {
                return true;
            }

            return false;
        }
    }
}
