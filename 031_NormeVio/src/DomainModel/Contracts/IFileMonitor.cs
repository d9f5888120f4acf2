using NormeVio.Common;
using NormeVio.DomainModel.Logic;
using NormeVio.DomainModel.Models;
using System;

namespace NormeVio.DomainModel.Contracts
{
    /// <summary>
    /// Интерфейс — включает в себя набор методов для мониторинга файловой системы и отправки событий.
    /// </summary>
    public interface IFileMonitor
    {
        /// <summary>
        /// Нужно ли пропустить это событие? Возвращает true если его следует пропустить.
        /// </summary>
        bool NeedToSkipEvent(FileMonitorEventArgs eventArgs);

        /// <summary>
        /// Событие добавления объекта
        /// </summary>
        event EventHandler<FileMonitorEventArgs> Added;

        /// <summary>
        /// Событие удаления объекта
        /// </summary>
        event EventHandler<FileMonitorEventArgs> Deleted;

        /// <summary>
        /// Событие изменения объекта
        /// </summary>
        event EventHandler<FileMonitorEventArgs> Changed;

        /// <summary>
        /// Событие переименования объекта
        /// </summary>
        event EventHandler<FileMonitorEventArgs> Renamed;

        /// <summary>
        /// Событие перемещения объекта
        /// </summary>
        event EventHandler<FileMonitorEventArgs> Moved;

        /// <summary>
        /// Событие копирования объекта
        /// </summary>
        event EventHandler<FileMonitorEventArgs> Copied;

        /// <summary>
        /// Инициализация монитора
        /// </summary>
        /// <param name="accountSettings">Данные используемого аккаунта</param>
        /// <param name="globalSettings">Настройки синхронизации</param>
        /// <param name="filePathChecker">Объект, для определения правильности получаемых путей</param>
        void Init(TORVOVIADiskAccountInfo accountSettings, TORVOVIADiskGlobalSettings globalSettings, FilePathChecker filePathChecker);

        /// <summary>
        /// Запуск монитора
        /// </summary>
        void Run();

        /// <summary>
        /// Остановка монитора/зацикливаемой функции
        /// </summary>
        void Stop();

        /// <summary>
        /// Registers an expected event, such as one caused by the client's own writes, so it is not
        /// reported back as a user change.
        /// </summary>
        void AddSkippedEvent(FileMonitorEventArgs skipThis);

        /// <summary>
        /// Removes a previously registered skip once it is no longer expected.
        /// </summary>
        void RemoveSkippedEvent(FileMonitorEventArgs skipThis);
    }
}
