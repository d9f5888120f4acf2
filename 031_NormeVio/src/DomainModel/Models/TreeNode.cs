using System;
using System.Collections.Generic;

using NormeVio.DomainModel.Logic;

namespace NormeVio.DomainModel.Models
{
    public class TreeNode : BaseTreeNode
    {
        public bool IsMainRoot;
        
        /// <summary>
        /// Nested-set indexes filled by MakeIndexes. A node lies in another node's subtree exactly
        /// when its lft falls between that node's lft and rgt.
        /// </summary>
        public int lft;

        public int rgt;

        public List<TreeNode> ChildrenNodes;
        
        /// <summary>
        /// Set by AddChildNode. ParentNodeID is not updated there.
        /// </summary>
        public TreeNode Parent;


        public TreeNode()
        {
            ChildrenNodes = new List<TreeNode>();
        }

        public TreeNode(string nodeID, Object data)
        {
            this.NodeID = nodeID;
            this.Data = data;
            ChildrenNodes = new List<TreeNode>();
        }

        public TreeNode(string nodeID, string parentNodeID, Object data)
        {
            this.NodeID = nodeID;
            this.ParentNodeID = parentNodeID;
            this.Data = data;
            ChildrenNodes = new List<TreeNode>();
        }

        public virtual void AddChildNode(TreeNode child)
        {
            this.ChildrenNodes.Add(child);
            child.Parent = this;
        }

        /// <summary>
        /// Depth-first, parent before children. The first matching node is returned.
        /// </summary>
        public TreeNode FindByID(string nodeID)
        {
            if (this.NodeID == nodeID) { return this; }

            if (this.ChildrenCount == 0) {return null;}

            TreeNode foundNode = null;
            foreach(var temp in ChildrenNodes)
            {
                foundNode = temp.FindByID(nodeID);
                if (foundNode != null){ break;}
            }

            return foundNode;
        }

        public Int32 ChildrenCount
        {
            get { return ChildrenNodes.Count; }
        }

        /// <summary>
        /// Рекурсивный обход узлов дерева с выполнением действия типа <see cref="BaseVisitor"/>
        /// </summary>
        public void MakeVisit(BaseVisitor someVisitor, ref Int32 level, TreeNode startVisitNode)
        {
            // The visitor always receives null as the start node here, whatever startVisitNode was
            // passed.
            someVisitor.BeforeVisitNode(this, level, null);
            level++;

            if (this.ChildrenCount > 0)
            {
                // копия списка children, чтобы была возможность более эффективной синхронизации
                // например, если в обработке мы будем перемещать файлы или удалять их, то в мастерском дереве children
                // уже будут другие. В результате синхронизация будет идти как будто без изменений - плохо
                // а на копии списка children ничего перемещаться и удаляться не будет, поэтому, на этапе последующей
                // синхронизации мы получим корректное поведение
                List<TreeNode> nodesCopy = new List<TreeNode>(this.ChildrenNodes);

                foreach (var tempNode in nodesCopy)
                {
                    tempNode.MakeVisit(someVisitor, ref level, startVisitNode);
                }
            }

            level--;
            someVisitor.AfterVisitNode(this, level, null);
        }

        /// <summary>
        /// Example: a root with two leaf children, starting at 1, gives root lft 1, children 2–3
        /// and 4–5, and root rgt 6. Number ends two per node past its start.
        /// </summary>
        public void MakeIndexes(ref Int32 Number)
        {
            lft = Number;
            Number++;

            if (this.ChildrenCount != 0)
            {
                foreach (var tempNode in ChildrenNodes)
                {
                    tempNode.MakeIndexes(ref Number);
                }
            }

            rgt = Number;
            Number++;
        }
    }
}
