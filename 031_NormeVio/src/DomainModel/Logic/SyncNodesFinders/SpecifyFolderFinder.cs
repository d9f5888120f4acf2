/*
 * Offers a SpecifyLocalFolder task at priority 800 for an existing linked-node pair that is ready
 * to run, handing it to LocalFolderSpecifierSyncStrategy. The ref priority and strategy are
 * overwritten only when a pair is returned; otherwise the result is null.
 */
using System.Collections.Generic;
using NormeVio.DomainModel.Contracts;
using NormeVio.DomainModel.Models;
using NormeVio.DomainModel.Logic.SyncTaskExecutors;
using NormeVio.Common;

namespace NormeVio.DomainModel.Logic.SyncNodesFinders {
    public class SpecifyFolderFinder : ISyncNodesFinder {
        public int GetPriority() {
            return 800;
        }

        public BaseSyncStrategy GetStrategy() {
            return new LocalFolderSpecifierSyncStrategy();
        }

        public LinkedNodes FindSyncNodes(TORVOVIADiskAccountInfo accountSettings, LSRTree tree, ref BaseSyncStrategy strategy, ref int priority, List<string> nodeIDsOfHighPriorityTasks) { 
           
            // A candidate needs exactly two non-null nodes, neither broken nor already owned by an
            // executor, and it must not be marked for disconnection; the strategy sets that mark
            // when it fails, so a failed pair is not picked again.
            var result = tree.GetLinkedNodesByPredicate(
                    c => 
                        c.SyncTaskType == SyncTaskType.SpecifyLocalFolder && 
                        c.NeedToBeDisconnected == false && 
                        c.Nodes.Count == 2 && 
                        c.Nodes[0] != null && c.Nodes[1] != null && 
                        c.Nodes[0].SyncTaskExecutor == null && c.Nodes[1].SyncTaskExecutor == null &&
                        c.Nodes[0].IsBrokenNode == false && c.Nodes[1].IsBrokenNode == false,
                    nodeIDsOfHighPriorityTasks
            );
            // Even a matching pair is skipped when CheckAreGrabbedLinkedNodes reports it as
            // grabbed.
            if (result != null && !SyncTaskExecutor.CheckAreGrabbedLinkedNodes(tree, result)) {
                result.SyncTaskType = SyncTaskType.SpecifyLocalFolder;
                priority = GetPriority();
                strategy = GetStrategy();
                return result;
            }
            return null;
        }
    }
}
