/*
 * Finder for file-update tasks in an LSRTree, with priority 300 and a single-node strategy. It
 * asks the tree for an update-file node that has no executor yet, passing along the high-priority
 * node IDs. It returns that node only when no other nodes share its relative path. The upload task
 * type is chosen by the node's direction.
 */
using NormeVio.Common;
using NormeVio.DomainModel.Contracts;
using NormeVio.DomainModel.Logic.SyncTaskExecutors;
using NormeVio.DomainModel.Models;

namespace NormeVio.DomainModel.Logic.SyncNodesFinders
{
    public class UpdateFileFinder : ISyncNodesFinder
    {
        public int GetPriority()
        {
            return 300;
        }

        public BaseSyncStrategy GetStrategy()
        {
            return new SingleNodeSyncStrategy();
        }

        public LinkedNodes FindSyncNodes(TORVOVIADiskAccountInfo accountSettings, LSRTree tree, ref BaseSyncStrategy strategy, ref int priority, System.Collections.Generic.List<string> nodeIDsOfHighPriorityTasks)
        {
            LinkedNodes linkedNodes = null;
            LSRTreeNode nodeToUpdateFile = null;
            // When the account quota is exceeded, the search is limited to nodes with
            // IsActionFromRemoteToLocal set; otherwise a node of either direction qualifies.
            if (accountSettings.IsQuotaExceeded)
            {
                nodeToUpdateFile = tree.GetNodeByPredicate((LSRTreeNode c) =>
                    c.IsUpdateFileTask && c.SyncTaskExecutor == null
                        && c.IsActionFromRemoteToLocal, nodeIDsOfHighPriorityTasks);
            }
            else
            {
                nodeToUpdateFile = tree.GetNodeByPredicate((LSRTreeNode c) =>
                    c.IsUpdateFileTask && c.SyncTaskExecutor == null, nodeIDsOfHighPriorityTasks);
            }

            if (nodeToUpdateFile != null)
            {
                var linkedNodesWithTheSameRelativePath = tree.FindLinkedNodesByRelativePath(nodeToUpdateFile.NodeID);
                // Any node linked by the same relative path makes the method return null, so the
                // found node is not handed out while those exist.
                if (linkedNodesWithTheSameRelativePath.Count == 0)
                {
                    linkedNodes = new LinkedNodes();
                    linkedNodes.Add(nodeToUpdateFile);
                    // A node whose IsActionFromLocalToRemote is false gets
                    // UploadFileFromRemoteIntoLocalSystem.
                    linkedNodes.SyncTaskType = nodeToUpdateFile.IsActionFromLocalToRemote
                                                   ? SyncTaskType.UploadFileFromLocalIntoRemoteSystem
                                                   : SyncTaskType.UploadFileFromRemoteIntoLocalSystem;

                    // priority and strategy are set only on this path; on null the caller's values
                    // stay untouched.
                    priority = GetPriority();
                    strategy = GetStrategy();
                    return linkedNodes;
                }
            }
            return null;
        }
    }
}
