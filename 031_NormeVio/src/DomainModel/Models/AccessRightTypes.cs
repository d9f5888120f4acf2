using System;

namespace NormeVio.DomainModel.Models
{
    /// <summary>
    /// Типы прав доступа
    /// </summary>
    [Flags]
    public enum AccessRightType : Int32
    {
        /// <summary>
        /// Права доступа не определены
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Право на чтение
        /// </summary>
        Read = 1,

        /// <summary>
        /// Право на редактирование
        /// </summary>
        Write = 2,

        /// <summary>
        /// Шара для всех пользователей
        /// </summary>
        SharedForAll = 9999,

        /// <summary>
        /// Отключение шары для всех пользователей
        /// </summary>
        DisableSharingForAll = - 9999
    }

    /// <summary>
    /// Тип доступа к внешнему узлу дерева
    /// </summary>
    public enum ExternalAccessRightType
    {
        /// <summary>
        /// процесс без доступа
        /// </summary>
        artFORBID = 0,
        /// <summary>
        /// процесс с доступом только на чтение
        /// </summary>
        artREAD = 1,
        /// <summary>
        /// процесс с доступом на чтение и запись
        /// </summary>
        artWRITE = 2,
        /// <summary>
        /// процесс с полным доступом
        /// </summary>
        artFULL = 99,
        /// <summary>
        /// доступ с правами редактора общих документов
        /// </summary>
        artADMIN_COMMON_DOCS = 200
    }
}
