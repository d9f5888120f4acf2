/*
 * Declares the contract for a pool of ISyncTaskExecutor workers fed by a queue of high-priority
 * SyncTasks. Init receives the shared environment. Tasks are registered one at a time or in a
 * batch. Free executors are handed out with a priority flag, and crashed executors can be listed
 * and then restarted.
 */
using NormeVio.DomainModel.Logic;
using NormeVio.DomainModel.Models;
using System.Collections.Generic;


namespace NormeVio.DomainModel.Contracts
{
    public interface ISyncTaskController
    {
        /// <summary>
        /// Приоритетная синхронизация. Интересующий узел дерева
        /// </summary>
        void RegisterHighPrioritySyncTask(SyncTask highPriorityTask);

        void RegisterHighPrioritySyncTasks(List<SyncTask> highPriorityTasks);

        int GetCountOfHighPrioritySyncTask();

        void Init(SyncTaskEnvironment syncTaskEnvironment);

        int GetCountOfActiveExecutors();

        int GetCountOfFreeExecutors();

        ISyncTaskExecutor GetFreeSyncTaskExecutor(bool IsHighPriority);

        List<ISyncTaskExecutor> GetAllSyncTaskExecutors();

        List<ISyncTaskExecutor> GetCrashedSyncTaskExecutors();

        int RestartCrashedExecutors(List<ISyncTaskExecutor> crashedTaskExecutors);

        /// <summary>
        /// minPriority is optional, and null leaves the priority filter unset.
        /// </summary>
        List<ISyncTaskExecutor> GetBusySyncTaskExecutors(int? minPriority = null);

        void StopAllExecutors();

        /// <summary>
        /// The stop flag is passed by reference, so a value the caller assigns later is visible
        /// inside the call.
        /// </summary>
        void RunAllExecutors(ref bool needToStopRunning);

        SyncTask GetSyncTask(LSRTree tree);

        /// <summary>
        /// params lets callers pass any number of strategies, including none.
        /// </summary>
        bool CheckStrategyOfNextSyncTask(LSRTree tree, params BaseSyncStrategy[] strategies);

        void ReAttachHighPriorityTasks(LSRTree lSRTree);

        /// <summary>
        /// Нужно использовать при смене клиента или при восстановлении из дампа, когда ссылки перестали быть актуальными
        /// </summary>
        void ReAttachHighPriorityTasks(ISyncTaskController syncTaskController);

        void ReplaceAdditionalParameterForAllHighPriorityTasks(SyncTaskAdditionalParameters syncTaskAdditionalParameters, object value);
    }
}
