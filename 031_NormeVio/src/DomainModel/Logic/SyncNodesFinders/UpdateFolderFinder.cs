/*
 * Picks at most one pending update-folder task from the tree and wraps it as a single-node sync
 * task with priority 500. A node qualifies when no executor is attached to it, and under an
 * exceeded quota only when its action runs from remote to local. Unlike the add-file finder, it
 * also skips a node that SyncTaskExecutor.CheckIsGrabbedNode reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NormeVio.DomainModel.Models;
using NormeVio.DomainModel.Logic.SyncTaskExecutors;

namespace NormeVio.DomainModel.Logic.SyncNodesFinders
{
    /// <summary>
    /// Contains method for getting update folder task from lsrTree
    /// </summary>
    public class UpdateFolderFinder : Contracts.ISyncNodesFinder
    {
        public int GetPriority()
        {
            return 500;
        }

        public Contracts.BaseSyncStrategy GetStrategy()
        {
            return new SingleNodeSyncStrategy();
        }

        public LinkedNodes FindSyncNodes(NormeVio.Common.TORVOVIADiskAccountInfo accountSettings, LSRTree tree, ref Contracts.BaseSyncStrategy strategy, ref int priority, List<String> nodeIDsOfHighPriorityTasks)
        {
            LinkedNodes result = null;
            LSRTreeNode node = null;

            // Если квота исчерпана мы разрешаем только закачку
            if (accountSettings.IsQuotaExceeded)
            {
                node = tree.GetNodeByPredicate(c => c.IsUpdateFolderTask && c.SyncTaskExecutor == null && c.IsActionFromRemoteToLocal, nodeIDsOfHighPriorityTasks);
            }
            else
            {
                node = tree.GetNodeByPredicate(c => c.IsUpdateFolderTask && c.SyncTaskExecutor == null, nodeIDsOfHighPriorityTasks);
            }
            if (node != null)
            {
                List<LinkedNodes> currentHierarchyNodes = tree.FindLinkedNodesByRelativePath(node.NodeID);

                // Both checks must pass, no existing linked group for the path and no grab on the
                // node; otherwise null is returned and the ref arguments keep their values.
                if ((currentHierarchyNodes.Count == 0)
                    && (!SyncTaskExecutor.CheckIsGrabbedNode(tree, node)))
                {
                    result = new LinkedNodes();
                    result.Add(node);
                    // Local-to-remote maps to the local-to-remote folder upload, and every other
                    // direction maps to the remote-to-local one.
                    result.SyncTaskType = node.IsActionFromLocalToRemote ? SyncTaskType.UploadFolderFromLocalIntoRemoteSystem : SyncTaskType.UploadFolderFromRemoteIntoLocalSystem;
                    priority = this.GetPriority();
                    strategy = this.GetStrategy();
                    return result;
                }
            }
        
            return null;
        }
    }
}
