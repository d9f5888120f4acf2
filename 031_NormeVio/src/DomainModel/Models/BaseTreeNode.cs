/*
 * Minimal tree node with an identifier, a parent identifier and attached data, all virtual so
 * subclasses can derive them.
 */
namespace NormeVio.DomainModel.Models
{
    public class BaseTreeNode
    {
        public virtual string NodeID { get; set; }

        public virtual string ParentNodeID { get; set; }

        public virtual object Data { get; set; }

        public BaseTreeNode()
        { }
    }
}
