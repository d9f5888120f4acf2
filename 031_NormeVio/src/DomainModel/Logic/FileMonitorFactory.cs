/*
 * Maps a FileMonitorType to a new monitor: Remote gets TORVOVIADiskMonitor and Local gets
 * FileMonitor. Any other value returns null, so callers must check the result.
 */
using NormeVio.DomainModel.Contracts;
using NormeVio.DomainModel.Models;

namespace NormeVio.DomainModel.Logic
{
    public class FileMonitorFactory : IFileMonitorFactory
    {
        public IFileMonitor GetMonitorByType(FileMonitorType type)
        {
            switch (type)
            {
                case FileMonitorType.Remote:
                    return new TORVOVIADiskMonitor();
                case FileMonitorType.Local:
                    return new FileMonitor();
                default:
                    return null;
            }
        }
    }
}
