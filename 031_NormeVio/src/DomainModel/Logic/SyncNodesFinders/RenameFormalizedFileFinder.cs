/*
 * Selects remote file renames whose first node has remote metadata flagged IsFormalizedFile. These
 * are routed to RenameFormalizedFileStrategy with priority 440.
 */
using System.Collections.Generic;
using NormeVio.Common;
using NormeVio.DomainModel.Contracts;
using NormeVio.DomainModel.Logic.SyncTaskExecutors;
using NormeVio.DomainModel.Models;

namespace NormeVio.DomainModel.Logic.SyncNodesFinders
{
	public class RenameFormalizedFileFinder : ISyncNodesFinder
	{
		#region ISyncNodesFinder interface members

		public int GetPriority()
		{
			return 440;
		}

		public BaseSyncStrategy GetStrategy()
		{
			return new RenameFormalizedFileStrategy();
		}

		public LinkedNodes FindSyncNodes(TORVOVIADiskAccountInfo accountSettings, LSRTree tree, ref BaseSyncStrategy strategy, ref int priority, List<string> nodeIDsOfHighPriorityTasks)
		{
			// The null test on the remote metadata comes before IsFormalizedFile, so nodes without
			// a remote side are skipped rather than dereferenced.
			var result = tree.GetLinkedNodesByPredicate(c =>
										c.SyncTaskType == SyncTaskType.RenameFileInRemoteSystem &&
										!c.NeedToBeDisconnected &&
										c.Nodes.Count == 2 && c.Nodes[0].SyncTaskExecutor == null && c.Nodes[1].SyncTaskExecutor == null &&
										!c.Nodes[0].IsBrokenNode && !c.Nodes[1].IsBrokenNode &&
										(c.Nodes[0][LSRNodeType.Remote] != null && c.Nodes[0][LSRNodeType.Remote].IsFormalizedFile), nodeIDsOfHighPriorityTasks);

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
