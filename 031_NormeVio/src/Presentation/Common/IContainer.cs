using System;

namespace NormeVio.Presentation.Common
{
    /// <summary>
    /// A factory delegate with no parameters that returns a T.
    /// </summary>
    public delegate T Function<T>();

    /// <summary>
    /// Контейнер зависимостей
    /// </summary>
    public interface IContainer
    {
        /// <summary>
        /// Register a IService that is implemented by specified .NET type. 
        /// </summary>
        /// <typeparam name="TService">The IService to register.</typeparam>
        /// <typeparam name="TImplementation">The .NET type that implements this IService.</typeparam>
        void Register<TService, TImplementation>() where TImplementation : TService;

        /// <summary>
        /// Register a IService that is implemented by specified .NET type. 
        /// </summary>
        /// <typeparam name="TService">The IService to register.</typeparam>
        void Register<TService>();

        /// <summary>
        /// Регистрация инстанса
        /// </summary>
        void RegisterInstance<T>(T instance);

        /// <summary>
        /// Получение инстанса
        /// </summary>
        TService Resolve<TService>();

        /// <summary>
        /// The arguments go to the implementation being created, so the order and types must match
        /// what it takes.
        /// </summary>
        TService Resolve<TService>(params Object[] args);

        /// <summary>
        /// Check whether an IService is registered. 
        /// </summary>
        /// <typeparam name="TService">The IService to check.</typeparam>
        /// <returns>True if it's registered, else False</returns>
        bool IsRegistered<TService>();
    }
}
