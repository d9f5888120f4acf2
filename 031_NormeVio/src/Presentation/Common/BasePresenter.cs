/*
 * Abstract bases for presenters that differ only in how many arguments Run takes: none, two or
 * three. Each keeps the controller and view passed to its constructor in properties that
 * subclasses can read but not reassign, and leaves Run for the subclass to implement.
 */
using NormeVio.Common;

namespace NormeVio.Presentation.Common
{
    public abstract class BasePresenter<TView, TArg1, TArg2> : IPresenter<TArg1, TArg2> where TView : IView
    {
        /// <summary>
        /// Nothing is checked here; a null controller or view is stored as given.
        /// </summary>
        protected BasePresenter(IApplicationController controller, TView view)
        {
            Controller = controller;
            View = view;
        }

        protected TView View { get; private set; }

        protected IApplicationController Controller { get; private set; }

        public abstract void Run(TArg1 argument1, TArg2 argument2);
    }

    /// <summary>
    /// Базовый класс презентера с представлением и контроллером приложения
    /// </summary>
    public abstract class BasePresenter<TView, TArg1, TArg2, TArg3> : IPresenter<TArg1, TArg2, TArg3>
        where TView : IView
    {
        protected BasePresenter(IApplicationController controller, TView view)
        {
            Controller = controller;
            View = view;
        }

        protected TView View
        {
            get;
            private set;
        }

        protected IApplicationController Controller
        {
            get;
            private set;
        }

        public abstract void Run(TArg1 argument1, TArg2 argument2, TArg3 argument3);
    }

	/// <summary>
	/// The variant with no arguments, implementing the plain IPresenter.
	/// </summary>
	public abstract class BasePresenter<TView> : IPresenter where TView : IView
	{
		public abstract void Run();

		protected TView View { get; private set; }

		protected IApplicationController Controller { get; private set; }

		protected BasePresenter(IApplicationController controller, TView view)
		{
			this.Controller = controller;
			this.View = view;
		}
	}
}
