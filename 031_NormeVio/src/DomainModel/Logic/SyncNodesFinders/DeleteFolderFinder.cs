/*
 * Picks one delete-folder node that has no executor yet and, when it is free to act on, wraps it
 * as a one-node task with the delete-folder strategy. The task type follows the node's direction:
 * a delete in the remote system for local-to-remote actions, and a delete in the local system
 * otherwise.
 */
using System.Collections.Generic;
using NormeVio.Common;
using NormeVio.DomainModel.Contracts;
using NormeVio.DomainModel.Logic.SyncTaskExecutors;
using NormeVio.DomainModel.Models;

namespace NormeVio.DomainModel.Logic.SyncNodesFinders
{
    public class DeleteFolderFinder : ISyncNodesFinder
    {
        public int GetPriority()
        {
            return 200;
        }


        public BaseSyncStrategy GetStrategy()
        {
            return new DeleteFolderSyncStrategy();
        }


        public LinkedNodes FindSyncNodes(TORVOVIADiskAccountInfo accountSettings, 
                                         LSRTree tree, 
                                         ref BaseSyncStrategy strategy, 
                                         ref int priority,
                                         List<string> nodeIDsOfHighPriorityTasks)
        {
            LinkedNodes outputNodes = null;

            LSRTreeNode node = tree.GetNodeByPredicate(c => c.IsDeleteFolderTask && c.SyncTaskExecutor == null, nodeIDsOfHighPriorityTasks);

            if (node != null )
            {
                // Null is returned when the contains-relative-path lookup finds any node for this
                // ID, or when CheckIsGrabbedNode reports the node as grabbed.
                if (tree.FindLinkedNodesContainsRelativePath (node.NodeID).Count == 0
                    && !SyncTaskExecutor.CheckIsGrabbedNode(tree , node  ))
                {
                    outputNodes = new LinkedNodes();
                    outputNodes.Add(node);

                    outputNodes.SyncTaskType = node.IsActionFromLocalToRemote ? SyncTaskType.DeleteFolderInRemoteSystem
                                                                              : SyncTaskType.DeleteFolderInLocalSystem;

                    // Priority and strategy are written only on this success path; on a null
                    // result the caller's ref values stay unchanged.
                    priority = GetPriority();
                    strategy = GetStrategy();

                    return outputNodes;
                }
            }
            return null;
        }
    }
}
