using NormeVio.Common;
using NormeVio.DomainModel.Models;

namespace NormeVio.DomainModel.Contracts
{
    /// <summary>
    /// Интерфейс фабрики мониторов
    /// </summary>
    public interface IFileMonitorFactory
    {
        /// <summary>
        /// Метод создаёт и возвращает требуемый монитор
        /// </summary>
        IFileMonitor GetMonitorByType(FileMonitorType type);
    }
}
