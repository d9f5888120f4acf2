using NormeVio.Common;
using NormeVio.DomainModel.Contracts;
using NormeVio.DomainModel.Models;
using NormeVio.DomainModel.Models.Common;
using System;
using System.Collections.Generic;

namespace NormeVio.DomainModel.Logic.SyncTaskExecutors
{
	/// <summary>
	/// Класс для синхронизации перемешения/переименования ноды
	/// </summary>
	public class MoveRenameSyncStrategy : BaseSyncStrategy
	{
		/// <summary>
		/// Метод, осуществляющий синхронизацию узлов
		/// </summary>
		/// <exception cref="Exception">Возникнет, если провалится любая операция производимая в методе</exception>
		public override SyncTaskStatus SyncNodes(SyncTask task)
		{
			// The item is moved or renamed first; the pending link for this same pair and task
			// type is dropped only after that succeeds, so a thrown error leaves it queued.
			MoveOrRenameNodes(task);
			Tree.RemoveLinkedNodesByPredicate(c => c.Nodes[0] != null &&
			                                       c.Nodes[1] != null &&
			                                       c.Nodes[0].NodeID == task.LinkedNodes[0].NodeID &&
			                                       c.Nodes[1].NodeID == task.LinkedNodes[1].NodeID &&
			                                       c.SyncTaskType == task.LinkedNodes.SyncTaskType);
			return SyncTaskStatus.SuccessfulCompleteTask;
		}
		
		/// <summary>
		/// Перемещает или переименовывает листовые ноды
		/// </summary>
		/// <param name="task">объект, описывающий задачу синхронизации</param>
		/// <exception cref="Exception">Возникнет, если провалится любая операция производимая в методе</exception>
		private void MoveOrRenameNodes(SyncTask task)
		{
			// перемещение узлов
			if (task.LinkedNodes != null && task.LinkedNodes.Count == 2)
			{
				try
				{
					
					// && binds tighter than ||, so a formal document as destination is refused for
					// any task type, while a formal source is refused only for a remote rename.
					if (task.SyncTaskType == SyncTaskType.RenameFileInRemoteSystem && task.Source.IsFormalizedFile || task.Destination.IsFormalizedFile)
					{
                        LogWriter.Instance.Write(string.Format("Попытка переименовать формализованный документ (RelativePath='{0}')", task.Source.RelativePath), LogType.NodeError);
						throw new TORVOVIADiskException("Попытка переименовать формализованный документ");
					}
					ExecuteSyncTask(task);

					// Children are collected before the tree is rewritten, because afterwards they
					// can no longer be found under the old ID.
					var subNodesBefore = GetDictionaryOfSubNodes(task.LSRTree, task.LinkedNodes[0].NodeID);
					// The old node's sync value is handed over so the new node keeps its sync
					// record, with name and paths updated, instead of being rebuilt from scratch.
					SpecifyNodesAfterExecute(task.LinkedNodes[1], task.LSRTree, task.LinkedNodes[0][LSRNodeType.Sync]);

					SpecifyNodesAfterMoveOrRename(task.LinkedNodes[0], task.LinkedNodes[1], task.LSRTree, task.IsActionFromLocalToRemote, subNodesBefore);
					SpecifyLinkedNodesAfterMoveOrRename(task.LinkedNodes[0], task.LinkedNodes[1], task.LSRTree, task.IsActionFromLocalToRemote, task.LinkedNodes);

					// The old node is released before it is removed; removal takes its whole
					// subtree with it, so every step that still needs the old children must run
					// above this line.
					SyncTaskExecutor.ReleaseNodes(task.LSRTree, task.LinkedNodes[0]);
					task.LSRTree.RemoveByID(task.LinkedNodes[0].NodeID, false);
					
				}
				catch (Exception e)
				{
					// A thread abort is rethrown without marking the link for disconnection, so an
					// aborted worker does not drop a link that may still be valid.
					if (!(e is System.Threading.ThreadAbortException))
					{
						task.LinkedNodes.NeedToBeDisconnected = true;
					}
					throw;
				}
			}
			else
			{
				// Any link set other than exactly two nodes, including null, is rejected before
				// anything is touched.
				throw new TORVOVIADiskException("Неправильные параметры в методе 'MoveCopySyncStrategy.SyncNodes'");
			}
		}

