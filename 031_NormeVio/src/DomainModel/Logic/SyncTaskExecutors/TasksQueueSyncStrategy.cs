/*
 * Runs the additional tasks queued on a task's single linked node, one after another, and then
 * releases them from the tree.
 */
using NormeVio.Common;
using NormeVio.DomainModel.Contracts;
using NormeVio.DomainModel.Models;
using NormeVio.DomainModel.Models.Common;

namespace NormeVio.DomainModel.Logic.SyncTaskExecutors
{
    public class TasksQueueSyncStrategy : BaseSyncStrategy
    {       
        #region ISyncStrategy Members

        /// <summary>
        /// Always reports success, since no other status is returned here; problems can surface
        /// only as exceptions.
        /// </summary>
        public override SyncTaskStatus SyncNodes(SyncTask task)
        {
            LogWriter.Instance.Write(string.Format("TasksQueueSyncStrategy.SyncNode"));
            
            ExecuteTasksInQueue(task);

            return SyncTaskStatus.SuccessfulCompleteTask;
        }

        private void ExecuteTasksInQueue(SyncTask task)
        {
            LogWriter.Instance.Write(string.Format("TasksQueueSyncStrategy.SyncNode - LinkedNodes {0}",task.LinkedNodes));
            // Requires exactly one linked node carrying at least one additional task. Any other
            // shape, including null LinkedNodes, throws TORVOVIADiskException.
            if (task.LinkedNodes != null && task.LinkedNodes.Count == 1 &&
                task.LinkedNodes[0].AdditionalTasks != null && task.LinkedNodes[0].AdditionalTasks.Count > 0)
            {
                LSRTreeNode tempNode = task.LinkedNodes[0];
             
                for (int i = 0; i < tempNode.AdditionalTasks.Count; i++)
                {
                    var syncTask = tempNode.AdditionalTasks[i]; 
                    // A queued task without its own tree takes the parent task's tree before it
                    // runs.
                    syncTask.LSRTree = syncTask.LSRTree ?? task.LSRTree;
                    ExecuteSyncTask(syncTask);
                }
                // Once all queued tasks have run, they are released from the tree and the list is
                // nulled. A second run on this node would then throw.
                SyncTaskExecutor.ReleaseAdditionalTask(tempNode, task.LSRTree);
                tempNode.AdditionalTasks = null;
            }
            else
            {
                throw new TORVOVIADiskException("Неправильные параметры в методе 'TasksQueueSyncStrategy.SyncNode'");
            }
        }
       
        #endregion
    }
}
