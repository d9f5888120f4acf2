/*
 * Finds, in an LSRTree, linked nodes that describe a file move in the local or the remote system
 * and are ready to run. When a match exists, it reports priority 430 and a new
 * MoveRenameSyncStrategy through the ref parameters and returns the match.
 */
using NormeVio.Common;
using NormeVio.DomainModel.Contracts;
using NormeVio.DomainModel.Logic.SyncTaskExecutors;
using NormeVio.DomainModel.Models;
using System.Collections.Generic;

namespace NormeVio.DomainModel.Logic.SyncNodesFinders
{
    public class MoveFileFinder : ISyncNodesFinder
    {

        #region ISyncNodesFinder Members

        public int GetPriority()
        {
            return 430;
        }

        public BaseSyncStrategy GetStrategy()
        {
            return new MoveRenameSyncStrategy();
        }

        public LinkedNodes FindSyncNodes(TORVOVIADiskAccountInfo accountSettings, LSRTree tree, ref BaseSyncStrategy strategy, ref int priority, List<string> nodeIDsOfHighPriorityTasks)
        {
            //Ищем задачи, котоорые требуют синхронизации
            LinkedNodes linkedNodes = tree.GetLinkedNodesByPredicate(
                                                       // findPredicate:
                                                       c =>
            {
                if ((c.SyncTaskType == SyncTaskType.MoveFileInLocalSystem)
                     ||
                    (c.SyncTaskType == SyncTaskType.MoveFileInRemoteSystem))
                {
                    // Ready means: not flagged for disconnection, exactly two nodes, neither held
                    // by a SyncTaskExecutor, and neither broken.
                    return (!c.NeedToBeDisconnected && c.Nodes.Count == 2 && c.Nodes[0].SyncTaskExecutor == null && c.Nodes[1].SyncTaskExecutor == null &&
                     (!c.Nodes[0].IsBrokenNode && !c.Nodes[1].IsBrokenNode));
                }

                return false;
            },
                                                       nodeIDsOfHighPriorityTasks);

            // With no match, the ref priority and strategy are left as the caller passed them and
            // null is returned.
            if (linkedNodes != null)
            {
                priority = GetPriority();
                strategy = GetStrategy();

                return linkedNodes;
            }

            return null;

        }

        #endregion
    }
}