		/// <summary>
		/// Заменяет в связанных ссылках ссылки на ноды до перемещения на ссылки на ноды после
		/// </summary>
		/// <param name="nodeBefore">Нода до перемещения</param>
		/// <param name="nodeAfter">Нода после перемещения</param>
		/// <param name="tree">Дерево</param>
		/// <param name="isActionFromLocalToRemote">Источник перемещения - локальный?</param>
		/// <param name="currentLinkedNodes">Связанные ссылки задачи синхронизации</param>
		private void SpecifyLinkedNodesAfterMoveOrRename(LSRTreeNode nodeBefore, LSRTreeNode nodeAfter, LSRTree tree, bool isActionFromLocalToRemote, LinkedNodes currentLinkedNodes)
		{
			// Links are fetched by the old ID, because link nodes under the moved item still carry
			// paths that begin with it.
			var nodesFromDb = tree.FindLinkedNodesContainsRelativePath(nodeBefore.NodeID);
			if (nodesFromDb != null && nodesFromDb.Count > 0)
			{
				// The walk runs backwards so that RemoveLinkedNodes can drop entries from this
				// list without skipping any.
				for (int j = nodesFromDb.Count - 1; j >= 0; j--)
				{
					bool isNeedRemoveLinkedNodes = false;
					LinkedNodes linkedNodes = nodesFromDb[j];
					// The task's own link is skipped; SyncNodes removes it by predicate after the
					// move.
					if (!ReferenceEquals(currentLinkedNodes, linkedNodes))
					{
						if (linkedNodes.Count > 0)
						{
							for (int k = linkedNodes.Count - 1; k >= 0; k--)
							{
								// Only the first match of the old ID is replaced, so "a/b" moved
								// to "c" turns "a/b/x" into "c/x".
								string newNodeId = StringHelper.ReplaceFirst(linkedNodes[k].NodeID, nodeBefore.NodeID,
								                                             nodeAfter.NodeID);
								var tmpNode = tree.FindByID(newNodeId);
								if (tmpNode != null && tmpNode.Data != null)
								{
									linkedNodes[k] = (LSRTreeNode)tmpNode.Data;
								}
								else
								{
									// One child missing under the new path is enough to drop the
									// whole link, since a partly re-pointed link would mix old and
									// new nodes.
									isNeedRemoveLinkedNodes = true;
									break;
								}
							}
						}
						if (isNeedRemoveLinkedNodes)
						{
							// сюда мы попадаем в том случае, если в силу того, что на момент запуска агента эти ноды не отрендерились,
							// получить ссылки на них, и модифицировать связанные с ними ссылки на LinkedNodes, не можем. Это допустимо, так как файлы и папки мы переименовали.
							tree.RemoveLinkedNodes(linkedNodes);
						}

					}
				}
			}
		}

		/// <summary>
		/// Получает по ID ноды дочерние ноды, с ключами - ID нод. Нода, чей ID был передан в параметре, в коллекцию не включается.
		/// </summary>
		/// <param name="tree">Дерево нод</param>
		/// <param name="relativePath">ID ноды</param>
		/// <returns>Коллекция нод</returns>
		private Dictionary<string, TreeNode> GetDictionaryOfSubNodes(LSRTree tree, string relativePath)
		{
			var result = new Dictionary<string, TreeNode>();
			var stateVisitor = new BaseVisitor();
			var node = tree.FindByID(relativePath);
			if (node != null)
			{
				// получаем коллекцию дочерних нод (относящихся к той, по которой производим перемещение)
				stateVisitor.BeforeVisitNodeHandler =
					delegate(TreeNode currentNode, int level, TreeNode startVisitNode)
					{
						// The start node is left out, so only its descendants are returned; an
						// unknown ID gives an empty dictionary.
						if (relativePath != currentNode.NodeID)
						{
							result[currentNode.NodeID] = currentNode;
						}
					};
				tree.VisitAllFromSelectedNode(node, stateVisitor);
			}
			return result;
		}

