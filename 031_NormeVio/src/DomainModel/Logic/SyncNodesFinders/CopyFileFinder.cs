/*
 * Finds a pending two-node copy task whose nodes are idle and not broken. On a match it reports
 * priority 450 and a CopySyncStrategy through the ref parameters and returns the nodes. On no
 * match it returns null and leaves strategy and priority as they were, so the caller can go on to
 * other finders.
 */
using System.Collections.Generic;
using NormeVio.Common;
using NormeVio.DomainModel.Contracts;
using NormeVio.DomainModel.Logic.SyncTaskExecutors;
using NormeVio.DomainModel.Models;

namespace NormeVio.DomainModel.Logic.SyncNodesFinders
{
    public class CopyFileFinder : ISyncNodesFinder
    {
        #region ISyncNodesFinder interface members

        public int GetPriority()
        {
            return 450;
        }

        public BaseSyncStrategy GetStrategy()
        {
            return new CopySyncStrategy();
        }

        public LinkedNodes FindSyncNodes(TORVOVIADiskAccountInfo accountSettings, LSRTree tree, ref BaseSyncStrategy strategy, ref int priority, List<string> nodeIDsOfHighPriorityTasks)
        {
            LinkedNodes result = null;
            // While the account quota is exceeded, only CopyFileInLocalSystem tasks are picked and
            // remote copies wait. Otherwise both kinds qualify.
            if (accountSettings.IsQuotaExceeded)
            {
                // Both nodes must have no executor yet and must not be broken, and the pair must
                // not be marked for disconnection. The high-priority ID list is forwarded to the
                // tree lookup unchanged.
                result = tree.GetLinkedNodesByPredicate(c =>
                                            c.SyncTaskType == SyncTaskType.CopyFileInLocalSystem &&
                                            !c.NeedToBeDisconnected &&
                                            c.Nodes.Count == 2 && c.Nodes[0].SyncTaskExecutor == null && c.Nodes[1].SyncTaskExecutor == null &&
                                            !c.Nodes[0].IsBrokenNode && !c.Nodes[1].IsBrokenNode, nodeIDsOfHighPriorityTasks);
            }
            else
            {
                result = tree.GetLinkedNodesByPredicate(c =>
                                            (c.SyncTaskType == SyncTaskType.CopyFileInLocalSystem || c.SyncTaskType == SyncTaskType.CopyFileInRemoteSystem) &&
                                            !c.NeedToBeDisconnected &&
                                            c.Nodes.Count == 2 && c.Nodes[0].SyncTaskExecutor == null && c.Nodes[1].SyncTaskExecutor == null &&
                                            !c.Nodes[0].IsBrokenNode && !c.Nodes[1].IsBrokenNode, nodeIDsOfHighPriorityTasks);                
            }

            if (result != null)
            {
                priority = GetPriority();
                strategy = GetStrategy();
                return result;
            }

            return null;
        }

        #endregion
    }
}
