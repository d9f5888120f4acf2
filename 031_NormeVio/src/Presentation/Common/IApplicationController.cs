using System;
using NormeVio.Common;

namespace NormeVio.Presentation.Common
{
    /// <summary>
    /// Delegate types used as values for AddOperation and fetched back with GetOperation.
    /// </summary>
    public delegate void Procedure();

    public delegate void AddSystemMessage(string message, string link, bool isKeepUntilClose = false);

    /// <summary>
    /// Takes an encrypted base64 string and returns its decoded text.
    /// </summary>
    public delegate string DecodeString(string base64Encrypted);

    public delegate string EncodeString(string data);

    /// <summary>
    /// Базовый интерфейс для контроллера представлений
    /// </summary>
    public interface IApplicationController
    {
        /// <summary>
        /// Регистрация формы представления
        /// </summary>
        IApplicationController RegisterView<TView, TImplementation>()
            where TImplementation : class, TView
            where TView : IView;

        /// <summary>
        /// Регистрация экземпляра
        /// </summary>
        IApplicationController RegisterInstance<TArgument>(TArgument instance);

        IApplicationController RegisterService<TService, TImplementation>() where TImplementation : class, TService;

        /// <summary>
        /// Добавление операции
        /// </summary>
        IApplicationController AddOperation(string opname, Delegate operation);

        /// <summary>
        /// Получить экземпляр класса
        /// </summary>
        TService GetInstance<TService>();

        /// <summary>
        /// Получить экземпляр класса с аргументами
        /// </summary>
        TService GetInstance<TService>(params object[] args);

        /// <summary>
        /// Получить операцию по имени
        /// </summary>
        Delegate GetOperation(string opname);

        /// <summary>
        /// Запуск работы представления
        /// </summary>
        void Run<TPresenter>() where TPresenter : class, IPresenter;

        /// <summary>
        /// Запуск работы представления с параметром
        /// </summary>
        void Run<TPresenter, TArgumnent>(TArgumnent argumnent) where TPresenter : class, IPresenter<TArgumnent>;

        /// <summary>
        /// Запуск работы представления с двумя параметрами
        /// </summary>
        void Run<TPresenter, TArgumnent1, TArgumnent2>(TArgumnent1 argumnent1, TArgumnent2 argumnent2) where TPresenter : class, IPresenter<TArgumnent1, TArgumnent2>;

        /// <summary>
        /// Запуск работы представления с тремя параметрами
        /// </summary>
        void Run<TPresenter, TArgumnent1, TArgumnent2, TArgumnent3>(TArgumnent1 argumnent1, TArgumnent2 argumnent2, TArgumnent3 argumnent3) where TPresenter : class, IPresenter<TArgumnent1, TArgumnent2, TArgumnent3>;
    }
}