		/// <summary>
		/// Модифицирует поля нод после перемещения или переименования
		/// </summary>
		/// <param name="nodeBefore">Нода до перемещения</param>
		/// <param name="nodeAfter">Нода после перемещения</param>
		/// <param name="tree">Дерево</param>
		/// <param name="isActionFromLocalToRemote">Источник перемещения - локальный?</param>
		/// <param name="subNodesBefore">Нода до перемещения с подчиненными</param>
		private void SpecifyNodesAfterMoveOrRename(LSRTreeNode nodeBefore, LSRTreeNode nodeAfter, LSRTree tree, bool isActionFromLocalToRemote, Dictionary<string, TreeNode> subNodesBefore)
		{
			// нужно изменить поля ParentRelativePath и RelativePath- т.к. изменилось их местоположение
			var node = tree.FindByID(nodeAfter.NodeID);
			if (node != null)
			{
				var keysCollection = subNodesBefore.Keys;
				foreach (string relativePath in keysCollection)
				{
					var tnode = subNodesBefore[relativePath];
					// Tree nodes without an LSRTreeNode payload, such as placeholder parents, are
					// skipped.
					if (tnode.Data != null && tnode.Data is LSRTreeNode)
					{
						var lsrNode = tnode.Data as LSRTreeNode;
						var sync = lsrNode[LSRNodeType.Sync];
						FileSystemObjectMetaData other = null;
						if (sync != null)
						{
							ModifyRelativePath(nodeAfter, nodeBefore, sync);
							tree.AddValueToNode(sync, LSRNodeType.Sync, false);
						}
						// Only the sync value and the side opposite to the action's source are
						// rewritten; the source side is expected to carry the new path already.
						other = isActionFromLocalToRemote ? lsrNode[LSRNodeType.Remote] : lsrNode[LSRNodeType.Local];
						if (other != null)
						{
							ModifyRelativePath(nodeAfter, nodeBefore, other);
							tree.AddValueToNode(other, isActionFromLocalToRemote ? LSRNodeType.Remote : LSRNodeType.Local, false);
						}
						
					}
				}

			}
		}

		/// <summary>
		/// Rewrites only the first match of the old ID in both paths; the metadata object is
		/// changed in place.
		/// </summary>
		private static void ModifyRelativePath(LSRTreeNode nodeAfter, LSRTreeNode nodeBefore,
		                                       FileSystemObjectMetaData fileSystemObjectMetaData)
		{
			fileSystemObjectMetaData.ParentRelativePath =
				StringHelper.ReplaceFirst(fileSystemObjectMetaData.ParentRelativePath, nodeBefore.NodeID, nodeAfter.NodeID);

			fileSystemObjectMetaData.RelativePath = StringHelper.ReplaceFirst(fileSystemObjectMetaData.RelativePath, nodeBefore.NodeID, nodeAfter.NodeID);
		}

		/// <summary>
		/// Метод, модифицирующий ноду в LSRTree после выполнения задачи синхронизации для нее.
		/// </summary>
		/// <param name="node">Кандидат на выполнение задачи синхронизации</param>
		/// <param name="lsrTree">LSRTree, в котором линии синхронизации</param>
		/// <param name="prevSyncValue">значение синхронизации ноды, до текущей операции</param>
		protected void SpecifyNodesAfterExecute(LSRTreeNode node, LSRTree lsrTree, FileSystemObjectMetaData prevSyncValue)
		{
			var tNode = lsrTree.FindByID(node.NodeID);
			if (tNode != null)
			{
                LogWriter.Instance.Write(string.Format("BaseSyncStrategy.SpecifyNodesAfterExecute"), LogType.Debug);
				if (prevSyncValue == null)
				{
					SpecifyNode(node);
				}
				else
				{
					SpecifyNode(node, false);
					// The name comes from the side the action started on: the local side for
					// local-to-remote, otherwise the remote side.
					prevSyncValue.Name = node[node.IsActionFromLocalToRemote ? LSRNodeType.Local : LSRNodeType.Remote].Name;
					prevSyncValue.RelativePath = node.NodeID;
					prevSyncValue.ParentRelativePath = node.ParentNodeID;
					node[LSRNodeType.Sync] = prevSyncValue;
				}
				lsrTree.CheckSynchronizationOfNode(node);
			}
		}

		/// <summary>
		/// Метод позиционирующий ноду
		/// </summary>
		/// <param name="node">нода</param>
		protected void SpecifyNode(LSRTreeNode node)
		{
			var localObject = SyncTaskEnvironment.SyncProviders[SyncProviderType.Local].GetFileSystemObjectMetaDataByRelativePath(node.NodeID, false);
			var remoteObject = SyncTaskEnvironment.SyncProviders[SyncProviderType.Remote].GetFileSystemObjectMetaDataByRelativePath(node.NodeID, false);
			// When the remote provider does not find the item by path, it is looked up again by
			// the file UUID taken from the node.
			if (remoteObject == null) // ноде не прописан ID. В этой ситуации быть не должно, но перестрахуемся.
			{
				var metaData = LSRTreeNode.ExtractMetaDataWithFileUUID(node);
				remoteObject = SyncTaskEnvironment.SyncProviders[SyncProviderType.Remote].GetRefreshedFileSystemObjectMetaData(metaData);
			}
			SpecifyNode(node, true, ref localObject, ref remoteObject);
		}
	}
}
