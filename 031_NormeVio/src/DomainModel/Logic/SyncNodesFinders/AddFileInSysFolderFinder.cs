/*
 * Picks at most one pending add-file task under the system folders path and wraps it as a
 * single-node sync task with priority 405. A node matches only when no executor is attached to it,
 * and when the account quota is exceeded only remote-to-local nodes qualify. On success the
 * priority and strategy ref arguments are overwritten; when null is returned they keep the values
 * passed in.
 */
using System;
using System.Collections.Generic;
using NormeVio.Common;
using NormeVio.DomainModel.Logic.SyncTaskExecutors;
using NormeVio.DomainModel.Models;

namespace NormeVio.DomainModel.Logic.SyncNodesFinders
{
    class AddFileInSysFolderFinder : Contracts.ISyncNodesFinder
    {      
        public int GetPriority()
        {
            return 405;
        }

        public Contracts.BaseSyncStrategy GetStrategy()
        {
            return new SingleNodeSyncStrategy();
        }

        public LinkedNodes FindSyncNodes(TORVOVIADiskAccountInfo accountSettings, LSRTree tree, ref Contracts.BaseSyncStrategy strategy, ref int priority, List<string> nodeIDsOfHighPriorityTasks)
        {
            LinkedNodes result = null;
            LSRTreeNode node = null;
            if (accountSettings.IsQuotaExceeded)
            {
                // Only the first node GetNodeByPredicate returns is tried, so a blocked node makes
                // this call return null instead of a search for another node.
                node = tree.GetNodeByPredicate(c => c.IsAddFileTask && c.SyncTaskExecutor == null && c.IsActionFromRemoteToLocal && StringHelper.StartsWith(c.NodeID, FilePathChecker.RelativePathOfSysFolders), nodeIDsOfHighPriorityTasks);
            }
            else
            {
                node = tree.GetNodeByPredicate(c => c.IsAddFileTask && c.SyncTaskExecutor == null && StringHelper.StartsWith(c.NodeID, FilePathChecker.RelativePathOfSysFolders), nodeIDsOfHighPriorityTasks);
            }
            if (node != null)
            {
                List<LinkedNodes> currentHierarchyNodes = tree.FindLinkedNodesByRelativePath(node.NodeID);

                // Any existing linked group for this path blocks the task.
                if (currentHierarchyNodes.Count == 0)
                {
                    result = new LinkedNodes();
                    result.Add(node);
                    // Local-to-remote becomes AddFileInRemoteSystem, any other direction
                    // AddFileInLocalSystem.
                    result.SyncTaskType = node.IsActionFromLocalToRemote ? SyncTaskType.AddFileInRemoteSystem : SyncTaskType.AddFileInLocalSystem;
                    priority = this.GetPriority();
                    strategy = this.GetStrategy();
                    return result;
                }
            }
            
            return null;
        }
    }
}
