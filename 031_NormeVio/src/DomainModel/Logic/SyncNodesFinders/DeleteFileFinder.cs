/*
 * Finder for file-delete tasks in an LSRTree, with priority 200 and a single-node strategy. It
 * asks the tree for a delete-file node that has no executor yet, passing along the high-priority
 * node IDs. It returns that node only when no other nodes are linked to it by the same relative
 * path. The node's direction then picks a remote or local delete.
 */
using NormeVio.Common;
using NormeVio.DomainModel.Contracts;
using NormeVio.DomainModel.Logic.SyncTaskExecutors;
using NormeVio.DomainModel.Models;

namespace NormeVio.DomainModel.Logic.SyncNodesFinders
{
    public class DeleteFileFinder : NormeVio.DomainModel.Contracts.ISyncNodesFinder
    {
        public int GetPriority()
        {
            return 200;
        }

        public BaseSyncStrategy GetStrategy()
        {
            return new SingleNodeSyncStrategy();
        }

        public LinkedNodes FindSyncNodes(TORVOVIADiskAccountInfo accountSettings, LSRTree tree, ref BaseSyncStrategy strategy, ref int priority, System.Collections.Generic.List<string> nodeIDsOfHighPriorityTasks)
        {
            LinkedNodes linkedNodes = null;
            LSRTreeNode nodeToDeleteFile = tree.GetNodeByPredicate((LSRTreeNode c) =>
                c.IsDeleteFileTask
                && c.SyncTaskExecutor == null, nodeIDsOfHighPriorityTasks);

            if (nodeToDeleteFile != null)
            {
                var linkedNodesWithTheSameRelativePath = tree.FindLinkedNodesByRelativePath(nodeToDeleteFile.NodeID);
                // Any node that shares the path makes the method return null, even though a
                // matching node was found.
                if (linkedNodesWithTheSameRelativePath.Count == 0)
                {
                    linkedNodes = new LinkedNodes();
                    linkedNodes.Add(nodeToDeleteFile);
                    linkedNodes.SyncTaskType = nodeToDeleteFile.IsActionFromLocalToRemote
                                                   ? SyncTaskType.DeleteFileInRemoteSystem
                                                   : SyncTaskType.DeleteFileInLocalSystem;

                    // priority and strategy are written only on success; when null is returned
                    // they keep the caller's values.
                    priority = GetPriority();
                    strategy = GetStrategy();
                    return linkedNodes;
                }
            }
            return null;
        }
    }
}
