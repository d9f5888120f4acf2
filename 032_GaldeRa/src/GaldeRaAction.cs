namespace GaldeRa
{
  /// <summary>
  /// Базовый класс для действий утилиты GaldeRa
  /// </summary>
  public class GaldeRaAction
  {
    /// <summary>
    /// Проверяем действует ли пользователь в рамках текущего класса
    /// </summary>
    /// <param name="args"></param>
    /// <returns></returns>
    public virtual bool ActionExist(string[] args)
    {
      // Default is false, so an action that does not override this never matches and is skipped by
      // the dispatch loop in Main.
      return default(bool);
    }

    /// <summary>
    /// Проверяем валидны ли входные параметры
    /// </summary>
    /// <param name="args"></param>
    /// <returns></returns>
    public virtual bool IsValid(string[] args)
    {
      return default(bool);
    }

    /// <summary>
    /// Выполняем действие
    /// </summary>
    public virtual bool Execute(string[] args, ref string message)
    {
      // A false result makes Main show the console, print the example and message, and set exit
      // code -1.
      return default(bool);
    }

    /// <summary>
    /// Пример вызова
    /// </summary>
    /// <returns></returns>
    public virtual string GetExample()
    {
      return string.Empty;
    }
  }
}
