namespace NormeVio.DomainModel.Data
{
    /// <summary>
    /// Типизированный Код ошибки для некоторых RestApi вызовов (API FileController)
    /// </summary>
    public enum ErrorCodeRPCApi
    {
        /// <summary>
        /// Неопределенный код ошибки. Управление не попадало в NET- Сервис, где определяются эти ошибки
        /// </summary>
        UnknownNoRPC = -1,

        /// <summary>
        /// Прочие ошибки операции.
        /// </summary>
        Other = 0,

        /// <summary>
        /// Неверный аргумент.
        /// </summary>
        InvalidArgument = 1,

        /// <summary>
        /// Противоречивые данные.
        /// </summary>
        InconsistenData = 2,

        /// <summary>
        /// Не найдено.
        /// </summary>
        NotFound = 3,

        /// <summary>
        /// Доступ запрещен - у пользователя нет соответствующих прав на чтение/запись/администрирование запрашиваемого набора документов.
        /// </summary>
        AccessDenied = 4,

        /// <summary>
        /// Недостаточно места на хранилище.
        /// </summary>
        NotEnoughSpace = 5,

        /// <summary>
        /// У пользователя отсутствует сессия (битая сессия).
        /// </summary>
        NotSessionMainService = 7,

        /// <summary>
        /// Дублирование по имени.
        /// </summary>
        DuplicateByName = 8,

        /// <summary>
        /// На демо-хранилище загружать файл размером больше 10 Mb запрещено.
        /// </summary>
        Demo = 9,

        /// <summary>
        /// Версия устарела.
        /// </summary>
        Outdated = 10,

        /// <summary>
        /// Несопоставленный диапазон.
        /// </summary>
        NotMatch = 11,

        /// <summary>
        /// Файл заблокирован.
        /// </summary>
        FileIsLocked = 15,
    }
}
