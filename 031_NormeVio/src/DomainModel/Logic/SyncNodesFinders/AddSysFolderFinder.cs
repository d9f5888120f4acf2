/*
 * Picks one pending add-folder task under the system folders and hands it out as a single-node
 * sync with priority value 605. FindSyncNodes asks the tree for the first node with no executor
 * whose NodeID starts with the system-folder relative path. It rejects that node if it already
 * belongs to linked nodes or is grabbed. Only on success does it write priority and strategy into
 * the caller's ref arguments; otherwise they stay untouched and null is returned.
 */
using System;
using System.Collections.Generic;
using NormeVio.Common;
using NormeVio.DomainModel.Logic.SyncTaskExecutors;
using NormeVio.DomainModel.Models;
using NormeVio.DomainModel.Contracts;

namespace NormeVio.DomainModel.Logic.SyncNodesFinders
{
    public class AddSysFolderFinder : ISyncNodesFinder
    {
        public int GetPriority()
        {
            return 605;
        }

        public BaseSyncStrategy GetStrategy()
        {
            return new SingleNodeSyncStrategy();
        }

        public LinkedNodes FindSyncNodes(TORVOVIADiskAccountInfo accountSettings, LSRTree tree, ref BaseSyncStrategy strategy, ref int priority, List<string> nodeIDsOfHighPriorityTasks)
        {
            LinkedNodes linkedNodes = null;
            LSRTreeNode tmpNode = null;
            // With the quota exceeded, only adds coming from remote to local qualify; otherwise
            // either direction does.
            if (accountSettings.IsQuotaExceeded)
            {
                tmpNode = tree.GetNodeByPredicate(c => c.IsAddFolderTask && c.SyncTaskExecutor == null
                    && c.IsActionFromRemoteToLocal && StringHelper.StartsWith(c.NodeID, FilePathChecker.RelativePathOfSysFolders), nodeIDsOfHighPriorityTasks);
            }
            else
            {
                tmpNode = tree.GetNodeByPredicate(c => c.IsAddFolderTask && c.SyncTaskExecutor == null && StringHelper.StartsWith(c.NodeID, FilePathChecker.RelativePathOfSysFolders), nodeIDsOfHighPriorityTasks);
            }
            if (tmpNode != null && tree.FindLinkedNodesByRelativePath(tmpNode.NodeID).Count == 0 && !SyncTaskExecutor.CheckIsGrabbedNode(tree, tmpNode))
            {
                linkedNodes = new LinkedNodes();
                linkedNodes.Add(tmpNode);

                // The node's direction picks the task type: local-to-remote creates the folder
                // remotely, and anything else creates it locally.
                linkedNodes.SyncTaskType = (tmpNode.IsActionFromLocalToRemote) ? SyncTaskType.AddFolderInRemoteSystem : SyncTaskType.AddFolderInLocalSystem;
                priority = GetPriority();
                strategy = GetStrategy();
                return linkedNodes;
            }

            return null;
        }

    }
}
