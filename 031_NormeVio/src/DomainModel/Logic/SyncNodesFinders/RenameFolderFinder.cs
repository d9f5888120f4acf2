/*
 * Picks an idle, unbroken two-node folder rename in either direction. Its priority 640 and a
 * MoveRenameSyncStrategy are set only when a match is found.
 */
using System.Collections.Generic;
using NormeVio.Common;
using NormeVio.DomainModel.Contracts;
using NormeVio.DomainModel.Logic.SyncTaskExecutors;
using NormeVio.DomainModel.Models;

namespace NormeVio.DomainModel.Logic.SyncNodesFinders
{
	public class RenameFolderFinder : ISyncNodesFinder
	{
		#region ISyncNodesFinder interface members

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
			var result = tree.GetLinkedNodesByPredicate(c =>
										(c.SyncTaskType == SyncTaskType.RenameFolderInLocalSystem || c.SyncTaskType == SyncTaskType.RenameFolderInRemoteSystem) &&
										!c.NeedToBeDisconnected &&
										c.Nodes.Count == 2 && c.Nodes[0].SyncTaskExecutor == null && c.Nodes[1].SyncTaskExecutor == null &&
										!c.Nodes[0].IsBrokenNode && !c.Nodes[1].IsBrokenNode, nodeIDsOfHighPriorityTasks);

			// A match is also dropped when CheckAreGrabbedLinkedNodes reports it grabbed. In that
			// case null is returned and the ref values are untouched.
			if (result != null && !SyncTaskExecutor.CheckAreGrabbedLinkedNodes(tree, result))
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
