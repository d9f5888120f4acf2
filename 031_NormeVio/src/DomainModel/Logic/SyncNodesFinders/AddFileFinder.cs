/*
 * Picks one add-file node from the sync tree that has no executor yet and wraps it as a
 * single-node task, reporting its priority and strategy through the ref arguments. When the
 * account's quota is exceeded, only remote-to-local nodes qualify, so no task that adds a file in
 * the remote system is produced. A node is returned only when the tree finds no linked nodes for
 * its ID; otherwise the finder yields null.
 */
using System.Collections.Generic;
using NormeVio.Common;
using NormeVio.DomainModel.Contracts;
using NormeVio.DomainModel.Logic.SyncTaskExecutors;
using NormeVio.DomainModel.Models;

namespace NormeVio.DomainModel.Logic.SyncNodesFinders
{
    public class AddFileFinder : ISyncNodesFinder
    {

        public int GetPriority()
        {
            return 400;
        }

        public BaseSyncStrategy GetStrategy()
        {
            return new SingleNodeSyncStrategy();
        }
       

        public LinkedNodes FindSyncNodes(TORVOVIADiskAccountInfo accountSettings, 
                                         LSRTree tree, 
                                         ref BaseSyncStrategy strategy, 
                                         ref int priority,
                                         List<string> nodeIDsOfHighPriorityTasks)
        {
            LinkedNodes outputNodes = null;

            LSRTreeNode node = null;
            
            // With the quota exceeded, the search excludes nodes that would add a file in the
            // remote system; only nodes acting from remote to local are considered.
            if( accountSettings.IsQuotaExceeded)
            {
                node = tree.GetNodeByPredicate(c => c.IsAddFileTask
                                                 && c.SyncTaskExecutor == null
                                                 && c.IsActionFromRemoteToLocal, nodeIDsOfHighPriorityTasks);
            }
            else
            {
                node = tree.GetNodeByPredicate(c => c.IsAddFileTask
                                                 && c.SyncTaskExecutor == null, nodeIDsOfHighPriorityTasks);
            }

            if (node != null)
            {
                // If any linked node exists for this ID, null is returned rather than the next
                // candidate, and the ref arguments keep the caller's values.
                if (tree.FindLinkedNodesByRelativePath(node.NodeID).Count == 0)
                {
                    outputNodes = new LinkedNodes();
                    outputNodes.Add(node);

                    outputNodes.SyncTaskType = node.IsActionFromLocalToRemote ? SyncTaskType.AddFileInRemoteSystem
                                                                              : SyncTaskType.AddFileInLocalSystem;

                    priority = GetPriority();
                    strategy = GetStrategy();

                    return outputNodes;
                }
            }
            return null;
        }
    }
}
