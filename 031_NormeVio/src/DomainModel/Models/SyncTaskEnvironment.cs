/*
 * Bundles the services and settings a sync task works with: file monitors and sync providers keyed
 * by type, account and global settings, the crashed-node inspector, the metadata cache controller
 * and the high-priority tasks form controller. All members are public mutable fields, so any
 * holder can replace them. Reset clears all seven references.
 */
using System.Collections.Generic;
using NormeVio.Common;
using NormeVio.DomainModel.Contracts;
using NormeVio.DomainModel.Logic;

namespace NormeVio.DomainModel.Models
{
    public class SyncTaskEnvironment
    {
        public Dictionary<FileMonitorType, IFileMonitor> FileMonitors;
        public Dictionary<SyncProviderType, ISyncProvider> SyncProviders;
        public TORVOVIADiskAccountInfo AccountSettings;
        public TORVOVIADiskGlobalSettings GlobalSettings;
        public CrashedNodesInspector CrashedNodesInspector;
        public CacheFileMetaDataController CacheController;
        public IHighPriorityTasksFormController HighPriorityTasksFormController;

        /// <summary>
        /// Leaves every field null until it is assigned.
        /// </summary>
        public SyncTaskEnvironment()
        {   
        }

        public SyncTaskEnvironment(
                Dictionary<FileMonitorType, IFileMonitor> fileMonitors,
                Dictionary<SyncProviderType, ISyncProvider> syncProviders, 
                TORVOVIADiskAccountInfo accountSettings,
                TORVOVIADiskGlobalSettings globalSettings,
                CrashedNodesInspector crashedNodesInspector,
                CacheFileMetaDataController cacheFileMetaDataController,
                IHighPriorityTasksFormController formController)
        {
            GlobalSettings = globalSettings;
            FileMonitors = fileMonitors;
            SyncProviders = syncProviders;
            AccountSettings = accountSettings;
            CrashedNodesInspector = crashedNodesInspector;
            CacheController = cacheFileMetaDataController;
            HighPriorityTasksFormController = formController;
        }

        /// <summary>
        /// Only drops the references; nothing is disposed or stopped, and any other code still
        /// holding these objects keeps using them.
        /// </summary>
        public void Reset()
        {
            FileMonitors = null;
            SyncProviders = null;
            AccountSettings = null;
            CrashedNodesInspector = null;
            CacheController = null;
            GlobalSettings = null;
            HighPriorityTasksFormController = null;
        }
    }
}
