/*
 * Implements IContainer by forwarding each call to a private TrivialIOCContainer, so registration,
 * singleton and resolution rules are exactly those of that class.
 */
namespace NormeVio.UI
{
    using NormeVio.Presentation.Common;

    public class SimpleInjectorAdapter : IContainer
    {
        private readonly TrivialIOCContainer _container = new TrivialIOCContainer();

        public void Register<TService, TImplementation>() where TImplementation : TService
        {
            this._container.Register<TService, TImplementation>();
        }

        public void Register<TService>()
        {
            this._container.Register<TService>();
        }

        public void RegisterInstance<T>(T instance)
        {
             this._container.RegisterInstance(instance);
        }

        public TService Resolve<TService>()
        {
            return this._container.GetInstance<TService>();
        }

        public bool IsRegistered<TService>()
        {
            return this._container.CanGetInstance(typeof(TService));
        }

        /// <summary>
        /// Arguments go to the implementation's constructor as given; a registered instance is
        /// returned instead when one exists.
        /// </summary>
        public TService Resolve<TService>(params object[] args)
        {
            return this._container.GetInstance<TService>(args);
        }
    }
}
