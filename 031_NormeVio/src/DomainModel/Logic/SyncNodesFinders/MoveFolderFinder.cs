/*
 * Finds folder move tasks in either direction and hands them out with priority value 640 and the
 * move/rename strategy. It takes the tree's first linked pair of exactly two nodes that have no
 * executor, are not broken and are not marked for disconnection. It returns the pair unless it is
 * grabbed, and sets the caller's priority and strategy only in that case.
 */
using System.Collections.Generic;
using NormeVio.Common;
using NormeVio.DomainModel.Logic.SyncTaskExecutors;
using NormeVio.DomainModel.Models;
using NormeVio.DomainModel.Contracts;

namespace NormeVio.DomainModel.Logic.SyncNodesFinders
{
    public class MoveFolderFinder : ISyncNodesFinder
    {
        public int GetPriority()
        {
            return 640;
        }

        public BaseSyncStrategy GetStrategy()
        {
            return new MoveRenameSyncStrategy();
        }

        public LinkedNodes FindSyncNodes(TORVOVIADiskAccountInfo accountSettings, LSRTree tree, ref BaseSyncStrategy strategy, ref int priority, List<string> nodeIDsOfHighPriorityTasks)
        {
            LinkedNodes linkedNodes =  tree.GetLinkedNodesByPredicate(c =>
                    (c.SyncTaskType == SyncTaskType.MoveFolderInLocalSystem || c.SyncTaskType == SyncTaskType.MoveFolderInRemoteSystem)
                    && !c.NeedToBeDisconnected
                    && c.Nodes.Count == 2
                    && c.Nodes[0].SyncTaskExecutor == null
                    && c.Nodes[1].SyncTaskExecutor == null
                    && !c.Nodes[0].IsBrokenNode
                    && !c.Nodes[1].IsBrokenNode
                    , nodeIDsOfHighPriorityTasks);
            
            // Moves are not limited by an exceeded quota here, unlike copies in the copy finder.
            if (linkedNodes != null && !SyncTaskExecutor.CheckAreGrabbedLinkedNodes(tree, linkedNodes))
            {
                priority = GetPriority();
                strategy = GetStrategy();
                return linkedNodes;
            }

            return null;
        }

    }
}
