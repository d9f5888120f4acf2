/*
 * Keeps a thread-shared tree of sync nodes, where each node holds separate Local, Remote and Sync
 * metadata slots for one path. Mutators take SyncRoot, stamp LastChangeDate, and route through
 * AppendValueToNode or RemoveByID. Those calls keep DictionaryOfAllNodes, the unsynchronized-node
 * set and the running TotalSize in step. Every traversal goes through VisitAllFromSelectedNode,
 * which holds SyncRoot for the whole walk, so visitor handlers run under the lock. Byte-weighted
 * progress, a capped history of recently synchronized files and the linked-node task groups are
 * derived from the same tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NormeVio.Common;
using NormeVio.DomainModel.Models;

namespace NormeVio.DomainModel.Logic
{
    /// <summary>
    /// Tree of LSRTreeNode payloads built on TreeBuilder; the TreeNode wrappers come from the base
    /// class, and each wrapper's Data holds the LSRTreeNode.
    /// </summary>
    public class LSRTree : TreeBuilder
    {
        /// <summary>
        /// Ordered oldest first; RegisterLastSynchronizedObject appends at the end and trims from
        /// the front to at most 100 entries, and AttachLastSyncObjects replaces it wholesale.
        /// </summary>
        private List<LastSyncObject> _lastSynchronizedObjects = new List<LastSyncObject>();

        /// <summary>
        /// Причина: Проблема из-за того, что выбрасывалось исключения при поиске розетки из-за того, что в _dicOfUnsynchronizedNodes
        /// хранились элементы NULL.
        /// </summary>
        private Dictionary<string, LSRTreeNode> _dicOfUnsynchronizedNodes = new Dictionary<string, LSRTreeNode>();

        /// <summary>
        /// Sum of GetSize over the nodes: RegisterTreeNode adds to it as nodes are created, and
        /// CalcSizeParameters recomputes it from a full walk.
        /// </summary>
        public double TotalSize = 0;
        /// <summary>
        /// Written only by CalcSizeParameters; CalcPercentOfSyncCompletion compares it against
        /// TotalSize.
        /// </summary>
        public double TotalSizeOfUnsynchronizedNodes = 0;
        /// <summary>
        /// Monitor object guarding every mutation and traversal; since C# lock is reentrant,
        /// methods that already hold it may call other locking members.
        /// </summary>
        public object SyncRoot;

        /// <summary>
        /// Дата последнего изменения дерева, обновляется при любых вносимых изменениях в дерево.
        /// </summary>
        public DateTime LastChangeDate = DateTime.UtcNow;

        /// <summary>
        /// Groups of LSRTreeNode that form one sync task; the public methods below lock SyncRoot
        /// before touching it, and AttachLinkedNodes(List) swaps in a new list instance.
        /// </summary>
        public List<LinkedNodes> LinkedNodes = new List<LinkedNodes>();

        public LSRTree(string rootNodeID = "")
        {
            SyncRoot = new object();
            RootNodeID = rootNodeID;
        }

        /// <summary>
        /// Passing an existing object lets this tree share one lock with other components; null
        /// falls back to a private lock.
        /// </summary>
        public LSRTree(object syncRoot, string rootNodeID = "")
        {
            SyncRoot = syncRoot ?? new object();
            RootNodeID = rootNodeID;
        }

        public string RootNodeID { get; set; }

        /// <summary>
        /// Walks the whole tree under the lock and keeps the first node that passes every check;
        /// later nodes are still visited but skipped because result is already set.
        /// </summary>
        public LSRTreeNode GetNodeByPredicate(Predicate<LSRTreeNode> predicate, List<string> nodeIDsOfHighPriorityTasks)
        {
            LSRTreeNode result = null;

            var v = new BaseVisitor();
            v.BeforeVisitNodeHandler = (currentNode, level, startVisitNode) =>
                                           {
                                               // The main root carries no LSRTreeNode payload and
                                               // is never a candidate.
                                               if (!currentNode.IsMainRoot
                                                   && result == null)
                                               {
                                                   var LSRNode = (LSRTreeNode)currentNode.Data;
                                                   if (LSRNode != null)
                                                   {
                                                       if (nodeIDsOfHighPriorityTasks == null ||
                                                           nodeIDsOfHighPriorityTasks.Find(c => c != LSRNode.NodeID && c.StartsWith(LSRNode.NodeID)) != null)
                                                       {
                                                           if (predicate(LSRNode))
                                                           {
                                                               result = LSRNode;
                                                           }
                                                       }
                                                   }
                                               }
                                           };
            VisitAll(v);

            return result;
        }

        /// <summary>
        /// Same first-match search without the priority filter; the traversal cannot stop early, so
        /// the cost is always a full walk.
        /// </summary>
        public LSRTreeNode GetNodeByPredicate(Predicate<LSRTreeNode> predicate)
        {
            LSRTreeNode result = null;

            var v = new BaseVisitor();
            v.BeforeVisitNodeHandler = (currentNode, level, startVisitNode) =>
                                           {
                                               if (!currentNode.IsMainRoot
                                                   && result == null)
                                               {
                                                   var LSRNode = (LSRTreeNode)currentNode.Data;
                                                   if (LSRNode != null && predicate(LSRNode))
                                                   {
                                                       result = LSRNode;
                                                   }
                                               }
                                           };
            VisitAll(v);

            return result;
        }

        /// <summary>
        /// Collects every non-root node that satisfies the predicate, in visit order.
        /// </summary>
        public List<LSRTreeNode> GetAllNodesByPredicate(Predicate<LSRTreeNode> predicate)
        {
            var result = new List<LSRTreeNode>();

            var v = new BaseVisitor();
            v.BeforeVisitNodeHandler = (currentNode, level, startVisitNode) =>
                                           {
                                               if (!currentNode.IsMainRoot)
                                               {
                                                   var LSRNode = (LSRTreeNode)currentNode.Data;
                                                   if (LSRNode != null && predicate(LSRNode))
                                                   {
                                                       result.Add(LSRNode);
                                                   }
                                               }
                                           };
            VisitAll(v);

            return result;
        }

        #region Выгрузка штампов для инроссии.

        /// <summary>
        /// Every public traversal starts at ROOT and funnels into the locking override below.
        /// </summary>
        public override void VisitAll(BaseVisitor someVisitor)
        {
            VisitAllFromSelectedNode(ROOT, someVisitor);
        }

        public override void VisitAllFromSelectedNode(TreeNode node, BaseVisitor someVisitor)
        {
            // Holding the lock for the entire walk keeps the node set fixed while a visitor runs;
            // handlers that call locking methods such as CheckSynchronizationOfNode re-enter
            // without blocking.
            lock (SyncRoot)
            {
                base.VisitAllFromSelectedNode(node, someVisitor);
            }
        }

        /// <summary>
        /// Returns the metadata stored in the given slot for every node that has that slot filled;
        /// nodes with only other slots are left out.
        /// </summary>
        public List<FileSystemObjectMetaData> GetAllFileSystemObjectMetaDataByType(LSRNodeType type)
        {
            var result = new List<FileSystemObjectMetaData>();

            List<LSRTreeNode> Temp = GetAllNodesByPredicate(c => c != null && c[type] != null);
            Temp.ForEach(c => result.Add(c[type]));

            return result;
        }

        #endregion

        #region  Initialize tree nodes

        /// <summary>
        /// Wraps each metadata entry in an LSRTreeNode with that entry in the given slot; a null or
        /// empty input gives an empty list.
        /// </summary>
        private List<BaseTreeNode> ConvertToLSRNodes(List<FileSystemObjectMetaData> nodes, LSRNodeType type)
        {
            var baseTreeNodes = new List<BaseTreeNode>();

            if (nodes != null && nodes.Count > 0)
            {
                nodes.ForEach(c => baseTreeNodes.Add(new LSRTreeNode(type, c)));
            }

            return baseTreeNodes;
        }

        /// <summary>
        /// Loads a batch of metadata of one slot type into the tree.
        /// </summary>
        public void MapNodesOnTree(List<FileSystemObjectMetaData> nodes, LSRNodeType type)
        {
            lock (SyncRoot)
            {
                LastChangeDate = DateTime.UtcNow;

                // A tree that already has nodes is merged into one entry at a time, so existing
                // nodes gain the new slot; only an empty tree is built in one pass by BuildTree.
                // The foreach here needs a non-null list, while the BuildTree branch accepts null.
                if (DictionaryOfAllNodes != null
                    && DictionaryOfAllNodes.Count > 0)
                {
                    foreach (var node in nodes)
                    {
                        AppendValueToNode(node, type);
                    }
                }
                else
                {
                    var treeNodes = ConvertToLSRNodes(nodes, type);
                    BuildTree(treeNodes, RootNodeID);
                }
            }
        }

        #endregion

        #region  Change UnsynchNode collection logic

        /// <summary>
        /// Keeps the unsynchronized dictionary in step with the node's IsSynchronized state; every
        /// path that changes a slot ends by calling this.
        /// </summary>
        public void CheckSynchronizationOfNode(LSRTreeNode lsrTreeNode)
        {
            lock (SyncRoot)
            {
                if (lsrTreeNode != null)
                {
                    if (!lsrTreeNode.IsSynchronized)
                    {
                        AddUnsynchronizedNode(lsrTreeNode);
                    }
                    else
                    {
                        RemoveUnsynchronizedNode(lsrTreeNode.NodeID);
                    }
                }
            }
        }

        /// <summary>
        /// Has no lock of its own and relies on callers already holding SyncRoot, as
        /// CheckSynchronizationOfNode and FillUnsynchronizedNodes do.
        /// </summary>
        public void AddUnsynchronizedNode(LSRTreeNode lsrTreeNode)
        {
            if (lsrTreeNode != null && !lsrTreeNode.IsSynchronized)
            {
                _dicOfUnsynchronizedNodes[lsrTreeNode.NodeID] = lsrTreeNode;
            }
        }

        public List<LSRTreeNode> UnsynchronizedNodes
        {
            // Returns a snapshot copy, so callers can enumerate it while the tree keeps changing.
            get { lock (SyncRoot) { return new List<LSRTreeNode>(_dicOfUnsynchronizedNodes.Values); } }
        }

        private void RemoveUnsynchronizedNode(string nodeID)
        {
            if (_dicOfUnsynchronizedNodes.ContainsKey(nodeID))
            {
                _dicOfUnsynchronizedNodes.Remove(nodeID);
            }
        }

        /// <summary>
        /// Locking wrapper for callers outside the lock; RemoveByID calls it from inside a
        /// traversal, where the lock is re-entered.
        /// </summary>
        public void RemoveFromUnsynchronizedNodes(string NodeID)
        {
            lock (SyncRoot)
            {
                RemoveUnsynchronizedNode(NodeID);
            }
        }

        /// <summary>
        /// Rebuilds the unsynchronized set from scratch by checking every node in the tree.
        /// </summary>
        public void FillUnsynchronizedNodes()
        {
            lock (SyncRoot)
            {
                _dicOfUnsynchronizedNodes = new Dictionary<string, LSRTreeNode>();
                var v = new BaseVisitor();
                v.BeforeVisitNodeHandler = (currentNode, level, startVisitNode) =>
                                               {
                                                   // The main root's Data, or any payload that is not
                                                   // an LSRTreeNode, becomes null through the as cast
                                                   // and is ignored by AddUnsynchronizedNode.
                                                   AddUnsynchronizedNode(currentNode.Data as LSRTreeNode);
                                               };
                VisitAll(v);
            }
        }

        #endregion

        #region  Change operations

        /// <summary>
        /// Moves one slot type of a renamed or moved subtree to its new paths. The value is
        /// rewritten, re-added under its new location through AddValueToNode, and then cleared from
        /// the old node.
        /// </summary>
        public void CopyMovedOrRenamedSubNodesFromOrigin(
            TreeNode movedNode,
            LSRNodeType nodeType,
            string relativePathBefore,
            string relativePathAfter,
            string nameAfter,
            DateTime modifyDate)
        {
            string replacedParentPath = "";
            string newParentPath = "";

            var v = new BaseVisitor();
            // Relies on pre-order visiting: the moved node itself comes first and captures
            // replacedParentPath and newParentPath, and the descendants then reuse them.
            v.BeforeVisitNodeHandler = (currentNode, level, startVisitNode) =>
            {
                var node = (LSRTreeNode)currentNode.Data;
                FileSystemObjectMetaData value = node[nodeType];
                bool isCurrentNodeTheRoot = node.NodeID == relativePathBefore;

                if (value != null)
                {
                    // Only the node whose NodeID equals relativePathBefore takes the new name,
                    // date and path; its parent path is derived from the new relative path.
                    if (isCurrentNodeTheRoot)
                    {
                        value.Name = nameAfter;
                        value.ModifyDate = modifyDate;

                        replacedParentPath = value.RelativePath;
                        newParentPath = value.RelativePath = relativePathAfter;
                        value.ParentRelativePath = FileSystemObjectMetaData.GetParentRelativePath(value.RelativePath, value.Name, value.FileObjectType);
                    }
                    else
                    {
                        // Descendants swap only the first occurrence of the old prefix, e.g. with
                        // old "A\old\" and new "A\new\", "A\old\f.txt" becomes "A\new\f.txt".
                        value.RelativePath = StringHelper.ReplaceFirst(value.RelativePath, replacedParentPath, newParentPath);
                        value.ParentRelativePath = StringHelper.ReplaceFirst(value.ParentRelativePath, replacedParentPath, newParentPath);
                    }

                    AddValueToNode(value, nodeType);
                }

                // The old node loses this slot even when it had no value, and is then re-checked
                // so the unsynchronized set reflects the change.
                node[nodeType] = null;
                CheckSynchronizationOfNode(node);
            };
            VisitAllFromSelectedNode(movedNode, v);
        }

        /// <summary>
        /// Core insert. It either fills a slot on an existing node or creates a TreeNode under its
        /// parent, registers it and re-checks its sync state. The caller must hold SyncRoot.
        /// </summary>
        private void AppendValueToNode(FileSystemObjectMetaData node, LSRNodeType type)
        {
            // Creates the main root on demand so inserts work even before BuildTree has run.
            ROOT = ROOT ?? new TreeNode(RootNodeID, null, null) { IsMainRoot = true };

            if (node != null)
            {
                LSRTreeNode lsrTreeNode = null;
                var item = FindByID(node.NodeID);
                // A ParentNodeID equal to RootNodeID means a top-level entry, which hangs directly
                // under ROOT.
                var parent = node.ParentNodeID == RootNodeID ? ROOT : FindByID(node.ParentNodeID);

                if (item != null)
                {
                    lsrTreeNode = (LSRTreeNode)item.Data;
                    lsrTreeNode[type] = node;

                    // An existing node that was parked under ROOT moves once its real parent is
                    // present; nodes already under some other parent are not moved.
                    if (parent != null && parent != item.Parent && item.Parent == ROOT)
                    {
                        parent.AddChildNode(item);
                        ROOT.ChildrenNodes.Remove(item);
                    }
                }
                else
                {
                    lsrTreeNode = new LSRTreeNode(type, node);
                    // The TreeNode is keyed by the metadata's own NodeID and ParentNodeID, and the
                    // LSRTreeNode becomes its Data.
                    var tn = new TreeNode(node.NodeID, node.ParentNodeID, lsrTreeNode);

                    if (parent != null)
                    {
                        parent.AddChildNode(tn);
                    }
                    else
                    {
                        // When the parent is missing, the folder chain is rebuilt for this type,
                        // and the new node is attached to the rebuilt parent, or parked under
                        // ROOT if that parent is still missing.
                        RecoverParents(node.ParentNodeID, type);
                        parent = FindByID(node.ParentNodeID) ?? ROOT;
                        parent.AddChildNode(tn);
                    }

                    // Only new nodes are registered and counted into TotalSize; refilling a slot
                    // on an existing node leaves TotalSize unchanged.
                    RegisterTreeNode(node.NodeID, tn);
                }

                CheckSynchronizationOfNode(lsrTreeNode);
            }
            else
            {
                // A null entry is rejected outright rather than skipped, so one null in a
                // MapNodesOnTree batch stops the rest of that batch.
                throw new Exception("Empty node!");
            }
        }

        /// <summary>
        /// Indexes the node for FindByID and adds its size; an existing entry under the same ID is
        /// replaced in the dictionary.
        /// </summary>
        private void RegisterTreeNode(string nodeId, TreeNode treeNode)
        {
            if (treeNode != null)
            {
                DictionaryOfAllNodes[nodeId] = treeNode;
                var sizeOfCurrentNode = GetSize(treeNode.Data as LSRTreeNode);
                TotalSize += sizeOfCurrentNode;
            }
        }

        /// <summary>
        /// Метод восстановления версии на удаленном ресурсе для узла.
        /// </summary>
        /// <param name="ID"></param>
        public void RecoverRemoteValue(string ID)
        {
            // The log line is written before taking the lock, so it appears even when no node is
            // found.
            LogWriter.Instance.Write("RecoverRemoteValueOfReadOnlyNode ...NodeID=>" + ID);
            lock (SyncRoot)
            {
                TreeNode result = FindByID(ID);
                if (result != null
                    && result.Data != null
                    && result.Data is LSRTreeNode
                    && (result.Data as LSRTreeNode)[LSRNodeType.Remote] != null)
                {
                    var currentNode = result.Data as LSRTreeNode;
                    var remoteValue = currentNode[LSRNodeType.Remote];

                    // Clears Local and Sync so that only the remote version is left on the node;
                    // Remote was read first and is written back afterwards.
                    currentNode[LSRNodeType.Local] = currentNode[LSRNodeType.Sync] = null;
                    currentNode[LSRNodeType.Remote] = remoteValue;
                }
            }
        }

        /// <summary>
        /// Восстанавливаем родительские ветки узла (актуально для read only узлов!)
        /// </summary>
        /// <param name="parentID"></param>
        /// <param name="type"></param>
        private void RecoverParents(string parentID, LSRNodeType type)
        {
            // Builds each ancestor folder from the top down, so every level's parent exists when
            // it is appended. For example, "A\B\C\" yields folders "A\", "A\B\" and "A\B\C\".
            // Without the trailing backslash the last path is "A\B\C". A null or empty ID does
            // nothing.
            if (!String.IsNullOrEmpty(parentID))
            {
                var arr = parentID.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);

                for (int i = 0; i < arr.Length; i++)
                {
                    // temp holds the first i segments and forms the parent path of segment i.
                    var temp = new string[i];

                    Array.Copy(arr, 0, temp, 0, i);

                    var parentPath = String.Join('\\'.ToString(), temp);
                    parentPath = String.IsNullOrEmpty(parentPath) ? parentPath : parentPath + '\\';
                    // Every intermediate segment ends with a backslash; the last one gets a
                    // backslash only if parentID itself ends with one.
                    var relativePath = parentPath + arr[i] + (i != arr.Length - 1 || parentID[parentID.Length - 1] == '\\' ? '\\'.ToString() : String.Empty);

                    // Each ancestor gets fresh folder metadata stamped now; for a folder that
                    // already exists, AppendValueToNode overwrites that slot with this new entry.
                    AppendValueToNode(new FileSystemObjectMetaData
                                {
                                    CreationDate = DateTime.UtcNow,
                                    ModifyDate = DateTime.UtcNow,
                                    Name = arr[i],
                                    FileObjectType = FileSystemObjectType.Folder,
                                    ParentRelativePath = parentPath,
                                    RelativePath = relativePath,
                                }
                                ,
                                type
                            );
                }
            }
        }

        public void AddValueToNode(FileSystemObjectMetaData node, LSRNodeType type)
        {
            AddValueToNode(node, type, true);
        }

        /// <summary>
        /// Passing false lets bulk or internal updates change the tree without moving
        /// LastChangeDate.
        /// </summary>
        public void AddValueToNode(FileSystemObjectMetaData node, LSRNodeType type, bool modifyLastChangeDate)
        {
            lock (SyncRoot)
            {
                if (modifyLastChangeDate)
                {
                    LastChangeDate = DateTime.UtcNow;
                }

                AppendValueToNode(node, type);
            }
        }

        /// <summary>
        /// The base override always stamps LastChangeDate.
        /// </summary>
        public override void RemoveByID(string ID)
        {
            RemoveByID(ID, true);
        }

        /// <summary>
        /// Removes a node and its whole subtree from the index, the unsynchronized set and the
        /// parent links.
        /// </summary>
        public void RemoveByID(string ID, bool modifyLastChangeDate)
        {
            lock (SyncRoot)
            {
                if (modifyLastChangeDate)
                {
                    LastChangeDate = DateTime.UtcNow;
                }

                TreeNode node = FindByID(ID);

                if (node != null)
                {
                    var v = new BaseVisitor();
                    // Runs after each node's children, so the deepest nodes are detached first and
                    // each parent is removed last.
                    v.AfterVisitNodeHandler = (currentNode, level, startVisitNode) =>
                                                  {
                                                      DictionaryOfAllNodes.Remove(currentNode.NodeID);

                                                      RemoveFromUnsynchronizedNodes(currentNode.NodeID);
                                                      if (currentNode.Parent != null && currentNode.Parent.ChildrenNodes != null)
                                                          currentNode.Parent.ChildrenNodes.Remove(currentNode);
                                                      currentNode = null;
                                                  };

                    VisitAllFromSelectedNode(node, v);
                }

                // Resets the base-class index fields after any removal attempt, including when ID
                // was not found.
                IsWithIndex = false;
                AllIndexedNodes = null;
            }

        }

        /// <summary>
        /// Reads one slot without taking SyncRoot; it returns null when the node is missing or has
        /// no payload.
        /// </summary>
        public virtual FileSystemObjectMetaData FindByIDAndType(
            string ID,
            LSRNodeType type)
        {
            var node = base.FindByID(ID);

            if (node != null && node.Data != null)
            {
                return (node.Data as LSRTreeNode)[type];
            }

            return null;
        }

        /// <summary>
        /// Clears one slot type on a node and, when that leaves the node empty, drops the node with
        /// its subtree; otherwise it applies the same removal to each child.
        /// </summary>
        public virtual void RemoveByIDAndType(
            string ID,
            LSRNodeType type,
            bool tryToDeleteReadOnlyNodes = false)
        {
            lock (SyncRoot)
            {
                LastChangeDate = DateTime.UtcNow;

                var node = FindByID(ID);

                // Если найден узел, удаляем его значение.
                if (node != null)
                {
                    var lsrTreeNode = (LSRTreeNode)node.Data;
                    if (lsrTreeNode != null)
                    {
                        // tryToDeleteReadOnlyNodes is passed through to
                        // LSRTreeNode.DeleteValueByType, which decides what happens to read-only
                        // values.
                        lsrTreeNode.DeleteValueByType(type, tryToDeleteReadOnlyNodes);
                    }

                    if (lsrTreeNode != null && lsrTreeNode[LSRNodeType.Sync] == null && lsrTreeNode[LSRNodeType.Local] == null &&
                        lsrTreeNode[LSRNodeType.Remote] == null)
                    {
                        // A node with no Sync, Local or Remote value no longer describes anything,
                        // so its whole branch is removed through RemoveByID.
                        RemoveByID(node.NodeID);
                    }
                    else
                    {
                        if (node.ChildrenCount > 0)
                        {
                            // Iterates backwards because a child emptied by the recursive call is
                            // removed from this same ChildrenNodes list; that removal only shifts
                            // entries at indexes already visited.
                            for (int i = node.ChildrenNodes.Count - 1; i >= 0; i--)
                            {
                                var ChildNode = node.ChildrenNodes[i];
                                RemoveByIDAndType(ChildNode.NodeID, type, tryToDeleteReadOnlyNodes);
                            }
                        }

                        CheckSynchronizationOfNode(lsrTreeNode);
                    }
                }
                IsWithIndex = false;
                AllIndexedNodes = null;
            }
        }

        /// <summary>
        /// Text dump of each node's own ToString in traversal order, framed by header and footer
        /// lines.
        /// </summary>
        public override string ToString()
        {
            var result = new System.Text.StringBuilder("Tree dump..." + Environment.NewLine);
            var v = new BaseVisitor();
            v.BeforeVisitNodeHandler =
                (currentNode, level, startVisitNode) =>
                    {
                        var currentLSR = (LSRTreeNode)currentNode.Data;
                        if (currentLSR != null)
                        {
                            result.Append(currentLSR.ToString());
                        }
                    };
            VisitAll(v);
            result.Append("end tree dump" + Environment.NewLine);

            return result.ToString();
        }



        /// <summary>
        /// Вычисляет процент синхронизации (по размеру файлов)
        /// </summary>
        /// <returns></returns>
        public int CalcPercentOfSyncCompletion(ref int countOfVisibleUnSynchronizedNodes)
        {
            int result = 0;
            countOfVisibleUnSynchronizedNodes = 0;

            // Первым делом, рассчитываем общее кол-во видимых для пользователя узлов.
            if (UnsynchronizedNodes != null
                && DictionaryOfAllNodes != null
                && DictionaryOfAllNodes.Keys.Count > 0)
            {
                var p = DictionaryOfAllNodes.Keys.Count;
                // UnsynchronizedNodes copies the dictionary under the lock on each access, so the
                // null check above and this filter each work on a separate snapshot.
                var secondValue = UnsynchronizedNodes.FindAll(c => c.SynchronizationIsAllowed);
                int t = (secondValue != null ? secondValue.Count : 0) - LinkedNodes.Count;
                if (t < 0)
                    t = 0;
                // fixes KLOUD-5829
                if (t > p)
                    t = p;
                countOfVisibleUnSynchronizedNodes = t;

                if (countOfVisibleUnSynchronizedNodes == 0)
                {
                    return 100;
                }

                // With TotalSize at 0 and unsynchronized size above 0, neither branch sets result,
                // so it stays 0.
                if (TotalSize == 0 && TotalSizeOfUnsynchronizedNodes == 0)
                    result = 100;

                if (TotalSize != 0)
                {
                    var f = (TotalSize - TotalSizeOfUnsynchronizedNodes);
                    // A negative difference is floored at 0, and the cast to int truncates, e.g.
                    // 99.9 becomes 99.
                    result = (int)(f < 0 ? 0 : (f / TotalSize) * 100);
                }
            }

            return result;
        }

        /// <summary>
        /// Recomputes both totals from a full walk. It sums into locals and assigns both fields
        /// only after the walk finishes, so a failing walk leaves the previous totals in place.
        /// That failure is logged and swallowed.
        /// </summary>
        public void CalcSizeParameters()
        {
            try
            {
                lock (SyncRoot)
                {
                    var v = new BaseVisitor();
                    double totalSize = 0d;
                    double sizeOfUnsynchronizedNodes = 0d;
                    v.BeforeVisitNodeHandler = (currentNode, level, startVisitNode) =>
                                                   {
                                                       CalcSizeParamsOfTreeNode(ref totalSize, ref sizeOfUnsynchronizedNodes, currentNode);
                                                   };
                    VisitAll(v);
                    TotalSize = totalSize;
                    TotalSizeOfUnsynchronizedNodes = sizeOfUnsynchronizedNodes;
                }
            }
            catch (ThreadAbortException)
            {
                // Let ThreadAbortException propagate.
                throw;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
            }
        }

        /// <summary>
        /// Adds one node's size to the running totals; the main root and nodes without payload are
        /// skipped. The size counts toward the unsynchronized total only while the node is not
        /// synchronized.
        /// </summary>
        public void CalcSizeParamsOfTreeNode(ref double totalSize, ref double sizeOfUnsynchronizedNodes, TreeNode currentNode)
        {
            if (currentNode != null && !currentNode.IsMainRoot && currentNode.Data != null)
            {
                var currentLSR = (LSRTreeNode)currentNode.Data;
                double size = GetSize(currentLSR);

                if (!currentLSR.IsSynchronized)
                    sizeOfUnsynchronizedNodes += size;

                totalSize += size;
            }
        }

        /// <summary>
        /// Estimates the bytes a node contributes. Folders and nodes with nothing to transfer count
        /// as 1 so that speed calculations never divide over zero. A synchronized file uses its
        /// Sync size, or its Local size when no Sync value exists.
        /// </summary>
        private double GetSize(LSRTreeNode lsrNode)
        {
            double size = 0;

            if (lsrNode != null)
            {
                if (lsrNode.IsSynchronized)
                {
                    //для отсутствующих файлов указываем размер 1 байт , чтобы корректно работали расчет скорости
                    if (lsrNode.IsFolderNode || LSRTreeNode.IsEmptyNode(lsrNode))
                        size = 1;
                    else
                    {
                        FileSystemObjectMetaData syncValue = lsrNode.GetSyncByReference() != null ? lsrNode.GetSyncByReference() : lsrNode.GetLocalByReference();
                        size = syncValue != null ? syncValue.Size : 1;
                    }
                }
                else
                {
                    if (lsrNode.IsFolderNode)
                    {
                        size = 1;
                    }
                    else
                    {
                        FileSystemObjectMetaData nodeValue = null;

                        // For delete tasks the size comes from the copy being deleted: the remote
                        // copy when the action runs local to remote, otherwise the local copy.
                        if (lsrNode.IsDeleteFileTask || lsrNode.IsDeleteFolderTask)
                        {
                            nodeValue = lsrNode.IsActionFromLocalToRemote ? lsrNode.GetRemoteByReference() : lsrNode.GetLocalByReference();
                        }
                        else
                        {
                            // For other tasks the size comes from the source side of the transfer.
                            nodeValue = lsrNode.IsActionFromLocalToRemote ? lsrNode.GetLocalByReference() : lsrNode.GetRemoteByReference();
                        }


                        //для отсутствующих файлов указываем размер 1 байт , чтобы корректно работали расчет скорости
                        size = nodeValue != null ? nodeValue.Size : 1;
                    }                    
                }
            }

            return size;
        }

        #endregion

        #region  Last Synchronized objects (LSO)

        /// <summary>
        /// For a folder this drops every history entry whose path starts with the folder's NodeID;
        /// for a file, only the exact match.
        /// </summary>
        public void UnregisterLastSynchronizedObject(LSRTreeNode lsrTreeNode)
        {
            lock (SyncRoot)
            {
                _lastSynchronizedObjects.RemoveAll(c =>
                                                   (c.RelativePath.StartsWith(lsrTreeNode.NodeID) && lsrTreeNode.IsFolderNode) ||
                                                   c.RelativePath.Equals(lsrTreeNode.NodeID));
            }
        }

        /// <summary>
        /// Replaces the history with the given entries whose RelativePath is currently a node key,
        /// preserving their order.
        /// </summary>
        public void AttachLastSyncObjects(List<LastSyncObject> lastSyncObjects)
        {
            lock (SyncRoot)
            {
                _lastSynchronizedObjects = new List<LastSyncObject>();

                foreach (var lastSyncObject in lastSyncObjects)
                {
                    if (DictionaryOfAllNodes.ContainsKey(lastSyncObject.RelativePath))
                    {
                        _lastSynchronizedObjects.Add(lastSyncObject);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a history from the tree itself rather than from the stored list. It covers every
        /// file node that is synchronized or broken and has a Sync or Local value, sorted by sync
        /// date. Any failure is logged and yields an empty list.
        /// </summary>
        public List<LastSyncObject> ExtractLastSynchronizedObjects(int? maxCount)
        {
            try
            {
                var visitor = new BaseVisitor();
                var result = new List<LastSyncObject>();

                visitor.BeforeVisitNodeHandler = (currentNode, level, startVisitNode) =>
                                                     {
                                                         var lsrTreeNode = (LSRTreeNode)currentNode.Data;

                                                         if (lsrTreeNode != null && !lsrTreeNode.IsFolderNode && !LSRTreeNode.IsEmptyNode(lsrTreeNode))
                                                         {
                                                             if (lsrTreeNode.IsSynchronized || lsrTreeNode.IsBrokenNode)
                                                             {
                                                                 var syncValue = lsrTreeNode.GetSyncByReference();
                                                                 var localValue = lsrTreeNode.GetLocalByReference();
                                                                 var v = syncValue != null ? syncValue : localValue;

                                                                 if (v != null)
                                                                 {
                                                                     // A default sync date on the value falls back to
                                                                     // now, and the later of that date and the node's own
                                                                     // sync date is used.
                                                                     var date = v.SynchonizationDate != Constants.DEFAULT_DATETIME_VALUE ? v.SynchonizationDate : DateTime.UtcNow;
                                                                     LSRNodeSyncStatus status = LSRTreeNode.GetSyncStatusOfNode(lsrTreeNode);
                                                                     result.Add(new LastSyncObject(v, date > lsrTreeNode.SynchonizationDate ? date : lsrTreeNode.SynchonizationDate, status));
                                                                 }
                                                             }
                                                         }
                                                     };
                VisitAll(visitor);

                // Sort result by the date.
                var comparer = new CompareBySyncDate(desc: true);
                result.Sort(comparer);

                // With desc true, the last maxCount entries are kept. GetRange starts
                // at Count minus maxCount, e.g. 10 items and maxCount 3 keeps indexes 7 to 9.
                result = maxCount.HasValue && result.Count > maxCount.Value ? new List<LastSyncObject>(result.GetRange(result.Count - (int)maxCount, (int)maxCount)) : new List<LastSyncObject>(result);

                return result;
            }
            catch (ThreadAbortException)
            {
                // Let ThreadAbortException propagate.
                throw;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
            }
            return new List<LastSyncObject>();
        }

        /// <summary>
        /// Returns the last maxCount entries, which are the most recently registered ones. For
        /// example, 100 entries with maxCount 5 gives indexes 95 to 99; no maxCount returns a copy
        /// of all entries.
        /// </summary>
        public List<LastSyncObject> GetLastSynchronizedObjects(int? maxCount = null)
        {
            var result = new List<LastSyncObject>();
            lock (SyncRoot)
            {
                result = maxCount.HasValue && _lastSynchronizedObjects.Count > maxCount.Value
                    ? new List<LastSyncObject>(_lastSynchronizedObjects.GetRange(_lastSynchronizedObjects.Count - (int)maxCount,(int)maxCount))
                    : new List<LastSyncObject>(_lastSynchronizedObjects);
            }

            return result;
        }

        /// <summary>
        /// Records a file node that just finished as synchronized or broken, taking its Local
        /// value. Folders and nodes without a Local value are ignored.
        /// </summary>
        public void RegisterLastSynchronizedObject(LSRTreeNode lsrTreeNode, DateTime date)
        {
            lock (SyncRoot)
            {
                if (lsrTreeNode != null && !lsrTreeNode.IsFolderNode && (lsrTreeNode.IsSynchronized || lsrTreeNode.IsBrokenNode))
                {
                    var v = lsrTreeNode[LSRNodeType.Local];

                    if (v != null)
                    {
                        // An existing entry for the same path is removed so the new one goes to
                        // the end as the newest; a path therefore appears at most once.
                        var exists = _lastSynchronizedObjects.Find(c => c.RelativePath == lsrTreeNode.NodeID);
                        if (exists != null)
                        {
                            exists.SyncStatus = LSRTreeNode.GetSyncStatusOfNode(lsrTreeNode);
                            var idx = _lastSynchronizedObjects.IndexOf(exists);
                            if (idx >= 0)
                                _lastSynchronizedObjects.RemoveAt(idx);
                        }
                        _lastSynchronizedObjects.Add(new LastSyncObject(v, date, LSRTreeNode.GetSyncStatusOfNode(lsrTreeNode)));

                        // Caps the history at 100 by dropping the oldest entries from the front,
                        // e.g. 101 entries lose index 0.
                        if (_lastSynchronizedObjects.Count > 100)
                        {
                            _lastSynchronizedObjects.RemoveRange(0, _lastSynchronizedObjects.Count - 100);
                        }
                    }
                }
            }
        }

        #endregion

        #region  Linked nodes

        /// <summary>
        /// Locking wrapper; findedNodesInTree is replaced with a new list holding only the groups
        /// that could be fully resolved.
        /// </summary>
        public void AttachLinkedNodes(List<LinkedNodes> sourcelinkedNodes, ref List<LinkedNodes> findedNodesInTree)
        {
            lock (SyncRoot)
            {
                AttachLinkedNodesWithoutLock(sourcelinkedNodes, ref findedNodesInTree);
            }
        }

        /// <summary>
        /// Restores linked nodes tree based on the snapshot
        /// </summary>
        /// <param name="sourcelinkedNodes">Linked nodes snapshot (from XML)</param>
        /// <param name="findedNodesInTree">Linked nodes that were loaded from file like that.LSRTreeNode</param>
        private void AttachLinkedNodesWithoutLock(List<LinkedNodes> sourcelinkedNodes, ref List<LinkedNodes> findedNodesInTree)
        {
            // Each stored group is resolved member by member against the current tree by NodeID,
            // so the rebuilt group references the tree's own LSRTreeNode instances. Groups that
            // are null or have no members are skipped without logging.
            findedNodesInTree = new List<LinkedNodes>();
            foreach (var linkedNode in sourcelinkedNodes)
            {
                if (linkedNode != null && linkedNode.Nodes != null && linkedNode.Nodes.Count > 0)
                {
                    bool nodesAreFinded = true;

                    var linked = new LinkedNodes { SyncTaskType = linkedNode.SyncTaskType };

                    // Correlate linked nodes with virtual tree nodes.
                    for (int i = 0; i < linkedNode.Nodes.Count; i++)
                    {
                        // This state shows that it's necessary to remove the nodes from the tree.
                        bool isNecessaryToDiscardTheNode = linkedNode.NeedToBeDisconnected;

                        if (!isNecessaryToDiscardTheNode)
                        {
                            var currentNode = linkedNode[i];
                            var subnode = FindByID(currentNode.NodeID);

                            if (subnode != null && subnode.Data != null)
                            {
                                linked.Nodes.Add(subnode.Data as LSRTreeNode);
                            }
                            else
                            {
                                // A single missing member drops the whole group, so a partially
                                // resolved task is never kept.
                                isNecessaryToDiscardTheNode = true;
                            }
                        }

                        // If it's necessary to remove the node from the tree, we should just remove it from the list of added nodes.
                        if (isNecessaryToDiscardTheNode)
                        {
                            // The log names the first two members of the stored group, with the
                            // second left blank when the group has only one.
                            LogWriter.Instance.Write(String.Format("Не удалось добавить Linked узлы. ({0}  {1})...", linkedNode[0].ToString(), linkedNode.Count > 1 ? linkedNode[1].ToString() : ""), LogType.ERROR);
                            linked.Nodes.Clear();
                            nodesAreFinded = false;
                            break;
                        }
                    }

                    if (nodesAreFinded)
                    {
                        findedNodesInTree.Add(linked);
                    }
                }
            }
        }

        /// <summary>
        /// Passes the LinkedNodes field by ref, so the field itself ends up pointing at the newly
        /// built list of resolved groups.
        /// </summary>
        public void AttachLinkedNodes(List<LinkedNodes> linkedNodes)
        {
            AttachLinkedNodes(linkedNodes, ref LinkedNodes);
        }

        public void AddLinkedNodes(LinkedNodes linkedNodes)
        {
            lock (SyncRoot)
            {
                LinkedNodes.Add(linkedNodes);
            }
        }

        /// <summary>
        /// Возвращает Общий размер узлов
        /// </summary>
        /// <returns></returns>
        public double GetTotalSizeOfNodes()
        {
            lock (SyncRoot)
            {
                return this.TotalSize;
            }
        }

        /// <summary>
        /// Возвращает Общий размер несинхронизированных узлов
        /// </summary>
        /// <returns></returns>
        public double GetTotalSizeOfUnsynchronizedNodes()
        {
            lock (SyncRoot)
            {
                return this.TotalSizeOfUnsynchronizedNodes;
            }
        }

        /// <summary>
        /// Inserts only when 0 &lt;= index &lt; Count; any other index appends, e.g. Count 3 with
        /// index 3 or -1 adds at the end.
        /// </summary>
        public void AddLinkedNodes(LinkedNodes linkedNodes, int index)
        {
            lock (SyncRoot)
            {
                if (this.LinkedNodes.Count > index && index >= 0)
                {
                    this.LinkedNodes.Insert(index, linkedNodes);
                }
                else
                {
                    this.LinkedNodes.Add(linkedNodes);
                }
            }
        }

        public void RemoveLinkedNodesByPredicate(Predicate<LinkedNodes> match)
        {
            lock (SyncRoot)
            {
                this.LinkedNodes.RemoveAll(match);
            }
        }

        public void RemoveLinkedNodes(LinkedNodes linkedNodes)
        {
            lock (SyncRoot)
            {
                this.LinkedNodes.Remove(linkedNodes);
            }
        }

        /// <summary>
        /// Checks only the first two members of each group for an exact NodeID match; since
        /// &amp;&amp; binds tighter than ||, each side needs its own count check.
        /// </summary>
        public List<LinkedNodes> FindLinkedNodesByRelativePath(string relativePath)
        {
            var temp = GetAllLinkedNodesByPredicate(c =>
                                                    c.Nodes.Count >= 1 && c.Nodes[0].NodeID == relativePath || c.Nodes.Count >= 2 && c.Nodes[1].NodeID == relativePath);

            // FindAll returns an empty list rather than null, so the fallback here never changes
            // the result.
            return temp ?? new List<LinkedNodes>();
        }

        /// <summary>
        /// Like FindLinkedNodesByRelativePath but matches any first- or second-member NodeID
        /// containing relativePath as a substring.
        /// </summary>
        public List<LinkedNodes> FindLinkedNodesContainsRelativePath(string relativePath)
        {
            var temp = GetAllLinkedNodesByPredicate(c =>
                                                    c.Nodes.Count >= 1 && c.Nodes[0].NodeID.Contains(relativePath) || c.Nodes.Count >= 2 && c.Nodes[1].NodeID.Contains(relativePath));

            return temp ?? new List<LinkedNodes>();
        }

        /// <summary>
        /// Filters under the lock and returns a new list, so callers can enumerate it without
        /// holding SyncRoot.
        /// </summary>
        public List<LinkedNodes> GetAllLinkedNodesByPredicate(Predicate<LinkedNodes> match)
        {
            List<LinkedNodes> temp;
            lock (SyncRoot)
            {
                temp = this.LinkedNodes.FindAll(match);
            }

            return temp;
        }

        public LinkedNodes GetLinkedNodesByPredicate(Predicate<LinkedNodes> match)
        {
            LinkedNodes result;
            lock (SyncRoot)
            {
                result = this.LinkedNodes.Find(match);
            }

            return result;
        }

        /// <summary>
        /// Метод поиска готового задания синхронизации среди готовых заданий (LinkedNodes).
        /// Поиск осуществляется по совпадению предиката.
        /// Если заданы ID узлов, требующих синхронизации у некоторых потоков, то мы должны заблокировать
        /// выполнение некоторых задач, так как они синхронизируют узлы, которые находятся в более высоком
        /// приоритете (выше по иерархии дерева), что может привезти к некорректной синхронизации узлов.
        /// </summary>
        /// <param name="match"></param>
        /// <param name="nodeIDsOfHighPriorityTasks"> В этом параметре передаются ID синхронизируемых узлов у
        /// потоков более высокого приоритета</param>
        /// <returns></returns>
        public LinkedNodes GetLinkedNodesByPredicate(Predicate<LinkedNodes> match, List<string> nodeIDsOfHighPriorityTasks)
        {
            LinkedNodes result;
            lock (SyncRoot)
            {
                List<LinkedNodes> wipperLinkedNodes = null;
                if (nodeIDsOfHighPriorityTasks != null && this.LinkedNodes.Count > 0)
                {
                    foreach (var linkedNodeItem in this.LinkedNodes)
                    {
                        bool taskMustBeExcluded = false;

                        foreach (var lsrNodeItem in linkedNodeItem.Nodes)
                        {
                            if (nodeIDsOfHighPriorityTasks.Find(c => c != lsrNodeItem.NodeID && c.StartsWith(lsrNodeItem.NodeID)) != null)
                            {
                                taskMustBeExcluded = true;
                                break;
                            }
                        }

                        if (taskMustBeExcluded)
                        {
                            wipperLinkedNodes = wipperLinkedNodes ?? new List<LinkedNodes>();
                            wipperLinkedNodes.Add(linkedNodeItem);
                        }
                    }
                }
                else
                {
                    // Without a priority list, or when there are no groups, the match is tried
                    // against every group.
                    wipperLinkedNodes = this.LinkedNodes;
                }


                result = wipperLinkedNodes == null ? null : wipperLinkedNodes.Find(match);
            }

            return result;
        }
        #endregion
    }
}
