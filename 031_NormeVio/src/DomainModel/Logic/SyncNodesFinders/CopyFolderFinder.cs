/*
 * Finds folder copy tasks and hands them out with priority value 650 and a copy strategy. It asks
 * the tree for a linked pair of exactly two nodes where neither is executing or broken and the
 * pair is not marked to be disconnected. It returns that pair unless it is grabbed. Only then does
 * it write priority and strategy to the caller's ref arguments; otherwise they stay untouched and
 * null is returned.
 */
using System.Collections.Generic;
using NormeVio.Common;
using NormeVio.DomainModel.Logic.SyncTaskExecutors;
using NormeVio.DomainModel.Models;
using NormeVio.DomainModel.Contracts;

namespace NormeVio.DomainModel.Logic.SyncNodesFinders
{
    public class CopyFolderFinder : ISyncNodesFinder
    {
        public int GetPriority()
        {
            return 650;
        }

        public BaseSyncStrategy GetStrategy()
        {
            return new CopySyncStrategy();
        }

        public LinkedNodes FindSyncNodes(TORVOVIADiskAccountInfo accountSettings, LSRTree tree, ref BaseSyncStrategy strategy, ref int priority, List<string> nodeIDsOfHighPriorityTasks)
        {
            LinkedNodes linkedNodes = null;
            // When the account's quota is exceeded, only copies into the local system are
            // considered; copies into the remote system wait until the quota allows them.
            if (accountSettings.IsQuotaExceeded)
            {
                linkedNodes = tree.GetLinkedNodesByPredicate(c => c.SyncTaskType == SyncTaskType.CopyFolderInLocalSystem
                        && !c.NeedToBeDisconnected
                        && c.Nodes.Count == 2
                        && c.Nodes[0].SyncTaskExecutor == null
                        && c.Nodes[1].SyncTaskExecutor == null
                        && !c.Nodes[0].IsBrokenNode
                        && !c.Nodes[1].IsBrokenNode
                        , nodeIDsOfHighPriorityTasks);
            }
            else
            {
                linkedNodes = tree.GetLinkedNodesByPredicate(c =>
                   (c.SyncTaskType == SyncTaskType.CopyFolderInLocalSystem || c.SyncTaskType == SyncTaskType.CopyFolderInRemoteSystem)
                   && !c.NeedToBeDisconnected
                   && c.Nodes.Count == 2
                   && c.Nodes[0].SyncTaskExecutor == null
                   && c.Nodes[1].SyncTaskExecutor == null
                   && !c.Nodes[0].IsBrokenNode
                   && !c.Nodes[1].IsBrokenNode
                   , nodeIDsOfHighPriorityTasks);
            }
            // If the found pair is already grabbed, no other candidate is tried; the caller gets
            // null this round.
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
