using System.Collections.Generic;
using NormeVio.Common;
using NormeVio.DomainModel.Logic;

namespace NormeVio.DomainModel.Models
{
	/// <summary>
	/// Класс, инкапсулирующий в себе свойства состояния ноды на текущий момент
	/// </summary>
	public class LSRTreeFlushedParameters
	{
		/// <summary>
		/// Конструктор
		/// </summary>
		/// <param name="calculateSize">Рассчитывать размеры?</param>
		/// <param name="fillstatusOfNodes">Заполнить статусы нод?</param>
		/// <param name="fillLastSyncObjects">Заполнять сохраняемые в нашу БД ноды?</param>
		public LSRTreeFlushedParameters(bool calculateSize, bool fillstatusOfNodes, bool fillLastSyncObjects)
		{
			// The third flag is stored but not read by FillParameters, so LastSynchronizedObjects
			// stays empty here.
			calculateSizeParameters = calculateSize;
			fillSyncStatusOfNodes = fillstatusOfNodes;
			fillLastSynchronizedObjects = fillLastSyncObjects;
		}

		/// <summary>
		/// Метод, заполняющий отображающией состояние LSRTree (размеры, статус синхронизации ноды, последние синхронизированные и т.д.)
		/// </summary>
		/// <param name="lsrTree">Дерево</param>
		/// <param name="currentSyncStatusOfSynchronization">Текущий статус синхронизации дерева</param>
		public void FillParameters(LSRTree lsrTree, SyncStatus currentSyncStatusOfSynchronization)
		{
			//Делегат, для обеспечения ПЕРВОГО прохода по дереву нод
			var beforeVisitAction = new BaseVisitor();
			// All handlers are chained into one delegate, so the tree is walked once however many
			// passes are enabled.
			beforeVisitAction.BeforeVisitNodeHandler +=
				delegate(TreeNode currentNode, int level, TreeNode startVisitNode)
					{
						lsrTree.AddUnsynchronizedNode(currentNode.Data as LSRTreeNode);
						// The main root has no LSRTreeNode data, so the cast is skipped for it.
						if (!currentNode.IsMainRoot)
						{
							var lsrnode = (LSRTreeNode)currentNode.Data;
							if (LSRTreeNode.NeedToSaveInDB(lsrnode))
							{
								SynchronizedNodes.Add(lsrnode);
							}
						}
					};
			//Делегат, для обеспечения ВТОРОГО прохода по дереву нод: чтобы подсчитать их полный размер и размер некс. синхронизированных
			if (calculateSizeParameters)
			{
				// Totals are reset only when sizes are calculated; otherwise they keep their
				// earlier values.
				TotalSizeOfUnsynchronizedNodes = TotalSize = 0;
				beforeVisitAction.BeforeVisitNodeHandler +=
					delegate(TreeNode currentNode, int level, TreeNode startVisitNode)
					{
						lsrTree.CalcSizeParamsOfTreeNode(ref TotalSize, ref TotalSizeOfUnsynchronizedNodes, currentNode);
					};
			}

			//Делегат, для обеспечения ТРЕТЬЕГО прохода по дереву нод: чтобы заполнить статусы синхронизации (в словарь) дочерних нод
			if (fillSyncStatusOfNodes)
			{
				// Status is filled before children and completed after them, so a folder's status
				// can reflect its children.
				beforeVisitAction.BeforeVisitNodeHandler +=
					delegate(TreeNode currentNode, int level, TreeNode startVisitNode)
						{
							//Вызываем спец. метод класса IconOverlayHelper, т.к. у него есть методы, работающие при проходе по дереву, и определяющие статус синхронизации дочерних нод
							IconOverlayHelper.StateVisitorDelegateBeforeVisitNode(
								IconOverlayHelper.GetNodeSyncStatus(currentSyncStatusOfSynchronization),
								DictionaryRelativePathToSyncStatus, currentNode);
						};
				beforeVisitAction.AfterVisitNodeHandler +=
					delegate(TreeNode currentNode, int level, TreeNode startVisitNode)
						{
							//Вызываем спец. метод класса IconOverlayHelper, т.к. у него есть методы, работающие при проходе по дереву, и определяющие статус синхронизации дочерних нод
							IconOverlayHelper.StateVisitorDelegateAfterVisitNode(DictionaryRelativePathToSyncStatus,
							                                                     currentNode);
						};				
			}

			// выполняем посещение
			lsrTree.VisitAll(beforeVisitAction);
		}
		
		/// <summary>
		/// Нужно ли при посещении дерева подсчитать размер нод узлов в дереве?
		/// </summary>
		private bool calculateSizeParameters{ get; set; }

		/// <summary>
		/// Нужно ли при посещении дерева посчитать статусы синхронизации нод в дереве?
		/// </summary>
		private bool fillSyncStatusOfNodes { get; set; }

		/// <summary>
		/// Заполнять коллекцию схоранияемых нод?
		/// </summary>
		private bool fillLastSynchronizedObjects { get; set; }

		/// <summary>
		/// Все синхронизированные ноды
		/// </summary>
		public List<LSRTreeNode> SynchronizedNodes = new List<LSRTreeNode>();

		/// <summary>
		/// Общий размер всех файлов
		/// </summary>
		public double TotalSize = 0;

		/// <summary>
		/// Размер все несинхронизированных нод
		/// </summary>
		public double TotalSizeOfUnsynchronizedNodes = 0;

		/// <summary>
		/// Словарь, содержащий ID ноды - значение синхронизации
		/// </summary>
		public Dictionary<string, LSRNodeSyncStatus> DictionaryRelativePathToSyncStatus
			= new Dictionary<string, LSRNodeSyncStatus>();

		/// <summary>
		/// Список последних синхронизированных объектов
		/// </summary>
		public List<LastSyncObject> LastSynchronizedObjects = new List<LastSyncObject>();
	}
}
