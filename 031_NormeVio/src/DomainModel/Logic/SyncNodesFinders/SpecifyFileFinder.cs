/*
 * Offers a SpecifyFile task at priority 420 for the first tree node that is flagged as needing
 * specification, is not a folder and has no executor yet, wrapping that single node in a
 * LinkedNodes. The ref priority and strategy are set only when such a node is found; otherwise the
 * method returns null and leaves them unchanged.
 */
using System.Collections.Generic;
using NormeVio.DomainModel.Contracts;
using NormeVio.DomainModel.Models;
using NormeVio.DomainModel.Logic.SyncTaskExecutors;
using NormeVio.Common;

namespace NormeVio.DomainModel.Logic.SyncNodesFinders {
    public class SpecifyFileFinder : ISyncNodesFinder {
        public int GetPriority() {
            return 420;
        }

        public BaseSyncStrategy GetStrategy() {
            return new FileSpecifierSyncStrategy();
        }

        public LinkedNodes FindSyncNodes(TORVOVIADiskAccountInfo accountSettings, LSRTree tree, ref BaseSyncStrategy strategy, ref int priority, List<string> nodeIDsOfHighPriorityTasks) {
            LinkedNodes result = null;

            LSRTreeNode node = tree.GetNodeByPredicate(c => c.IsNeededToBeSpecified && c.SyncTaskExecutor == null && !c.IsFolderNode, nodeIDsOfHighPriorityTasks);
            if (node != null) {
                result = new LinkedNodes();
                result.Add(node);
                result.SyncTaskType = NormeVio.DomainModel.Models.SyncTaskType.SpecifyFile;
                priority = GetPriority();
                strategy = GetStrategy();
                return result;
            }
            return null;
        }
    }
}
