/*
 * Orders tree nodes by the length of their NodeID alone, ignoring its text.
 */
using System.Collections.Generic;
using NormeVio.DomainModel.Models;

namespace NormeVio.DomainModel.Logic
{
    public class ComparerByIDLength:IComparer<LSRTreeNode>
    {
        public ComparerByIDLength(bool desc)
        {
            OrderByDesc = desc;
        }
        
        #region IComparer<LSRTreeNode> Members

        /// <summary>
        /// Shorter IDs come first unless OrderByDesc is set. For IDs "a\b" (3 chars) and "a" (1) it
        /// returns 1, or -1 when descending. Equal lengths give 0 whatever the text, and a null
        /// node or null ID throws.
        /// </summary>
        public int Compare(LSRTreeNode x, LSRTreeNode y)
        {
            LSRTreeNode actualX = x as LSRTreeNode;
            LSRTreeNode actualY = y as LSRTreeNode;

            if (actualX.NodeID.Length > actualY.NodeID.Length)
                return OrderByDesc ? -1 : 1;
            else if (actualX.NodeID.Length < actualY.NodeID.Length)
                return OrderByDesc ? 1 : -1;
            else
                return 0;
        }

        public bool OrderByDesc
        {
            get;
            set;
        }

        #endregion
    }
}
