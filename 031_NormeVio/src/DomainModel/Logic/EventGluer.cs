using NormeVio.Common;
using NormeVio.DomainModel.Contracts;
using NormeVio.DomainModel.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace NormeVio.DomainModel.Logic
{
    /// <summary>
    /// Склеиватель событий
    /// </summary>
    public class EventGluer : IEventGluer
    {
        #region Публичные данные
        /// <summary>
        /// Список событий файловой системы, которым ещё не подошло время синхронизации
        /// </summary>
        public List<FileMonitorEventArgs> MonitorEventsList = new List<FileMonitorEventArgs>();

        /// <summary>
        /// Провайдеры синхронизации
        /// </summary>
        public Dictionary<SyncProviderType, ISyncProvider> SyncProviders { get; set; }

        /// <summary>
        /// Объект блокировки для работы со списком событий – добавление/удаление
        /// </summary>
        private Object lockObject = new Object();
        #endregion

        /// <summary>
        /// Регистрация события файловой системы
        /// </summary>
        /// <param name="someEvent">событие файловой системы</param>
        public void RegisterEvent(FileMonitorEventArgs someEvent)
        {
            LogWriter.Instance.Write(String.Format("EventGluer.RegisterEvent FileMonitorEventArgs {0}",
                                                   someEvent));

            // блокируем список, чтобы никакой другой поток не влез
            lock (lockObject)
            {
                // Every access that adds or removes items goes through lockObject. The list itself
                // is public.
                MonitorEventsList.Add(someEvent);
            }
        }

        /// <summary>
        /// Инициализация склеивателя событий
        /// </summary>
        /// <param name="SyncProviders"></param>
        public void Init(Dictionary<SyncProviderType, ISyncProvider> SyncProviders)
        {
            this.SyncProviders = SyncProviders;
        }

        /// <summary>
        /// Аборт задачи синхронизации, если она была назначена данному узлу
        /// </summary>
        /// <param name="nodeInTree">узел в дереве</param>
        /// <returns>удаленная/отмененная пара узлов</returns>
        private static LinkedNodes AbortSyncTaskExecutor(LSRTreeNode nodeInTree)
        {
            // Returns the link of the aborted task, or null when there was nothing to abort.
            LinkedNodes prevLinkedNodes = null;
            // если в дереве уже есть такой узел и он синхронизируется, то его синхронизацию надо отменить
            if (nodeInTree != null && nodeInTree.SyncTaskExecutor != null)
            {
                // запоминаем связь, чтобы закрыть на это глаза при создании других связей (иначе получается дублирование)
                prevLinkedNodes = nodeInTree.SyncTaskExecutor.SyncTask.LinkedNodes;

                // аборт
                nodeInTree.SyncTaskExecutor.Abort(true);
            }
            return prevLinkedNodes;
        }

        /// <summary>
        /// Склеить фалийые события
        /// </summary>
        /// <param name="eventArgs">событие файловой системы</param>
        /// <param name="tree">дерево объектов их нового и старого состояния</param>
        public void GlueEvent(FileMonitorEventArgs eventArgs, LSRTree tree)
        {
            LogWriter.Instance.Write(String.Format("EventGluer.GlueEvent FileMonitorEventArgs {0}",
                                                   eventArgs));

            // смотрим тип события
            switch (eventArgs.ActionType)
            {
                #region Событие добавление файла или папки
                case FileMonitorActionType.AddFile:
                case FileMonitorActionType.AddFolder:
                    GlueFileObjectAddEvent(eventArgs, tree);
                    break;
                #endregion
                #region Событие изменения файла или папки
                case FileMonitorActionType.ChangeFile:
                case FileMonitorActionType.ChangeFolder:
                    GlueFileObjectChangeEvent(eventArgs, tree);
                    break;
                #endregion  
                #region Событие копирования файла или папки
                case FileMonitorActionType.CopyFile:
                case FileMonitorActionType.CopyFolder:
                    GlueFileObjectCopyEvent(eventArgs, tree);
                    break;
                #endregion
                #region Событие удаления файла или папки
                case FileMonitorActionType.DeleteFile:
                case FileMonitorActionType.DeleteFolder:
                    GlueFileObjectDeleteEvent(eventArgs, tree);
                    break;
                #endregion
                #region Событие перемещения файла или папки
                case FileMonitorActionType.MoveFile:
                case FileMonitorActionType.MoveFolder:
                    GlueFileObjectMoveEvent(eventArgs, tree);
                    break;
                #endregion
                #region Событие переименования файла или папки
                case FileMonitorActionType.RenameFile:
                case FileMonitorActionType.RenameFolder:
                    GlueFileObjectRenameEvent(eventArgs, tree);
                    break;
                #endregion
            }
        }

        #region Склейка событий переименования файла или папки
        /// <summary>
        /// Склеить переименование файлового объекта
        /// </summary>
        /// <param name="eventArgs">событие файловой системы</param>
        /// <param name="tree">дерево объектов их нового и старого состояния</param>
        public void GlueFileObjectRenameEvent(FileMonitorEventArgs eventArgs, LSRTree tree)
        {
            GlueMoveOrRenameEvent(eventArgs, tree, true);
        }
        #endregion

        #region Склейка событий перемещения файла или папки

        public void ClearEvents()
        {
            lock (lockObject)
            {
                MonitorEventsList.Clear();
            }
        }

        /// <summary>
        /// Пытаемся склеить события из списка если подошло время синхронизации данных событий
        /// </summary>
        /// <param name="tree">дерево объектов их нового и старого состояния</param>
        /// <param name="needToReInitLSRTree">Необходимо ли проинициализировать дерево заново после склейки (для избежания ошибки OutOfMemory)</param>
        /// <returns>произошла ли склейка/синхронизация:
        /// true - да
        /// false - нет</returns>
        public bool TryToGlueEvents(LSRTree tree, ref bool needToReInitLSRTree)
        {
            // Returns true if at least one event was merged during this call.
            bool result = false;
            needToReInitLSRTree = false;
            if (MonitorEventsList.Count > 0)
            {
                bool gluerListIsOk = false;
                do
                {
                    // Count is read outside the lock above only as a quick check. The real checks
                    // and changes to the list are made inside the lock.
                    lock (lockObject)
                    {
                        // для избежания ошибки OutOfMemory, если в списке слишком много событий, то сбрасываем список и дерево заново инициализируем
                        if (MonitorEventsList.Count > 150)
                        {
                            needToReInitLSRTree = true;
                            return false;
                        }

                        if (MonitorEventsList.Count > 0)
                        {
                            // Если последнее событие выполнялось длительное время назад, то значит можно склеить событие из начала списка (попутно удаляем его из списка)
                            if ((DateTime.UtcNow - MonitorEventsList[MonitorEventsList.Count - 1].DateTime).TotalMilliseconds > 4000d
                                && IsAllowedGlueEvent(MonitorEventsList[0], tree))
                            {
                                // обрабатываем событие из начала списка 
                                GlueEvent(MonitorEventsList[0], tree);
                                // The event is removed only after GlueEvent returns. GlueEvent may
                                // rewrite the paths of the events still queued, and the head must
                                // stay in the list while that happens.
                                MonitorEventsList.RemoveAt(0);

                                result = true;
                                // Here continue jumps to the loop condition, which is still false,
                                // so the lock is released and taken again for each event. Other
                                // threads can register events in between.
                                continue;
                            }
                        }
                        gluerListIsOk = true;
                    }
                } while (!gluerListIsOk);
            }
            return result;
        }

        /// <summary>
        /// Доступно ли склеивания события
        /// </summary>
        /// <param name="eventArgs">событие файловой системы</param>
        /// <param name="tree">дерево объектов их нового и старого состояния</param>
        /// <returns>доступно ли склеивание события</returns>
        public bool IsAllowedGlueEvent(FileMonitorEventArgs eventArgs, LSRTree tree)
        {
            /* Если сейчас удаляют файл/папку, то нет смысла отменять синхронизацию объектов,
             * которые находятся в процессе синхронизации. А в противном случае, если саму синхр.
             * удаления файла откладывать до того, пока все синхронизации отменятся, что будет
             * выполняться долго... */
            if (eventArgs.ActionType == FileMonitorActionType.DeleteFile
                || eventArgs.ActionType == FileMonitorActionType.DeleteFolder)
            {
                // Delete events go through at once, without waiting for running syncs. A running
                // sync on that node is aborted when the delete is merged.
                return true;
            }

            string sourceRelativePath = eventArgs.RelativePathBefore;
            string destinationRelativePath = eventArgs.RelativePathAfter;

            // A null path means that side of the event does not apply, so there is no node to
            // check on that side.
            LSRTreeNode nodeSource = sourceRelativePath != null ? GetNodeFromLSRTree(sourceRelativePath, tree) : null;
            LSRTreeNode nodeDestination = destinationRelativePath != null ? GetNodeFromLSRTree(destinationRelativePath, tree) : null;
            // A running task on either the source or the destination path holds back the event.
            if ((nodeSource != null && nodeSource.SyncTaskExecutor != null)
                || (nodeDestination != null && nodeDestination.SyncTaskExecutor != null))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Склеить перемещение файлового объекта
        /// </summary>
        /// <param name="eventArgs">событие файловой системы</param>
        /// <param name="tree">дерево объектов их нового и старого состояния</param>
        public void GlueFileObjectMoveEvent(FileMonitorEventArgs eventArgs, LSRTree tree)
        {
            GlueMoveOrRenameEvent(eventArgs, tree, false);
        }

        /// <summary>
        /// Найти все пары узлов, в которых узел адресат имеет определенный путь
        /// </summary>
        /// <param name="tree">дерево объектов их нового и старого состояния</param>
        /// <param name="destinationRelativePath">относительный путь адресата</param>
        /// <returns>все пары узлов, в которых узел адресат имеет определенный путь</returns>
        private List<LinkedNodes> FindLinkedNodesByDestionation(LSRTree tree, List<SyncTaskType> syncTaskTypes, string destinationRelativePath)
        {
            return tree.GetAllLinkedNodesByPredicate(c =>
            {
                return syncTaskTypes.Contains(c.SyncTaskType)
                    && c.Nodes.Count >= 2
                    && (c.Nodes[1].NodeID == destinationRelativePath);
            });
        }

        /// <summary>
        /// Найти все пары узлов, в которых узел источник имеет определенный относительный путь
        /// </summary>
        /// <param name="tree">дерево объектов их нового и старого состояния</param>
        /// <param name="sourceRelativePath">относительный путь источника</param>
        /// <returns>все пары узлов, в которых узел источник имеет определенный относительный путь</returns>
        private List<LinkedNodes> FindLinkedNodesBySource(LSRTree tree, List<SyncTaskType> syncTaskTypes, string sourceRelativePath)
        {
            return tree.GetAllLinkedNodesByPredicate(c =>
            {
                return syncTaskTypes.Contains(c.SyncTaskType)
                    && c.Nodes.Count >= 1
                    && (c.Nodes[0].NodeID == sourceRelativePath);
            });
        }

        /// <summary>
        /// Склейка события перемещения или переименования файлового объекта
        /// </summary>
        /// <param name="eventArgs">событие файловой системы</param>
        /// <param name="tree">дерево объектов их нового и старого состояния</param>
        /// <param name="isRenameEvent">событие переименования:
        /// true - переименование
        /// false - перемещение</param>
        private void GlueMoveOrRenameEvent(FileMonitorEventArgs eventArgs, LSRTree tree, bool isRenameEvent)
        {
            try
            {
                // When the path before equals the path after, the event only writes a log line and
                // leaves the tree unchanged.
                if (eventArgs.RelativePathAfter != eventArgs.RelativePathBefore)
                {
                    LogWriter.Instance.Write(String.Format("[{0}]:{1} файловый объект:с '{2}' на '{3}' ('{4}')",
                    eventArgs.NodeType == LSRNodeType.Local ? "LocalMonitor" : "RemoteMonitor",
                    isRenameEvent ? "Переименован" : "Перемещен",
                    eventArgs.NameBefore,
                    eventArgs.NameAfter,
                    eventArgs.RelativePathAfter));

                    // The task on the source node is aborted before any paths are rewritten, so a
                    // transfer never goes on under the old path.
                    LSRTreeNode nodeInTree = GetNodeFromLSRTree(eventArgs.RelativePathBefore, tree); // это узел источник
                    AbortSyncTaskExecutor(nodeInTree);

                    // флаг для того, чтобы знать нужно ли добавлять новый узел в дерево (иначе дубл)
                    bool needAddNewNode = true;
                    if (nodeInTree != null)
                    {
                        // это адресат
                        List<SyncTaskType> toFind = eventArgs.NodeType == LSRNodeType.Local ?
                            new List<SyncTaskType> { 
                                SyncTaskType.MoveFileInLocalSystem,
                                SyncTaskType.MoveFolderInLocalSystem,
                                SyncTaskType.RenameFileInLocalSystem,
                                SyncTaskType.RenameFolderInLocalSystem } :
                            new List<SyncTaskType> { 
                                SyncTaskType.MoveFileInRemoteSystem,
                                SyncTaskType.MoveFolderInRemoteSystem,
                                SyncTaskType.RenameFileInRemoteSystem,
                                SyncTaskType.RenameFolderInRemoteSystem };
                        
                        // Looks for an earlier move or rename on the same side whose destination
                        // is the current source. Local events match the "...InLocalSystem" task
                        // types and remote events match the "...InRemoteSystem" ones.
                        List<LinkedNodes> list = FindLinkedNodesByDestionation(tree, toFind, eventArgs.RelativePathBefore);
                        // When such a pair exists, its first node, seen from the opposite side, is
                        // used as the start of the new link. Repeated moves collapse this way.
                        // Example: A→B followed by B→C produces a single link A→C, not two chained
                        // links.
                        string destinationNodeSameRelativePath = list != null && list.Count > 0 ? list[0][0][LSRTreeNode.GetOppositeType(eventArgs.NodeType)].RelativePath : null;
                        
                        TreeNode currentTreeNode = tree.FindByID(eventArgs.RelativePathBefore); // по дереву
                        LSRTreeNode sameDestinationNode = destinationNodeSameRelativePath != null ? GetNodeFromLSRTree(destinationNodeSameRelativePath, tree) : null; // по дереву
                        
                        if (currentTreeNode != null && nodeInTree != null)
                        {
                            // Subnodes are moved to the new path first. The lookup of
                            // RelativePathAfter below only finds a node after this copy has run.
                            CopyMovedOrRenamedSubNodesFromOrigin(eventArgs, tree, currentTreeNode);
                            // Only a folder move can change the paths of other queued events. A
                            // file has no descendants.
                            if (nodeInTree.IsFolderNode)
                                ModifyPathOfTouchedEvents(eventArgs, tree, currentTreeNode);

                            // создание объекта, который является на данный момент "тенью" файла/папки до синхронизации
                            LSRTreeNode renamedValue = GetNodeFromLSRTree(eventArgs.RelativePathAfter, tree); // по дереву

                            LinkedNodes linkedNodes = null;
                            if (isRenameEvent)
                                // создание связи узлов в дереве
                                linkedNodes = AddRenameLinkedNodes(eventArgs.NodeType, sameDestinationNode ?? nodeInTree, renamedValue, tree);
                            else
                                linkedNodes = AddMoveLinkedNodes(eventArgs.NodeType, sameDestinationNode ?? nodeInTree, renamedValue, tree);

                            if (linkedNodes != null)
                            {
                                // Other pending links that point inside the moved folder are
                                // repointed to the nodes at the new paths.
                                if (nodeInTree.IsFolderNode)
                                    ModifyPathOfTouchedLinkedNodes(eventArgs, tree, currentTreeNode, linkedNodes);

                                // A link was created, so the new path must not also be added as a
                                // plain new node. That would make a duplicate.
                                needAddNewNode = false;

                                // The earlier links are removed only after the new link exists. If
                                // no link was made, the earlier ones stay.
                                DeletePrevMoveRenameLinkedNodes(eventArgs, tree, list);
                            }
                        }
                    }

                    // добавление нового объекта и создания связи для него в дереве
                    if (needAddNewNode)
                        AddNewNode(eventArgs.RelativePathAfter, eventArgs.NodeType, tree);
                }
                else
                {
                    LogWriter.Instance.Write(String.Format("[{0}]:Внимание! Попытка переименовать файловый объект:с '{1}' на '{2}' ('{3}')",
                    eventArgs.NodeType == LSRNodeType.Local ? "LocalMonitor" : "RemoteMonitor",
                    eventArgs.NameBefore,
                    eventArgs.NameAfter,
                    eventArgs.RelativePathAfter), LogType.ExtraFine);
                }
            }
            catch (Exception e)
            {
                LogWriter.Instance.Write(e);
            }
        }

        /// <summary>
        /// Rewrites the paths of pending links that are not running and point under the moved
        /// folder. Only links going in the same direction as the event are changed: local events
        /// change local-to-remote tasks, and remote events change the others.
        /// </summary>
        private void ModifyPathOfTouchedLinkedNodes(FileMonitorEventArgs eventArgs, LSRTree tree, TreeNode treeNode, LinkedNodes currentLinkedNodes)
        {
            // находим затронутые связи и изменяем их путь (то есть заменяем старый путь на новый путь)
            int? indexOf = null;
            for (int i = 0; i < tree.LinkedNodes.Count; ++i)
            {
                LinkedNodes linkedNodes = tree.LinkedNodes[i];
                // Links with a running executor on either node are skipped, and so is the link
                // that was just created.
                if (linkedNodes.Nodes.Count == 2
                    && linkedNodes.Nodes[0].SyncTaskExecutor == null
                    && linkedNodes.Nodes[1].SyncTaskExecutor == null
                    && !linkedNodes.Equals(currentLinkedNodes))
                {
                    if (eventArgs.NodeType == LSRNodeType.Local && SyncTask.isActionFromLocalToRemote(linkedNodes.SyncTaskType)
                        || eventArgs.NodeType == LSRNodeType.Remote && !SyncTask.isActionFromLocalToRemote(linkedNodes.SyncTaskType))
                    {
                        for (int j = linkedNodes.Nodes.Count - 1; j >= 0; --j)
                        {
                            // This is a plain prefix test. A sibling whose name starts with the
                            // old folder name also matches, so "a\b" matches "a\bc".
                            if (linkedNodes[j].NodeID.StartsWith(eventArgs.RelativePathBefore))
                            {
                                indexOf = indexOf ?? i;
                                string newPath = StringHelper.ReplaceFirst(linkedNodes[j].NodeID, eventArgs.RelativePathBefore, eventArgs.RelativePathAfter);
                                var treeNodeApropriate = tree.FindByID(newPath);
                                // A node is replaced only when the new path already exists in the
                                // tree. Otherwise the link keeps its old node.
                                if (treeNodeApropriate != null && treeNodeApropriate.Data != null)
                                { // меняем путь
                                    linkedNodes[j] = treeNodeApropriate.Data as LSRTreeNode;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Queued events on the same side that refer to paths under the moved folder are rewritten.
        /// They would otherwise target the old location when they are merged later.
        /// </summary>
        private void ModifyPathOfTouchedEvents(FileMonitorEventArgs eventArgs, LSRTree tree, TreeNode treeNode)
        {
            // находим события, которые перемещаются из ветки treeNode и изменяем их путь (то есть заменяем старый путь на новый путь)
            if (MonitorEventsList.Count > 0)
            {
                // Events are changed in place. The list is only read here, not resized, and this
                // runs while TryToGlueEvents holds the lock.
                for (int i = MonitorEventsList.Count - 1; i >= 0; --i)
                {
                    FileMonitorEventArgs fmea = MonitorEventsList[i];
                    // Equals keeps the current event from rewriting itself.
                    if (fmea.NodeType == eventArgs.NodeType && !fmea.Equals(eventArgs))
                    {
                        if (fmea.RelativePathBefore != null && fmea.RelativePathBefore.StartsWith(eventArgs.RelativePathBefore))
                        {
                            // ReplaceFirst replaces only the first occurrence of the old prefix.
                            // Example: with the move "a\"→"x\", the path "a\b\a\f" becomes
                            // "x\b\a\f".
                            fmea.RelativePathBefore = StringHelper.ReplaceFirst(fmea.RelativePathBefore, eventArgs.RelativePathBefore, eventArgs.RelativePathAfter);
                        }
                        if (fmea.RelativePathAfter != null && fmea.RelativePathAfter.StartsWith(eventArgs.RelativePathBefore))
                        {
                            fmea.RelativePathAfter = StringHelper.ReplaceFirst(fmea.RelativePathAfter, eventArgs.RelativePathBefore, eventArgs.RelativePathAfter);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Переименованние/перемещение файла/папки инициирует переименование тени и детей тени
        /// (так как бдует заблокировано, при том условии, что мы синхронизируем узел). Поэтому
        /// будем дублировать структуру переименованного дерева. При этом нам также стоит
        /// учитывать, что слой local отличается от слоя remote в плане файлов/папок в данном
        /// узле, так что воспользуемся существующей структурой. И победим. :)
        /// </summary>
        /// <param name="eventArgs">событие файловой системы</param>
        /// <param name="tree">дерево объектов их нового и старого состояния</param>
        /// <param name="treeNode">название файла/папки, находящихся в дереве</param>
        private void CopyMovedOrRenamedSubNodesFromOrigin(FileMonitorEventArgs eventArgs, LSRTree tree, TreeNode treeNode)
        {
            // путь родителя, который будет заменяться на другой путь родителя
            string replacedParentPath = "";
            // These two strings are filled only when the node at RelativePathBefore is visited.
            // Descendants depend on that node being visited before them; before that, the strings
            // are empty.
            string newParentPath = "";

            BaseVisitor visitor = new BaseVisitor();
            visitor.BeforeVisitNodeHandler = (currentNode, level, startVisitNode) =>
            {
                var lsrNodeInTree = (LSRTreeNode)currentNode.Data;
                var currMetaData = lsrNodeInTree[eventArgs.NodeType];
                bool isRenameParent = lsrNodeInTree.NodeID == eventArgs.RelativePathBefore;
                if (currMetaData != null && isRenameParent)
                {
                    // Only the root of the move takes the new name and date. Its parent path is
                    // then recalculated from the new relative path.
                    currMetaData.Name = eventArgs.NameAfter;
                    currMetaData.ModifyDate = eventArgs.DateTime;
                    replacedParentPath = currMetaData.RelativePath;
                    newParentPath = currMetaData.RelativePath = eventArgs.RelativePathAfter;

                    // если стоит отметку, что родителя необходимо переименовать, то ему стоит
                    // переименовать не только сам его, но и его путь. А для детей родителя
                    // заменить родителя лишь в пути. А в противном случае не производим дополнительных
                    // манипуляций с путем.
                    currMetaData.ParentRelativePath = FileSystemObjectMetaData.GetParentRelativePath(
                            currMetaData.RelativePath, currMetaData.Name, currMetaData.FileObjectType);
                }
                else if (currMetaData != null)
                {
                    // для этих детей заменим родителя в пути
                    currMetaData.RelativePath = StringHelper.ReplaceFirst(currMetaData.RelativePath, replacedParentPath, newParentPath);
                    // Descendants keep their names. Only the old parent prefix in their paths is
                    // swapped for the new one.
                    currMetaData.ParentRelativePath = StringHelper.ReplaceFirst(currMetaData.ParentRelativePath, replacedParentPath, newParentPath);
                }

                if (currMetaData != null)
                {
                    tree.AddValueToNode(currMetaData, eventArgs.NodeType);
                }
                else
                {
                    // When this side has no metadata, the node is read again from the provider at
                    // the new path.
                    AddNewNode(eventArgs.RelativePathAfter, eventArgs.NodeType, tree);
                }

                // Clearing this side at the old node makes the old position look absent on this
                // side. CheckSynchronizationOfNode then reevaluates it.
                lsrNodeInTree[eventArgs.NodeType] = null;
                tree.CheckSynchronizationOfNode(lsrNodeInTree);
            };

            tree.VisitAllFromSelectedNode(treeNode, visitor);
        }

        /// <summary>
        /// Удалить линкованные узлы move/rename по которым ранее перемещался файл/папка
        /// </summary>
        /// <param name="tree">дерево</param>
        /// <param name="prevLinkedNodes">предыдущие линкованные узлы</param>
        private void DeletePrevMoveRenameLinkedNodes(FileMonitorEventArgs eventArgs, LSRTree tree, List<LinkedNodes> prevLinkedNodes)
        {
            // иначе удаляем старые узлы из дерева, ибо мы их только что перенесли
            if (prevLinkedNodes != null && prevLinkedNodes.Count > 0)
            {
                foreach (LinkedNodes ln in prevLinkedNodes)
                {
                    // Pairs with fewer than two nodes have no destination to clear, but they are
                    // still removed from the tree.
                    if (ln.Count >= 2)
                    {
                        // The earlier destination on this side is now stale, because the object
                        // has moved on from it.
                        ln[1][eventArgs.NodeType] = null;
                            tree.CheckSynchronizationOfNode(ln[1]);
                    }
                    tree.RemoveLinkedNodes(ln);
                }
            }
        }
        #endregion

        #region Склейка событий добавления файла или папки

        /// <summary>
        /// Когда файл/папка добавляется, то структура дерева меняется, добавляется "тень" запущенных процессов
        /// </summary>
        /// <param name="eventArgs">событие файловой системы</param>
        /// <param name="tree">дерево объектов их нового и старого состояния</param>
        public void GlueFileObjectAddEvent(FileMonitorEventArgs eventArgs, LSRTree tree)
        {
            try
            {
                LogWriter.Instance.Write(String.Format("[{0}]:Добавлен файловый объект:'{1}' ('{2}')",
                eventArgs.NodeType == LSRNodeType.Local ? "LocalMonitor" : "RemoteMonitor",
                eventArgs.NameAfter,
                eventArgs.RelativePathAfter));

                AddNewNode(eventArgs.RelativePathAfter, eventArgs.NodeType, tree);
            }
            catch (Exception e)
            {
                LogWriter.Instance.Write(e);
            }
        }

        #endregion

        #region Склейка событий изменения файла или папки

        /// <summary>
        /// Когда файл изменяется, то структура дерева НЕ меняется, обновляется его метаданные 
        /// </summary>
        /// <param name="eventArgs">событие файловой системы</param>
        /// <param name="tree">дерево объектов их нового и старого состояния</param>
        public void GlueFileObjectChangeEvent(FileMonitorEventArgs eventArgs, LSRTree tree)
        {
            try
            {
                LogWriter.Instance.Write(String.Format("[{0}]:Изменен файловый объект:'{1}' ('{2}')",
                eventArgs.NodeType == LSRNodeType.Local ? "LocalMonitor" : "RemoteMonitor",
                eventArgs.NameAfter,
                eventArgs.RelativePathAfter));

                // если такой узел существует в дереве, то обновляем его данные, иначе регистрируем
                LSRTreeNode nodeInTree = GetNodeFromLSRTree(eventArgs.RelativePathAfter, tree);

                AbortSyncTaskExecutor(nodeInTree);

                if (nodeInTree == null)
                {
                    AddNewNode(eventArgs.RelativePathAfter, eventArgs.NodeType, tree);
                }
                else
                {
                    // опираемся на объект той же системы
                    FileSystemObjectMetaData currMetaData = nodeInTree[eventArgs.NodeType];

                    // если по какой-то причине элемент относительно собственной стороны не найден (а найден с противоположной),
                    // то берем объект противоположной стороны
                    if (currMetaData == null)
                    {
                        // When this side has no record, the opposite side's metadata object is
                        // used. It is then also stored under this side.
                        currMetaData = nodeInTree[LSRTreeNode.GetOppositeType(eventArgs.NodeType)];
                    }

                    // Size -1 and null hashes mark the object as needing to be measured again, so
                    // old values are not compared against new content.
                    currMetaData.ModifyDate = eventArgs.DateTime;
                    // сброс размера
                    currMetaData.Size = -1;

                    // нужно обновить
                    currMetaData.MD5 = null;
                    currMetaData.RangeMD5 = null;

                    nodeInTree[eventArgs.NodeType] = currMetaData;

                    // если существует одна или оба записи относительно файла null, то узел ожидает синхронизации
                    nodeInTree.NeedToSpecify = nodeInTree[eventArgs.NodeType] == null
                              || nodeInTree[LSRTreeNode.GetOppositeType(eventArgs.NodeType)] == null;

                    // проверим на необходимость синхронизации и синхронизируем если необходимо
                    tree.CheckSynchronizationOfNode(nodeInTree);
                }
            }
            catch (Exception e)
            {
                LogWriter.Instance.Write(e);
            }
        }
        #endregion

        #region Склейка событий копирования файла или папки

        /// <summary>
        /// При копировании происходит очень странное явление: создается новый объект файл/папка (дубликат файла/папки) вместе с этим
        /// контролируемый процесс дублируется, а это значит, что необходимо создавать для цепочки связей дубликат файла/папки
        /// </summary>
        /// <param name="eventArgs">событие файловой системы</param>
        /// <param name="tree">дерево объектов их нового и старого состояния</param>
        public void GlueFileObjectCopyEvent(FileMonitorEventArgs eventArgs, LSRTree tree)
        {
            try
            {
                // копирование объекта самого в себя игнорируем
                if (eventArgs.RelativePathBefore != eventArgs.RelativePathAfter)
                {
                    LogWriter.Instance.Write(String.Format("[{0}]:Скопирован файловый объект:из '{1}' в '{2}' ('{3}')",
                    eventArgs.NodeType == LSRNodeType.Local ? "LocalMonitor" : "RemoteMonitor",
                    eventArgs.RelativePathBefore,
                    eventArgs.RelativePathAfter,
                    eventArgs.NameAfter));

                    LSRTreeNode nodeInTree = GetNodeFromLSRTree(eventArgs.RelativePathBefore, tree);
                    AbortSyncTaskExecutor(nodeInTree);

                    // A copy is linked only when the source exists on both sides. Otherwise the
                    // new path is added as a fresh node.
                    if (nodeInTree != null && nodeInTree[eventArgs.NodeType] != null && nodeInTree[LSRTreeNode.GetOppositeType(eventArgs.NodeType)] != null)
                    {
                        // мета информацию копии получаем от провайдера по новому пути
                        AddNewNode(eventArgs.RelativePathAfter, eventArgs.NodeType, tree);

                        // находим узел и назначаем ему "тень" файла/папки
                        LSRTreeNode addedValue = GetNodeFromLSRTree(eventArgs.RelativePathAfter, tree);
                        AddCopyLinkedNodes(eventArgs.NodeType, nodeInTree, addedValue, tree);
                    }
                    else
                    {
                        AddNewNode(eventArgs.RelativePathAfter, eventArgs.NodeType, tree);
                    }
                }
                else
                {
                    LogWriter.Instance.Write(String.Format("[{0}]:Внимание! Попытка копировать файловый объект:из '{1}' в '{2}' ('{3}')",
                    eventArgs.NodeType == LSRNodeType.Local ? "LocalMonitor" : "RemoteMonitor",
                    eventArgs.RelativePathBefore,
                    eventArgs.RelativePathAfter,
                    eventArgs.NameAfter), LogType.ExtraFine);
                }
            }
            catch (Exception e)
            {
                LogWriter.Instance.Write(e);
            }
        }
        #endregion

        #region Склейка событий удаления файла или папки
        /// <summary>
        /// При удалении файл/папка удаляется, а структура дерева меняется - его уже нет в дереве, так как он удалился 
        /// </summary>
        /// <param name="eventArgs">событие файловой системы</param>
        /// <param name="tree">дерево объектов их нового и старого состояния</param>
        public void GlueFileObjectDeleteEvent(FileMonitorEventArgs eventArgs, LSRTree tree)
        {
            try
            {
                string relativePath = eventArgs.RelativePathBefore;
                LSRTreeNode nodeInTree = GetNodeFromLSRTree(relativePath, tree);

                if (nodeInTree == null)
                {
                    // A folder may be stored with or without a trailing backslash, so the other
                    // form is tried as well. Example: "a\b\" becomes "a\b", and "a\b" becomes
                    // "a\b\".
                    relativePath = relativePath.EndsWith('\\'.ToString()) ? relativePath.Substring(0, relativePath.Length - 1) : relativePath + '\\';
                    nodeInTree = GetNodeFromLSRTree(relativePath, tree);
                }

                if (nodeInTree != null)
                {
                    LogWriter.Instance.Write(String.Format("[{0}]:Удален файловый объект:'{1}' ('{2}')",
                        eventArgs.NodeType == LSRNodeType.Local ? "LocalMonitor" : "RemoteMonitor",
                        eventArgs.NameBefore,
                        eventArgs.RelativePathBefore));

                    // A sync running on the deleted object is aborted before the node is removed.
                    AbortSyncTaskExecutor(nodeInTree);

                    // The removal uses the path form that was actually found. It acts only on this
                    // side's record, with the final flag passed as true.
                    tree.RemoveByIDAndType(relativePath, eventArgs.NodeType, true);
                }
            }
            catch (Exception e)
            {
                LogWriter.Instance.Write(e);
            }
        }
        #endregion

        #region Регистрация событий

        public void AppendFileObjectRenameEvent(FileMonitorEventArgs eventArgs, LSRTree tree)
        {
            RegisterEvent(eventArgs);
        }

        public void AppendFileObjectMoveEvent(FileMonitorEventArgs eventArgs, LSRTree tree)
        {
            RegisterEvent(eventArgs);
        }

        public void AppendFileObjectAddEvent(FileMonitorEventArgs eventArgs, LSRTree tree)
        {
            RegisterEvent(eventArgs);
        }

        public void AppendFileObjectChangeEvent(FileMonitorEventArgs eventArgs, LSRTree tree)
        {
            RegisterEvent(eventArgs);
        }

        public void AppendFileObjectCopyEvent(FileMonitorEventArgs eventArgs, LSRTree tree)
        {
            RegisterEvent(eventArgs);
        }

        public void AppendFileObjectDeleteEvent(FileMonitorEventArgs eventArgs, LSRTree tree)
        {
            RegisterEvent(eventArgs);
        }
        #endregion

        #region Вспомогательные методы

        /// <summary>
        /// Получить узел из дерева
        /// </summary>
        /// <param name="nodeID">относительный путь до файла/папки и его расширения, выступающее в роли идентификатора узла</param>
        /// <param name="tree">дерево объектов их нового и старого состояния</param>
        /// <returns>узел или null - если узла не оказалось в дереве</returns>
        private LSRTreeNode GetNodeFromLSRTree(string nodeID, LSRTree tree)
        {
            // The lookup uses the exact path as the ID. A trailing backslash makes it a different
            // key.
            TreeNode tn = tree.FindByID(nodeID);
            if (tn != null && tn.Data != null)
            {
                return (LSRTreeNode)tn.Data;
            }
            else
            {
                LogWriter.Instance.Write(String.Format("Узел ({0}) не найден", nodeID), LogType.ExtraFine);
            }
            return null;
        }

        /// <summary>
        /// Добавить новый узел в дерево
        /// </summary>
        /// <param name="relativePath">относительный путь до файла/папки и его расширения, выступающее в роли идентификатора узла</param>
        /// <param name="nodeType">тип узла</param>
        /// <param name="tree">дерево объектов их нового и старого состояния</param>
        private void AddNewNode(string relativePath, LSRNodeType nodeType, LSRTree tree)
        {
            // The provider for the side that raised the event is used. Both provider types must be
            // registered through Init, or the lookup throws.
            ISyncProvider syncProvider = SyncProviders[nodeType == LSRNodeType.Local ? SyncProviderType.Local : SyncProviderType.Remote];
            FileSystemObjectMetaData fileObjinfo = null;

            fileObjinfo = syncProvider.GetFileSystemObjectMetaDataByRelativePath(relativePath, false);
            // When the provider returns no metadata, the call changes nothing.
            if (fileObjinfo != null)
            {
                tree.AddValueToNode(fileObjinfo, nodeType);
            }
        }

        /// <summary>
        /// Создать линкованные узлы rename
        /// </summary>
        /// <param name="nodeTypeByMonitor">тип узла по монитору файловой системы, сигнализирующий о событии:
        /// true - монитор локальной файловой системы
        /// false - монитор удаленной файловой системы</param>
        /// <param name="nodeInTree">узел, который должен быть в дереве</param>
        /// <param name="renamedValue">то, что стало</param>
        /// <param name="tree">дерево объектов их нового и старого состояния</param>
        private LinkedNodes AddRenameLinkedNodes(LSRNodeType nodeTypeByMonitor, LSRTreeNode nodeInTree, LSRTreeNode renamedValue, LSRTree tree)
        {
            if (renamedValue != null)
            {
                // By convention, index 0 is the source and index 1 is the destination.
                // FindLinkedNodesBySource and FindLinkedNodesByDestionation depend on this.
                LinkedNodes linkedNodes = new LinkedNodes
                {
                    Nodes = new List<LSRTreeNode> { nodeInTree, renamedValue },
                };
                if (renamedValue.IsFolderNode)
                {
                    // The task type is named after the side of the monitor that reported the
                    // event. A folder or file task is chosen from the new node.
                    linkedNodes.SyncTaskType = nodeTypeByMonitor == LSRNodeType.Local ? SyncTaskType.RenameFolderInLocalSystem : SyncTaskType.RenameFolderInRemoteSystem;
                }
                else
                {
                    linkedNodes.SyncTaskType = nodeTypeByMonitor == LSRNodeType.Local ? SyncTaskType.RenameFileInLocalSystem : SyncTaskType.RenameFileInRemoteSystem;
                }
                tree.AddLinkedNodes(linkedNodes);
                return linkedNodes;
            }
            return null;
        }

        /// <summary>
        /// Создать линкованные узлы move
        /// </summary>
        /// <param name="nodeTypeByMonitor">тип узла по монитору файловой системы, сигнализирующий о событии:
        /// true - монитор локальной файловой системы
        /// false - монитор удаленной файловой системы</param>
        /// <param name="nodeInTree">узел, который должен быть в дереве</param>
        /// <param name="movedValue">то, что стало</param>
        /// <param name="tree">дерево объектов их нового и старого состояния</param>
        private LinkedNodes AddMoveLinkedNodes(LSRNodeType nodeTypeByMonitor, LSRTreeNode nodeInTree, LSRTreeNode movedValue, LSRTree tree)
        {
            if (movedValue != null)
            {
                LinkedNodes linkedNodes = new LinkedNodes
                {
                    Nodes = new List<LSRTreeNode> { nodeInTree, movedValue }
                };
                if (movedValue.IsFolderNode)
                {
                    linkedNodes.SyncTaskType = nodeTypeByMonitor == LSRNodeType.Local ? SyncTaskType.MoveFolderInLocalSystem : SyncTaskType.MoveFolderInRemoteSystem;
                }
                else
                {
                    linkedNodes.SyncTaskType = nodeTypeByMonitor == LSRNodeType.Local ? SyncTaskType.MoveFileInLocalSystem : SyncTaskType.MoveFileInRemoteSystem;
                }
                tree.AddLinkedNodes(linkedNodes);
                return linkedNodes;
            }
            return null;
        }

        /// <summary>
        /// Создать линкованные узлы copy
        /// </summary>
        /// <param name="nodeTypeByMonitor">тип узла по монитору файловой системы, сигнализирующий о событии:
        /// true - монитор локальной файловой системы
        /// false - монитор удаленной файловой системы</param>
        /// <param name="nodeInTree">узел, который должен быть в дереве</param>
        /// <param name="addedValue">то, что стало</param>
        /// <param name="tree">дерево объектов их нового и старого состояния</param>
        private void AddCopyLinkedNodes(LSRNodeType nodeTypeByMonitor, LSRTreeNode nodeInTree, LSRTreeNode addedValue, LSRTree tree)
        {
            if (addedValue != null)
            {
                LinkedNodes linkedNodes = new LinkedNodes
                {
                    Nodes = new List<LSRTreeNode> { nodeInTree, addedValue }
                };
                if (addedValue.IsFolderNode)
                {
                    linkedNodes.SyncTaskType = nodeTypeByMonitor == LSRNodeType.Local ? SyncTaskType.CopyFolderInLocalSystem : SyncTaskType.CopyFolderInRemoteSystem;
                }
                else
                {
                    linkedNodes.SyncTaskType = nodeTypeByMonitor == LSRNodeType.Local ? SyncTaskType.CopyFileInLocalSystem : SyncTaskType.CopyFileInRemoteSystem;
                }
                tree.AddLinkedNodes(linkedNodes);
            }
        }

        /// <summary>
        /// Проверка на наличие событий для склейки
        /// </summary>
        /// <returns>Если:
        /// true - то событий для склейки нет (что даже хорошо)
        /// false - то еще есть события для склейки</returns>
        public bool IsEmpty()
        {
            // This is read without the lock, so the answer may already be out of date when it is
            // returned.
            return MonitorEventsList.Count == 0;
        }
        #endregion
    }
}
