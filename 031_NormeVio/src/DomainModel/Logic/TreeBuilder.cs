using System.Collections.Generic;
using NormeVio.DomainModel.Models;

namespace NormeVio.DomainModel.Logic
{
	/// <summary>
	/// Класс, позволяющий работать с деревом нод.
	/// </summary>
	public class TreeBuilder
	{
		/// <summary>
		/// конструктор
		/// </summary>
		public TreeBuilder()
		{
			// The empty-ID node made here is never stored, so ROOT stays null until BuildTree
			// runs.
			DictionaryOfAllNodes = new Dictionary<string, TreeNode>();
			new TreeNode("", null);
		}

		/// <summary>
		/// Конструктор
		/// </summary>
		/// <param name="nodes">Ноды</param>
		/// <param name="rootNodeId">Идентификатор корневой ноды</param>
		public TreeBuilder(List<BaseTreeNode> nodes, string rootNodeId = "")
		{
			BuildTree(nodes, rootNodeId);
		}

		/// <summary>
		/// Метод строит дерево
		/// </summary>
		/// <param name="nodes">Коллекция нод</param>
		/// <param name="rootNodeId">ID корневой ноды</param>
		/// <returns>Корневой узел дерева</returns>
		public virtual TreeNode BuildTree(List<BaseTreeNode> nodes, string rootNodeId = "")
		{
			// The lookup is rebuilt every call; an empty or null list still resets it but returns
			// null and leaves ROOT unchanged.
			DictionaryOfAllNodes = new Dictionary<string, TreeNode>();
			var tempRoot = new TreeNode(rootNodeId, null);
			DictionaryOfAllNodes[rootNodeId] = tempRoot;
			tempRoot.IsMainRoot = true;

			if (nodes == null || nodes.Count == 0)
			{
				return null;
			}
			TreeNode prevParent = tempRoot; // Кешируем предыдущего корневой узел
			TreeNode prev = tempRoot; // кешируем предыдущий узел
			for (int i = 0; i < nodes.Count; i++)
			{
				BaseTreeNode nextItem = nodes[i];
				TreeNode node = null;
				// A node already seen as someone's placeholder parent is reused, takes the real
				// data and is detached from the root where it was parked.
				DictionaryOfAllNodes.TryGetValue(nextItem.NodeID, out node);
				if (node == null)
				{
					node = new TreeNode(nextItem.NodeID, nextItem.ParentNodeID, nextItem.Data);
				}
				else
				{
					node.Data = nextItem.Data;
					tempRoot.ChildrenNodes.Remove(node);
				}

				// The parent is checked against root, the last parent and the last node before the
				// lookup, which speeds up input listed in parent-then-child order.
				TreeNode parent = nextItem.ParentNodeID == rootNodeId ? tempRoot : null;
				parent = nextItem.ParentNodeID == prevParent.NodeID ? prevParent : parent;
				parent = parent == null && nextItem.ParentNodeID == prev.NodeID ? prev : parent;
				if (parent == null)
				{
					DictionaryOfAllNodes.TryGetValue(nextItem.ParentNodeID, out parent);
				}
				if (parent == null)
				{
					// A missing parent gets a placeholder under the root; it is fixed up if that
					// parent appears later in the list.
					parent = new TreeNode(nextItem.ParentNodeID, tempRoot.NodeID, null);
					tempRoot.AddChildNode(parent);
					DictionaryOfAllNodes[parent.NodeID] = parent;
				}

				prev = node;
				prevParent = parent;

				parent.AddChildNode(node);

				DictionaryOfAllNodes[node.NodeID] = node;
			}
			return ROOT = tempRoot;
		}

		/// <summary>
		/// Метод, позволяющий посетить все элементы дерева
		/// </summary>
		/// <param name="someVisitor">Объект-Визитор, выполняющий определенное действие над каждым узлом</param>
		public virtual void VisitAll(BaseVisitor someVisitor)
		{
			VisitAllFromSelectedNode(ROOT, someVisitor);
		}

