/*
 * Finds one folder node whose rights need updating and that has no sync task executor yet, and
 * wraps it as a single-node UpdateRightsOfFolder sync unit, reporting priority 700 and an
 * UpdateRightsSyncStrategy through the ref parameters.
 */
using NormeVio.Common;
using NormeVio.DomainModel.Contracts;
using NormeVio.DomainModel.Logic.SyncTaskExecutors;
using NormeVio.DomainModel.Models;
using System.Collections.Generic;

namespace NormeVio.DomainModel.Logic.SyncNodesFinders
{
	public class UpdateRightsFolderFinder : ISyncNodesFinder
	{

		public int GetPriority()
		{
			return 700;
		}

		public BaseSyncStrategy GetStrategy()
		{
			return new UpdateRightsSyncStrategy();
		}

		public LinkedNodes FindSyncNodes(TORVOVIADiskAccountInfo accountSettings, LSRTree tree, ref BaseSyncStrategy strategy, ref int priority, List<string> nodeIDsOfHighPriorityTasks)
		{
			LinkedNodes linkedNodes = null;
			LSRTreeNode node = tree.GetNodeByPredicate(c => c.NeedToUpdateRights && c.SyncTaskExecutor == null &&  c.IsFolderNode, nodeIDsOfHighPriorityTasks);
			// When no node matches, null is returned and the caller's strategy and priority stay
			// unchanged.
			if (node != null)
			{
				linkedNodes = new LinkedNodes();
				linkedNodes.Add(node);
				linkedNodes.SyncTaskType = SyncTaskType.UpdateRightsOfFolder;
				priority = GetPriority();
				strategy = GetStrategy();
			}
			return linkedNodes;
		}
	}
}
