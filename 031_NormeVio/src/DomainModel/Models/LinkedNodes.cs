using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace NormeVio.DomainModel.Models
{
    /// <summary>
    /// Linked (with common parent node) nodes.
    /// </summary>
    public class LinkedNodes : IEnumerable
    {
        #region variables 
        /// <summary>
        /// Order matters: EqualsByContent compares nodes position by position, so the same nodes
        /// added in a different order count as different.
        /// </summary>
        public List<LSRTreeNode> Nodes = new List<LSRTreeNode>();

        /// <summary>
        /// Type of the task which is completed in the selected source of synchronization
        /// </summary>
        public SyncTaskType SyncTaskType;

        /// <summary>
        /// The node which must be disconnected from view node
        /// </summary>
        public bool NeedToBeDisconnected;

       
        #endregion

        #region manage nodes
        /// <summary>
        /// No check for null or duplicates; whatever is added is counted and enumerated.
        /// </summary>
        public void Add(LSRTreeNode item)
        {
            Nodes.Add(item);
        }

        /// <summary>
        /// Gets total count of nodes
        /// </summary>
        public int Count
        {
            get
            {
                return Nodes.Count;
            }
        }

        /// <summary>
        /// Gets nodes by index 
        /// </summary>    
        public LSRTreeNode this[int key]
        {
            get
            {
                return this.Nodes[key];
            }
            set
            {
                this.Nodes[key] = value;
            }
        }

        /// <summary>
        /// Gets items enumerator
        /// </summary>        
        public IEnumerator GetEnumerator()
        {
            return this.Nodes.GetEnumerator();
        }

        public override string ToString()
        {
            // Output starts with the task type and puts each node on its own line, ending with a
            // trailing newline.
            StringBuilder strBuilder = new StringBuilder(string.Format("SyncTaskType ({0}):", this.SyncTaskType));
            foreach (LSRTreeNode item in Nodes)
            {
                strBuilder.Append(Environment.NewLine + item.ToString());                
            }
            strBuilder.Append(Environment.NewLine);
            return strBuilder.ToString();
        }

        /// <summary>
        /// Comparison by NodeId of nodes
        /// </summary>   
        public static bool EqualsByContent(LinkedNodes linkedNodes1, LinkedNodes linkedNodes2)
        {
            // Lists of different length or task type are unequal at once; otherwise each pair at
            // the same index must share its NodeID. Both arguments must be non-null.
            if (linkedNodes1.Count == linkedNodes2.Count && linkedNodes1.SyncTaskType == linkedNodes2.SyncTaskType)
            {
                for (int i = 0; i < linkedNodes1.Count; i++)
                {
                    LSRTreeNode lsrNode1 = linkedNodes1[i];
                    LSRTreeNode lsrNode2 = linkedNodes2[i];
                    if (lsrNode1.NodeID != lsrNode2.NodeID)
                        return false;
                }
            }
            else
            {
                return false;
            }

            // Two empty lists with the same task type are equal.
            return true;
        }  
        #endregion
    }
}