		/// <summary>
		/// Метод, позволяющий посетить все элементы дерева начиная с указанного узла
		/// </summary>
		/// <param name="node">Узел дерева начиная с которого производиться посещение</param>
		/// <param name="someVisitor">Объект-Визитор, выполняющий определенное действие над каждым узлом</param>
		public virtual void VisitAllFromSelectedNode(TreeNode node, BaseVisitor someVisitor)
		{
			if (node != null && someVisitor != null)
			{
				int startValue = 0;
				node.MakeVisit(someVisitor, ref startValue, node);
			}
		}

		/// <summary>
		/// Метод, расставляющий индексы в дереве: им - lft и rgt 
		/// </summary>
		public virtual void MakeIndexesInTree()
		{
			if (DictionaryOfAllNodes != null && ROOT != null)
			{
				int startValue = 0;
				AllIndexedNodes = new List<TreeNode>();
				foreach (var key in DictionaryOfAllNodes.Keys)
				{
					AllIndexedNodes.Add(DictionaryOfAllNodes[key]);
				}
				// Nested-set numbering: a node's descendants have lft and rgt strictly inside its
				// own range.
				ROOT.MakeIndexes(ref startValue);
				IsWithIndex = true;
			}
		}

		/// <summary>
		/// Метод, который находит узел по его левой и правой границам в индексном дереве.
		/// </summary>
		/// <param name="lft">Индекс левого элемента</param>
		/// <param name="rgt">Индекс правого элемента</param>
		/// <returns>Коллекция узлов, принадлежащих дереву.</returns>
		public virtual List<TreeNode> FindByLeftRight(int lft, int rgt)
		{
			// Returns null if indexes are stale; any RemoveByID clears them.
			if (IsWithIndex)
			{
				// Matches the node itself and all its descendants, since the bounds are inclusive.
				return AllIndexedNodes.FindAll(c => c.lft >= lft && c.rgt <= rgt);
			}
			return null;
		}

		/// <summary>
		/// Метод, который удаляет деревоотносящиеся элементы с пришедшим ID.
		/// </summary>
		/// <param name="ID">ИД узла, удаляемого из дерева</param>
		public virtual void RemoveByID(string ID)
		{
			TreeNode node = FindByID(ID);
			if (node != null)
			{
				// посещаем все дочерние узлы начиная с данного узла и удаляем их
				BaseVisitor visitor = new BaseVisitor();
				// Removal happens after the visit so that children are detached before their
				// parent.
				visitor.AfterVisitNodeHandler
					= delegate(TreeNode currentNode, int level, TreeNode startVisitNode)
						{
							DictionaryOfAllNodes.Remove(currentNode.NodeID);
							if (currentNode.Parent != null && currentNode.Parent.ChildrenNodes != null)
							{
								currentNode.Parent.ChildrenNodes.Remove(currentNode);
							}
							// Only clears the local copy; the node stays alive while anything else
							// refers to it.
							currentNode = null;
						};
				
				VisitAllFromSelectedNode(node, visitor);
			}
			IsWithIndex = false;
			AllIndexedNodes = null;
		}

		#region Properties
		/// <summary>
		/// Список всех нод, если дерево проиндексировано
		/// </summary>
		public virtual List<TreeNode> AllIndexedNodes { get; set; }

		/// <summary>
		/// Коллекция всех нод
		/// </summary>
		public virtual Dictionary<string, TreeNode> DictionaryOfAllNodes { get; set; }

		/// <summary>
		/// Свойство, проставленное ли индексы в дереве?
		/// </summary>
		public bool IsWithIndex;

		/// <summary>
		/// Возвращает Корень дерева (со всеми детьми)
		/// </summary>
		public virtual TreeNode ROOT { get; set; }
		#endregion

		/// <summary>
		/// Метод, позволяющий получить ноду по ее строковому идентификатору
		/// </summary>
		/// <param name="nodeID">идентификатор ноды</param>
		/// <returns>найденная нода</returns>
		public virtual TreeNode FindByID(string nodeID)
		{
			TreeNode result = null;

			if (DictionaryOfAllNodes != null)
			{
				// A null ID makes TryGetValue throw.
				DictionaryOfAllNodes.TryGetValue(nodeID, out result);
				return result;
			}
			return null;
		}
	}
}
