/*
 * Contract for closing active forms tied to a sync task, a node ID, or all.
 */
using NormeVio.DomainModel.Models;

namespace NormeVio.DomainModel.Contracts
{
    public interface IHighPriorityTasksFormController
    {
        void CloseActiveForm(SyncTask syncTask);
        void CloseActiveForm(string nodeID);
        void CloseAllActiveForms();
    }
}
