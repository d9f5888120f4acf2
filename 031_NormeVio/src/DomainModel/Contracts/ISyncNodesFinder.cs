/*
 * Contract for a finder that picks LSRTree nodes to sync, returning its strategy and priority
 * through ref parameters.
 */
using System.Collections.Generic;
using NormeVio.Common;
using NormeVio.DomainModel.Logic;
using NormeVio.DomainModel.Models;

namespace NormeVio.DomainModel.Contracts
{
    interface ISyncNodesFinder
    {
        LinkedNodes FindSyncNodes(TORVOVIADiskAccountInfo accountSettings,
            LSRTree tree, ref BaseSyncStrategy strategy, ref int priority, List<string> nodeIDsOfHighPriorityTasks);

        int GetPriority();

        BaseSyncStrategy GetStrategy();
    }
}
