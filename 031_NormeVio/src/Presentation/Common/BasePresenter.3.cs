namespace NormeVio.Presentation.Common
{
	using NormeVio.Common;

	/// <summary>
	/// Common base for presenters: keeps the view and application controller passed in and leaves
	/// Run to subclasses.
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
