/*
 * Maps a FileMonitorType to a new FileMonitor: Remote gets one built on a fixed local folder path
 * with the flag true, Local gets the parameterless one, and any other value gets null.
 */
using NormeVio.DomainModel.Contracts;
using NormeVio.DomainModel.Models;

namespace NormeVio.DomainModel.Logic
{
    public class ForTest_FileMonitorFactory : IFileMonitorFactory
    {
        public IFileMonitor GetMonitorByType(FileMonitorType type)
        {
            switch (type)
            {
                case FileMonitorType.Remote:
                    return new FileMonitor("c:\\tmp\\RemoteSync\\", true);
                case FileMonitorType.Local:
                    return new FileMonitor();
                default:
                    return null;
            }
        }
    }
}
