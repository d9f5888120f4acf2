using NormeVio.Common;

namespace NormeVio.Presentation.Common
{
    /// <summary>
    /// Base for presenters: it holds the view and controller and fixes the argument types of Run.
    /// </summary>
    public abstract class BasePresenter<TView, TArg1, TArg2> : IPresenter<TArg1, TArg2> where TView : IView
    {
        protected BasePresenter(IApplicationController controller, TView view)
        {
            Controller = controller;
            View = view;
        }

        protected TView View { get; private set; }

        protected IApplicationController Controller { get; private set; }

        public abstract void Run(TArg1 argument1, TArg2 argument2);
    }
}
