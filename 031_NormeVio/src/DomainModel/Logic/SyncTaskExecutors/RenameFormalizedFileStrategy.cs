using System;
using NormeVio.Common;
using NormeVio.DomainModel.Contracts;
using NormeVio.DomainModel.Models;
using NormeVio.DomainModel.Models.Common;

namespace NormeVio.DomainModel.Logic.SyncTaskExecutors
{
	/// <summary>
	/// Turns a formal document back to its readable name by building a local rename task, instead
	/// of refusing it as the base strategy does.
	/// </summary>
	public class RenameFormalizedFileStrategy : MoveRenameSyncStrategy
	{
		/// <summary>
		/// Метод, осуществляющий синхронизацию узлов
		/// </summary>
		/// <exception cref="Exception">Возникнет, если провалится любая операция производимая в методе</exception>
		public override SyncTaskStatus SyncNodes(SyncTask task)
		{
			RenameNodes(task);
			Tree.RemoveLinkedNodesByPredicate(c => c.Nodes[0] != null &&
			                                       c.Nodes[1] != null &&
			                                       c.Nodes[0].NodeID == task.LinkedNodes[0].NodeID &&
			                                       c.Nodes[1].NodeID == task.LinkedNodes[1].NodeID &&
			                                       c.SyncTaskType == task.LinkedNodes.SyncTaskType);
			return SyncTaskStatus.SuccessfulCompleteTask;
		}

		/// <summary>
		/// Переименовывает формализованный файл в человекочитаемый вид
		/// </summary>
		/// <param name="task">объект, описывающий задачу синхронизации</param>
		/// <exception cref="Exception">Возникнет, если провалится любая операция производимая в методе</exception>
		private void RenameNodes(SyncTask task)
		{
			if (task.LinkedNodes != null && task.LinkedNodes.Count == 2)
			{
				try
				{
					// по сути мы своими руками формируем задачу на переименование локального файла
					LogWriter.Instance.Write(string.Format("Попытка переименовать формализованный документ (RelativePath='{0}')", task.Source.RelativePath), LogType.NodeError);
					// Source and destination are swapped, and the old source is given the formal
					// file name, so a local rename runs from the remote name to the readable one.
					var tmp = task.Source;
					tmp.Name = task.Source.FormalizedFileName;
					var tmp2 = task.Destination;
					task.Destination = tmp;
					task.Source = tmp2;
					task.SyncTaskType = SyncTaskType.RenameFileInLocalSystem;

					ExecuteSyncTask(task);
					// Null is passed, so both nodes are rebuilt from fresh provider data rather
					// than keeping an earlier sync value.
					SpecifyNodesAfterExecute(task.LinkedNodes[0], task.LSRTree, null);
					SpecifyNodesAfterExecute(task.LinkedNodes[1], task.LSRTree, null);
					SyncTaskExecutor.ReleaseNodes(task.LSRTree, task.LinkedNodes[0]);
					// Unlike the base strategy, the second node is removed here, since the renamed
					// local item is the one that remains.
					task.LSRTree.RemoveByID(task.LinkedNodes[1].NodeID, false);
				}
				catch (Exception e)
				{
					if (!(e is System.Threading.ThreadAbortException))
					{
						task.LinkedNodes.NeedToBeDisconnected = true;
					}
					throw;
				}
			}
			else
			{
				throw new TORVOVIADiskException("Неправильные параметры в методе 'MoveCopySyncStrategy.SyncNodes'");
			}
		}
	}
}
