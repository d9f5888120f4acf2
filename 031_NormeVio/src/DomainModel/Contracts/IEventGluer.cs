/*
 * Contract for gathering file-monitor events and gluing them into an LSRTree. Each Append method
 * accepts one kind of event together with the tree. TryToGlueEvents then merges what was gathered,
 * and its ref flag can ask for the tree to be rebuilt. IsEmpty and ClearEvents inspect and reset
 * the gathered events.
 */
using NormeVio.DomainModel.Logic;
using NormeVio.DomainModel.Models;
using System.Collections.Generic;

namespace NormeVio.DomainModel.Contracts
{
    public interface IEventGluer
    {
        /// <summary>
        /// Receives the sync providers keyed by SyncProviderType.
        /// </summary>
        void Init(Dictionary<SyncProviderType, ISyncProvider> SyncProviders);

        /// <summary>
        /// Производит склейку событий в дерево LSRTree
        /// </summary>
        bool TryToGlueEvents(LSRTree tree, ref bool needToReInitLSRTree);

        /// <summary>
        /// Обнуляет события
        /// </summary>
        void ClearEvents();

        /// <summary>
        /// Проверяет на отсутствие событий
        /// </summary>
        bool IsEmpty();

        void AppendFileObjectRenameEvent(FileMonitorEventArgs eventArgs, LSRTree tree);

        void AppendFileObjectMoveEvent(FileMonitorEventArgs eventArgs, LSRTree tree);
        
        void AppendFileObjectAddEvent(FileMonitorEventArgs eventArgs, LSRTree tree);

        void AppendFileObjectChangeEvent(FileMonitorEventArgs eventArgs, LSRTree tree);

        void AppendFileObjectCopyEvent(FileMonitorEventArgs eventArgs, LSRTree tree);

        void AppendFileObjectDeleteEvent(FileMonitorEventArgs eventArgs, LSRTree tree);
    }
}
