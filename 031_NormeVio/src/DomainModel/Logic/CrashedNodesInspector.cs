/*
 * Counts how often sync tasks name each node ID, and when a node's count goes above
 * MaxAllowedSyncTasksCount it marks that node and its whole subtree in an LSRTree as broken. It
 * then gathers the distinct error messages of broken nodes that still need an alert. RegisterNodes
 * raises the counts, while UnregisterNode and ClearNodesInfo drop them. MarkNodesAsBroken runs the
 * marking and then the message collection while holding lockObject. Error messages are
 * de-duplicated by their text for the object's lifetime. A message handed out is flagged Showed,
 * so later calls skip it while that flag stays set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using NormeVio.DomainModel.Models;
using NormeVio.Common;


namespace NormeVio.DomainModel.Logic
{
    public class CrashedNodesInspector
    {
        /// <summary>
        /// The test against this value is strict. With the default of 10, a node is marked broken
        /// on its 11th registration, not its 10th.
        /// </summary>
        public int MaxAllowedSyncTasksCount = 10;

         /// <summary>
         /// Guards the counting dictionary in RegisterNodes, UnregisterNode and MarkNodesAsBroken.
         /// The error message dictionary also locks its own SyncRoot.
         /// </summary>
         private object lockObject = new object();

        /// <summary>
        /// Maps a node ID to the number of RegisterNodes calls that named it since it was last
        /// unregistered or cleared.
        /// </summary>
        private Dictionary<string, int> dicRelativePathToSyncCount = new Dictionary<string, int>();

        /// <summary>
        /// Maps message text to the first ErrorMessage seen with that text. Later nodes with the
        /// same text don't replace it, so the Showed flag on the stored instance decides whether
        /// that text is alerted again.
        /// </summary>
        private Dictionary<string, ErrorMessage> dicTextToErrorMessage = new Dictionary<string, ErrorMessage>();

        /// <summary>
        /// Пометить указанный узел и все его подузлы как "сломанные"
        /// </summary>
        public List<ErrorMessage> MarkNodesAsBroken(LSRTree tree)
        {
            lock(lockObject)
            {
                if (tree != null)
                {
                    // Marking must come before FillErrorMessages, so nodes newly marked broken in
                    // this call already have their messages collected.
                    MarkBrokenSubNodes(tree);
                    FillErrorMessages(tree);
                }
            }
            // Runs outside lockObject because GetErrorMessages takes its own lock. With a null
            // tree it still returns unshown alerts left over from earlier calls.
            return GetErrorMessages();
        }


        private void FillErrorMessages(LSRTree tree)
        {
            BaseVisitor visitor = new BaseVisitor();
            // Runs before a node's children are visited. It skips the main root and registers a
            // message only for nodes that are broken and carry an ErrorMessage.
            visitor.BeforeVisitNodeHandler = delegate(TreeNode currentNode, int level, TreeNode startVisitNode)
            {
                if (!(currentNode.IsMainRoot))
                {
                    LSRTreeNode tempTreeNode = (currentNode.Data as LSRTreeNode);

                    if ((tempTreeNode != null) && (tempTreeNode.IsBrokenNode)
                        && (tempTreeNode.ErrorMessage != null))
                    {
                        RegisterErrorMessage(tempTreeNode);
                    }

                }
            };

            tree.VisitAll(visitor);
        }

        private void RegisterErrorMessage(LSRTreeNode lsrNode)
        {
            // The first check runs without the lock and the second runs under it, so a text
            // already stored is never overwritten by a concurrent caller.
            if (!(dicTextToErrorMessage.ContainsKey(lsrNode.ErrorMessage.Message)))
            {
                lock (((ICollection)dicTextToErrorMessage).SyncRoot)
                {
                    if (!(dicTextToErrorMessage.ContainsKey(lsrNode.ErrorMessage.Message)))
                    {
                        dicTextToErrorMessage[lsrNode.ErrorMessage.Message] = lsrNode.ErrorMessage;
                    }
                }
            }
        }

        /// <summary>
        /// Marks one chosen subtree directly and ignores the sync counts. The
        /// SynchronizationIsAllowed value read from someNode is copied to every node below it. It
        /// stays true when someNode's Data is not an LSRTreeNode.
        /// </summary>
        public void MarkBrokenSubNodes(Models.SyncTaskEnvironment syncTaskEnvironment, LSRTree tree, TreeNode someNode)
        {
            if ((tree == null) || (someNode == null)) { return; }
                
            bool synchronizationIsAllowed = true;
            if ((someNode.Data != null) && (someNode.Data is LSRTreeNode))
            {
                LSRTreeNode tempLSRTreeNode = ((LSRTreeNode)someNode.Data);
                synchronizationIsAllowed = tempLSRTreeNode.SynchronizationIsAllowed;
            }

            BaseVisitor markAsBrokenVisitor = GetMarkAsBrokenVisitor(syncTaskEnvironment, tree, synchronizationIsAllowed);
            tree.VisitAllFromSelectedNode(someNode, markAsBrokenVisitor);
        }

        private void MarkBrokenSubNodes(LSRTree tree)
        {
            // Passes no environment, so no high-priority forms are closed, and nodes marked here
            // keep SynchronizationIsAllowed true.
            BaseVisitor markAsBrokenVisitor = GetMarkAsBrokenVisitor(null, tree, true);

            foreach(string tempNodeId in dicRelativePathToSyncCount.Keys)
            {

                // Example: with a threshold of 10, an ID counted 11 times that is found in the
                // tree and not yet broken gets one warning log entry, and then its subtree is
                // marked.
                if (dicRelativePathToSyncCount[tempNodeId] > MaxAllowedSyncTasksCount)
                {
                    //найдем все узлы относительно которых число синхронизаций за период мониторинга превышает указанное число
                    TreeNode tempTreeNode = tree.FindByID(tempNodeId);

                    //если находим узел, отмечаем его и все его подузлы как "сломанные"
                    if ((tempTreeNode != null) && (tempTreeNode.Data != null)
                        && (!((tempTreeNode.Data as LSRTreeNode).IsBrokenNode)))
                    {
                        LogWriter.Instance.Write(String.Format("Узел '{0}' - отмечен как \"сломанный\". Превышено число попыток синхронизации!"
                            + "{1}Dump узла...{2}", tempNodeId, System.Environment.NewLine, (tempTreeNode.Data as LSRTreeNode).ToString()), LogType.Warn);

                        // Counts are left in place after marking. The IsBrokenNode check above is
                        // what stops the same node being logged and marked again on later calls.
                        tree.VisitAllFromSelectedNode(tempTreeNode, markAsBrokenVisitor);
                    }
                }
            }
        }

        /// <summary>
        /// Получить посетителя, помечающего узлы как "сломанные"
        /// </summary>
        private static BaseVisitor GetMarkAsBrokenVisitor(NormeVio.DomainModel.Models.SyncTaskEnvironment syncTaskEnvironment
            , LSRTree tree, bool synchronizationIsAllowed = true)
        {
            BaseVisitor visitor = new BaseVisitor();
            // Each visited LSRTreeNode is flagged broken and given the captured
            // SynchronizationIsAllowed value. Non-folder nodes are also recorded as last
            // synchronized at the current UTC time. If a controller is present, the active
            // high-priority form for the node ID is closed.
            visitor.BeforeVisitNodeHandler = delegate(TreeNode currentNode, int level, TreeNode startVisitNode)
            {
                // Nodes that carry no LSRTreeNode are skipped.
                LSRTreeNode tempLsrTreeNode = (currentNode.Data as LSRTreeNode);
                if (tempLsrTreeNode == null) { return; }

                tempLsrTreeNode.IsBrokenNode = true;
                tempLsrTreeNode.SynchronizationIsAllowed = synchronizationIsAllowed;

                if (tempLsrTreeNode.IsFolderNode == false)
                {
                    tree.RegisterLastSynchronizedObject(tempLsrTreeNode, DateTime.UtcNow);
                }

                if ((syncTaskEnvironment != null) && (syncTaskEnvironment.HighPriorityTasksFormController != null))
                {
                    syncTaskEnvironment.HighPriorityTasksFormController.CloseActiveForm(tempLsrTreeNode.NodeID);
                }
            };

            return visitor;
        }

        private List<ErrorMessage> GetErrorMessages()
        {
            var list = new List<ErrorMessage>();
            // Showed is set while the lock is held, so two concurrent callers can't both receive
            // the same message.
            lock(((ICollection)dicTextToErrorMessage).SyncRoot)
            {
                foreach (var temp in dicTextToErrorMessage)
                {
                    if (temp.Value.NeedToShowAlert && !(temp.Value.Showed))
                    {
                        list.Add(temp.Value);
                        temp.Value.Showed = true;
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Удалить из словаря последние запомненные узлы
        /// </summary>
        public void UnregisterNode(LSRTreeNode node)
        {
            LogWriter.Instance.Write(String.Format("CrashedNodesInspector.MarkNodesAsBroken LSRTreeNode {0}", node), LogType.Info);

            lock (lockObject)
            {
                // Null nodes, empty IDs and IDs that have no count are ignored.
                if ((node != null) && (!String.IsNullOrEmpty(node.NodeID)) && dicRelativePathToSyncCount.ContainsKey(node.NodeID))
                {
                    dicRelativePathToSyncCount.Remove(node.NodeID);
                }
            }
        }

        public void RegisterNodes(LinkedNodes linkedNodes)
        {
            LogWriter.Instance.Write(String.Format("CrashedNodesInspector.RegisterNodes linkedNodes {0}", (linkedNodes != null) ? (object)linkedNodes.SyncTaskType : null), LogType.Info);

            lock (lockObject)
            {
                if ((linkedNodes != null) && (linkedNodes.Nodes != null))
                {
                    // With two or more nodes only the second one is counted, and with exactly one
                    // node the first is counted. An empty list counts nothing.
                    if (linkedNodes.Nodes.Count > 1)
                    {
                        RegisterNodeInDictionary(linkedNodes.Nodes[1]);

                    }
                    if (linkedNodes.Nodes.Count == 1)
                    {
                        RegisterNodeInDictionary(linkedNodes.Nodes[0]);
                    }
                }
            }
        }

        private void RegisterNodeInDictionary(LSRTreeNode node)
        {
            if ((node != null) && (!String.IsNullOrEmpty(node.NodeID)))
            {
                // Example: the first registration of an ID stores 1 and the next one makes it 2.
                if (dicRelativePathToSyncCount.ContainsKey(node.NodeID))
                {
                    dicRelativePathToSyncCount[node.NodeID] = dicRelativePathToSyncCount[node.NodeID] + 1;
                }
                else
                {
                    dicRelativePathToSyncCount[node.NodeID] = 1;
                }
            }
        }
           
        /// <summary>
        /// Очистим информацию о запомненных узлах
        /// </summary>
        public void ClearNodesInfo()
        {
             LogWriter.Instance.Write(String.Format("CrashedNodesInspector.ClearNodesInfo"), LogType.Info);
            // Replaces the counting dictionary and leaves the message dictionary untouched, so
            // texts already shown stay marked as Showed.
            dicRelativePathToSyncCount = new Dictionary<string, int>();
        }

        /// <summary>
        /// Marks only this node, without visiting its children. Unlike the visitor, it forces
        /// SynchronizationIsAllowed to false and records no last-sync time.
        /// </summary>
        public void DisableSynchronization(SyncTaskEnvironment syncTaskEnvironment, LSRTreeNode someNode)
        {
            if (someNode != null)
            {
                someNode.IsBrokenNode = true;
                someNode.SynchronizationIsAllowed = false;

                if ((syncTaskEnvironment != null) && (syncTaskEnvironment.HighPriorityTasksFormController != null))
                {
                    syncTaskEnvironment.HighPriorityTasksFormController.CloseActiveForm(someNode.NodeID);
                }
            }
        }
    }
}
