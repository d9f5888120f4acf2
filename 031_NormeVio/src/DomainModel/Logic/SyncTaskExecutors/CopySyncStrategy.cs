/*
 * Copies a linked pair of nodes and then drops the pair from the tree. SyncNodes runs the base
 * ExecuteSyncTask, then updates each node through SpecifyNodesAfterExecute with a different third
 * flag. It then removes every tree entry linking the same two node IDs with the same task type,
 * and reports success. On a failure, the pair is flagged for disconnection and the exception
 * propagates, so the removal step is skipped.
 */
using System;
using System.Threading;
using NormeVio.DomainModel.Contracts;
using NormeVio.DomainModel.Models;
using NormeVio.DomainModel.Models.Common;
using NormeVio.Common;

namespace NormeVio.DomainModel.Logic.SyncTaskExecutors
{
    public class CopySyncStrategy : BaseSyncStrategy
    {
        public override SyncTaskStatus SyncNodes(SyncTask task)
        {
            CopyNodes(task);
            
            // The null checks skip entries whose nodes are missing before their NodeID values are
            // compared.
            Tree.RemoveLinkedNodesByPredicate(c => c.Nodes[0] != null && c.Nodes[1] != null && c.Nodes[0].NodeID == task.LinkedNodes[0].NodeID && c.Nodes[1].NodeID == task.LinkedNodes[1].NodeID && c.SyncTaskType == task.SyncTaskType);
            return SyncTaskStatus.SuccessfulCompleteTask;
        }

        private void CopyNodes(SyncTask task)
        {
            // Exactly two nodes are required because both indices 0 and 1 are used below; any
            // other count, or a null list, throws.
            if (task.LinkedNodes.Nodes != null && task.LinkedNodes.Nodes.Count == 2)
            {
                try
                {
                    ExecuteSyncTask(task);

                    SpecifyNodesAfterExecute(task.LinkedNodes.Nodes[0], task.LSRTree, false, true);
                    SpecifyNodesAfterExecute(task.LinkedNodes.Nodes[1], task.LSRTree, true, true);
                }
                catch (Exception ex)
                {
                    // A thread abort propagates without marking the pair; any other exception sets
                    // NeedToBeDisconnected before rethrowing.
                    if (!(ex is ThreadAbortException))
                    {
                        task.LinkedNodes.NeedToBeDisconnected = true;
                    }

                    throw ex;
                }
            }
            else
            {
                throw new TORVOVIADiskException("Неправильные параметры в методе 'CopySyncStrategy.SyncNodes'");
            }
        }
    }
}
