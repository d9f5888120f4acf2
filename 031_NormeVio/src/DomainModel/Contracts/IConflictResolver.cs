/*
 * Contract for finding sync conflicts in an LSRTree and resolving a given list of them.
 */
using System.Collections.Generic;
using NormeVio.DomainModel.Logic;
using NormeVio.DomainModel.Models;

namespace NormeVio.DomainModel.Contracts
{
    public interface IConflictResolver
    {
        void ResolveConflicts(LSRTree tree, List<SyncConflict> conflicts);

        List<SyncConflict> FindConflicts(LSRTree tree);
    }
}
