/*
 * Records one synchronization conflict: its type, the tree nodes involved and whether it has been
 * resolved.
 */
using System.Collections.Generic;

namespace NormeVio.DomainModel.Models
{
    public class SyncConflict
    {
        public ConflictType ConflictType;
        public List<LSRTreeNode> ConflictedNodes = new List<LSRTreeNode>();
        public bool IsResolved;

        public SyncConflict()
        {
        }

        public SyncConflict(ConflictType conflictType)
        {
            ConflictType = conflictType;
        }

        public SyncConflict(ConflictType conflictType, List<LSRTreeNode> conflictedNodes)
        {
            ConflictType = conflictType;
            // Stores the caller's list itself in place of the empty default, so a null argument
            // leaves ConflictedNodes null.
            ConflictedNodes = conflictedNodes;
        }
    }
}
