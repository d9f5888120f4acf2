/*
 * Picks the next pending add-folder node from the tree and packages it as a single-node sync task.
 * FindSyncNodes returns null when nothing fits, and it sets the ref strategy and priority only
 * when it returns a node.
 */
using System.Collections.Generic;
using NormeVio.DomainModel.Contracts;
using NormeVio.DomainModel.Models;
using NormeVio.DomainModel.Logic.SyncTaskExecutors;
using NormeVio.Common;

namespace NormeVio.DomainModel.Logic.SyncNodesFinders
{
    public class AddFolderFinder : ISyncNodesFinder
    {
        
        #region ISyncNodesFinder Members

        /// <summary>
        /// Fixed priority of 600, written into the ref priority when a node is found.
        /// </summary>
        public int GetPriority()
        {
            return 600;
        }

        public BaseSyncStrategy GetStrategy()
        {
            return new SingleNodeSyncStrategy();
        }
        
        /// <summary>
        /// Candidates must be add-folder nodes with no executor attached yet, and
        /// nodeIDsOfHighPriorityTasks is passed on to the tree search. While the account's quota is
        /// exceeded, only nodes flagged as remote-to-local qualify.
        /// </summary>
        public LinkedNodes FindSyncNodes(TORVOVIADiskAccountInfo accountSettings, LSRTree tree, ref BaseSyncStrategy strategy, ref int priority, List<string> nodeIDsOfHighPriorityTasks)
        {
            LinkedNodes linkedNodesToSync = null;
            LSRTreeNode nodeToSync = null;

            if (accountSettings.IsQuotaExceeded)
            {
                nodeToSync = tree.GetNodeByPredicate(
                    c => c.IsAddFolderTask && c.SyncTaskExecutor == null && c.IsActionFromRemoteToLocal,
                    nodeIDsOfHighPriorityTasks);
            }
            else
            {
                nodeToSync = tree.GetNodeByPredicate(c => c.IsAddFolderTask && c.SyncTaskExecutor == null,
                    nodeIDsOfHighPriorityTasks);
            }

            // The node is taken only if no linked nodes are found for its ID and
            // CheckIsGrabbedNode returns false. Otherwise the whole call returns null rather than
            // trying another candidate.
            if (nodeToSync != null && tree.FindLinkedNodesByRelativePath(nodeToSync.NodeID).Count == 0 &&
                !SyncTaskExecutor.CheckIsGrabbedNode(tree, nodeToSync))
            {
                linkedNodesToSync = new LinkedNodes();
                linkedNodesToSync.Add(nodeToSync);
                // Local-to-remote adds the folder in the remote system, any other direction in
                // the local one.
                linkedNodesToSync.SyncTaskType = nodeToSync.IsActionFromLocalToRemote
                    ? SyncTaskType.AddFolderInRemoteSystem
                    : SyncTaskType.AddFolderInLocalSystem;

                priority = GetPriority();
                strategy = GetStrategy();
                return linkedNodesToSync;
            }

            return null;
        }

        #endregion
    }
}
