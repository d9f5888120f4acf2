using System;
using System.Collections.Generic;
using NormeVio.Common;

namespace NormeVio.Presentation.Common
{
    /// <summary>
    /// Holds the views, services and instances in a container and the launcher's operations by
    /// name, and starts presenters: each Run creates the presenter from the container, which
    /// gives it this controller and a new view.
    /// </summary>
    public class ApplicationController : IApplicationController
    {
        private readonly IContainer _container;

        private readonly Dictionary<string, Delegate> _operations = new Dictionary<string, Delegate>();

        public ApplicationController(IContainer container)
        {
            _container = container;
            _container.RegisterInstance<IApplicationController>(this);
        }

        public IApplicationController RegisterView<TView, TImplementation>()
            where TImplementation : class, TView
            where TView : IView
        {
            _container.Register<TView, TImplementation>();
            return this;
        }

        public IApplicationController RegisterInstance<TArgument>(TArgument instance)
        {
            _container.RegisterInstance(instance);
            return this;
        }

        public IApplicationController RegisterService<TService, TImplementation>() where TImplementation : class, TService
        {
            _container.Register<TService, TImplementation>();
            return this;
        }

        public IApplicationController AddOperation(string opname, Delegate operation)
        {
            _operations[opname] = operation;
            return this;
        }

        /// <summary>
        /// The default of the type when nothing is registered for it.
        /// </summary>
        public TService GetInstance<TService>()
        {
            return _container.IsRegistered<TService>() ? _container.Resolve<TService>() : default(TService);
        }

        public TService GetInstance<TService>(params object[] args)
        {
            return _container.Resolve<TService>(args);
        }

        /// <summary>
        /// null when no operation has that name.
        /// </summary>
        public Delegate GetOperation(string opname)
        {
            Delegate operation;
            return _operations.TryGetValue(opname, out operation) ? operation : null;
        }

        public void Run<TPresenter>() where TPresenter : class, IPresenter
        {
            CreatePresenter<TPresenter>().Run();
        }

        public void Run<TPresenter, TArgumnent>(TArgumnent argumnent) where TPresenter : class, IPresenter<TArgumnent>
        {
            CreatePresenter<TPresenter>().Run(argumnent);
        }

        public void Run<TPresenter, TArgumnent1, TArgumnent2>(TArgumnent1 argumnent1, TArgumnent2 argumnent2) where TPresenter : class, IPresenter<TArgumnent1, TArgumnent2>
        {
            CreatePresenter<TPresenter>().Run(argumnent1, argumnent2);
        }

        public void Run<TPresenter, TArgumnent1, TArgumnent2, TArgumnent3>(TArgumnent1 argumnent1, TArgumnent2 argumnent2, TArgumnent3 argumnent3) where TPresenter : class, IPresenter<TArgumnent1, TArgumnent2, TArgumnent3>
        {
            CreatePresenter<TPresenter>().Run(argumnent1, argumnent2, argumnent3);
        }

        /// <summary>
        /// Presenters need no registration of their own.
        /// </summary>
        private TPresenter CreatePresenter<TPresenter>() where TPresenter : class
        {
            if (!_container.IsRegistered<TPresenter>())
                _container.Register<TPresenter>();
            return _container.Resolve<TPresenter>();
        }
    }
}
