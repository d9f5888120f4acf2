/*
 * Runs a sync task that is linked to exactly one node: it executes the task through the base
 * class's ExecuteSyncTask and then calls SpecifyNodesAfterExecute on that node against Tree.
 * SyncNodes reports success whenever SyncSingleNode returns, so any failure reaches the caller
 * only as an exception.
 */
using NormeVio.Common;
using NormeVio.DomainModel.Contracts;
using NormeVio.DomainModel.Models;
using NormeVio.DomainModel.Models.Common;

namespace NormeVio.DomainModel.Logic.SyncTaskExecutors
{
    public class SingleNodeSyncStrategy : BaseSyncStrategy
    {
        #region Public Methods                

        /// <summary>
        /// Синхронизировать ноду.
        /// </summary>
        /// <param name="task"> Задача.</param>
        /// <returns> СОстояние при синхронизации ноды.</returns>
        public override SyncTaskStatus SyncNodes(SyncTask task)
        {
            LogWriter.Instance.Write(string.Format("SingleNodeSyncStrategy.SyncNodes"), LogType.FileLog);
            SyncSingleNode(task);            

            return SyncTaskStatus.SuccessfulCompleteTask;
        }        

        #endregion

        #region Private Methods

        /// <summary>
        /// Синхронизировать объект.
        /// </summary>
        /// <param name="task"> Задача.</param>      
        private void SyncSingleNode(SyncTask task)
        {
            LogWriter.Instance.Write(string.Format("SingleNodeSyncStrategy.SyncNodes"), LogType.FileLog);
            // A null LinkedNodes or a count other than one throws TORVOVIADiskException, and the
            // task is never executed.
            if (task.LinkedNodes != null && task.LinkedNodes.Count == 1)
            {            
                 ExecuteSyncTask(task);               
                 // The third argument is false only for the two add-folder task types (local and
                 // remote) and true for every other type. The node's state is adjusted after the
                 // task has run.
                 SpecifyNodesAfterExecute(task.LinkedNodes[0], Tree, task.LinkedNodes.SyncTaskType !=  SyncTaskType.AddFolderInLocalSystem && task.LinkedNodes.SyncTaskType != SyncTaskType.AddFolderInRemoteSystem, true);
            }
            else
            {
                throw new TORVOVIADiskException("Неправильные параметры в методе 'SingleNodeSyncStrategy.SyncNode'");     
            }            
        }

        #endregion        
    }
}
