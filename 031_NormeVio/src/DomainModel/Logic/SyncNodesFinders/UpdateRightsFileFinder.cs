/*
 * Picks one file node that needs a rights update and hands it out alone as an UpdateRightsOfFile
 * task, with priority value 410 and the rights-update strategy.
 */
using System.Collections.Generic;
using NormeVio.Common;
using NormeVio.DomainModel.Logic.SyncTaskExecutors;
using NormeVio.DomainModel.Models;
using NormeVio.DomainModel.Contracts;

namespace NormeVio.DomainModel.Logic.SyncNodesFinders
{
    public class UpdateRightsFileFinder : ISyncNodesFinder
    {
        public int GetPriority()
        {
            return 410;
        }

        public BaseSyncStrategy GetStrategy()
        {
            return new UpdateRightsSyncStrategy();
        }

        public LinkedNodes FindSyncNodes(TORVOVIADiskAccountInfo accountSettings, LSRTree tree, ref BaseSyncStrategy strategy, ref int priority, List<string> nodeIDsOfHighPriorityTasks)
        {
            LinkedNodes linkedNodes = null;
            // Folder nodes are excluded, and so is any node that already has an executor.
            LSRTreeNode tmpNode = tree.GetNodeByPredicate(c => c.NeedToUpdateRights 
                && c.SyncTaskExecutor == null 
                && !c.IsFolderNode, nodeIDsOfHighPriorityTasks);

            if (tmpNode != null)
            {
                linkedNodes = new LinkedNodes();
                linkedNodes.Add(tmpNode);
                linkedNodes.SyncTaskType = SyncTaskType.UpdateRightsOfFile;
                priority = GetPriority();
                strategy = GetStrategy();
                return linkedNodes;
            }

            return null;
        }
    }
}
