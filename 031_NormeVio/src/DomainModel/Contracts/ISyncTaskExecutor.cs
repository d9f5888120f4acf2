/*
 * Worker contract around a Thread that receives a SyncTask through AssignTask, runs it with
 * RunThread and reports GetStatus. Reserved lets a controller claim the worker, and Abort can keep
 * its linked nodes.
 */
using NormeVio.DomainModel.Contracts;
using NormeVio.DomainModel.Models;
using System.Threading;

namespace NormeVio.DomainModel.Contracts
{
    public interface ISyncTaskExecutor
    {
        Thread Thread { get;}
        void Init(SyncTaskEnvironment syncTaskEnvironment);
        bool Reserved { get; set; }
        void AssignTask(SyncTask task);
        int GetPriority();
        int GetAttempts();
        bool IsTaskExist();
        LinkedNodes GetSyncNodes();
        SyncTaskStatus GetStatus();
        void Restart();
        void RunThread();
        void Abort(bool needToReleaseNodes = true);
    }

}
