/*
 * Finds file rename tasks and hands them out with priority value 440 and the move/rename strategy,
 * the same strategy the folder move finder returns.
 */
using System.Collections.Generic;
using NormeVio.Common;
using NormeVio.DomainModel.Logic.SyncTaskExecutors;
using NormeVio.DomainModel.Models;
using NormeVio.DomainModel.Contracts;

namespace NormeVio.DomainModel.Logic.SyncNodesFinders
{
    public class RenameFileFinder : ISyncNodesFinder
    {
        public int GetPriority()
        {
            return 440;
        }

        public BaseSyncStrategy GetStrategy()
        {
            return new MoveRenameSyncStrategy();
        }


        public LinkedNodes FindSyncNodes(TORVOVIADiskAccountInfo accountSettings, LSRTree tree, ref BaseSyncStrategy strategy, ref int priority, List<string> nodeIDsOfHighPriorityTasks)
        {
            // Local renames always qualify, but remote renames qualify only when the first node
            // has a remote side and that side is not a formalized file. Both nodes must also be
            // free of executors, unbroken and not marked for disconnection.
            LinkedNodes linkedNodes = tree.GetLinkedNodesByPredicate(c =>
                ((c.SyncTaskType == SyncTaskType.RenameFileInLocalSystem)
                    || (c.SyncTaskType == SyncTaskType.RenameFileInRemoteSystem
                    && c.Nodes[0][LSRNodeType.Remote] != null 
                    && !c.Nodes[0][LSRNodeType.Remote].IsFormalizedFile))
                && !c.NeedToBeDisconnected
                && c.Nodes.Count == 2
                && c.Nodes[0].SyncTaskExecutor == null
                && c.Nodes[1].SyncTaskExecutor == null
                && !c.Nodes[0].IsBrokenNode
                && !c.Nodes[1].IsBrokenNode
                , nodeIDsOfHighPriorityTasks);
            // Any match is returned directly; this finder makes no grabbed-node check before
            // setting priority and strategy.
            if (linkedNodes != null)
            {
                priority = GetPriority();
                strategy = GetStrategy();
                return linkedNodes;
            }

            return null;
        }

    }
}
