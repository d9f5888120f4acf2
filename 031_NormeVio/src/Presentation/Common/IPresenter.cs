namespace NormeVio.Presentation.Common
{
    /// <summary>
    /// Базовый интерфейс представления
    /// </summary>
    public interface IPresenter
    {
        /// <summary>
        /// Запуск метода
        /// </summary>
        void Run();
    }

    /// <summary>
    /// Базовый интерфейс представления с параметрами
    /// </summary>
    public interface IPresenter<in TArg>
    {
        /// <summary>
        /// Запуск метода
        /// </summary>
        void Run(TArg argument);
    }

    /// <summary>
    /// Базовый интерфейс представления с параметрами
    /// </summary>
    public interface IPresenter<in TArg1, in TArg2>
    {
        /// <summary>
        /// Запуск метода
        /// </summary>
        void Run(TArg1 argument1, TArg2 argument2);
    }

    /// <summary>
    /// Базовый интерфейс представления с параметрами
    /// </summary>
    public interface IPresenter<in TArg1, in TArg2, in TArg3>
    {
        /// <summary>
        /// Запуск метода
        /// </summary>
        void Run(TArg1 argument1, TArg2 argument2, TArg3 argument3);
    }
}
