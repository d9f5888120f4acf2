using NormeVio.DomainModel.Models;

namespace NormeVio.DomainModel.Logic
{
	/// <summary>
	/// A basic visitor-class designed to be inherited by other classes.
	/// </summary>
	public class BaseVisitor
	{
		/// <summary>
		/// Базовый делегат, для обеспечения мудульности посещения дерева нод- по посетителям
		/// </summary>
		/// <param name="currentNode">Текущая нода, которую посещаем</param>
		/// <param name="level">Уровень на котором расположена нода</param>
		/// <param name="startVisitNode">Стартовый узел, начало которого посещаем (если не null, посещаеваем только данный узел и его дочерние)</param>
		public delegate void VisitNodeHandler(TreeNode currentNode, int level, TreeNode startVisitNode);

		/// <summary>
		/// Делегат, определяющий действия над нодами ДО их посещения по всему дереву или в отдельном поддереве
		/// </summary>
		public VisitNodeHandler BeforeVisitNodeHandler = null;

		/// <summary>
		/// Делегат, определяющий действия над нодами ПОСЛЕ их посещения во всему дереву или в отдельном поддереве
		/// </summary>
		public VisitNodeHandler AfterVisitNodeHandler = null;

		/// <summary>
		/// Конструктор
		/// </summary>
		public BaseVisitor()
		{
		}

		/// <summary>
		/// Конструктор
		/// </summary>
		/// <param name="beforeVisitHandler">Делегат, определяющий действия над нодами ДО их посещения по всему дереву или в отдельном поддереве</param>
		/// <param name="afterVisitHandler">Делегат, определяющий действия над нодами ПОСЛЕ их посещения во всему дереву или в отдельном поддереве</param>
		public BaseVisitor(VisitNodeHandler beforeVisitHandler, VisitNodeHandler afterVisitHandler)
		{
			// Either handler may be null; the visit methods skip a null handler.
			BeforeVisitNodeHandler = beforeVisitHandler;
			AfterVisitNodeHandler = afterVisitHandler;
		}

		/// <summary>
		/// Метод-заглушка, который будет вызываться ДО посещения ноды(потомкового класса)
		/// </summary>
		/// <param name="currentNode">Текущая нода, которую посещаем</param>
		/// <param name="level">Уровень на котором расположена нода</param>
		/// <param name="startVisitNode">Стартовый узел, начало которого посещаем (если не null, посещаеваем только данный узел и его дочерние)</param>
		public virtual void BeforeVisitNode(TreeNode currentNode, int level, TreeNode startVisitNode = null)
		{
			// Subclasses may override this; the base version only forwards to the handler, which
			// runs before the node's children.
			if (BeforeVisitNodeHandler != null)
			{
				BeforeVisitNodeHandler(currentNode, level, startVisitNode);
			}
		}

		/// <summary>
		/// Метод-заглушка, который будет вызываться после посещения ноды(потомкового класса)
		/// </summary>
		/// <param name="currentNode">Текущая нода, которую посещаем</param>
		/// <param name="level">Уровень на котором расположена нода</param>
		/// <param name="startVisitNode">Начало отрезка посещаемой ветки</param>
		public virtual void AfterVisitNode(TreeNode currentNode, int level, TreeNode startVisitNode = null)
		{
			// Runs after the node's children, which lets a handler aggregate child results or
			// remove the node safely.
			if (AfterVisitNodeHandler != null)
			{
				AfterVisitNodeHandler(currentNode, level, startVisitNode);
			}
		}
	}
}
