/*
 * Carries out a sync task that deletes a folder on the side opposite its source. The task must
 * have exactly one linked node; otherwise an exception is thrown. After the shared ExecuteSyncTask
 * step, the node is removed from the tree's source side when the target side no longer has an
 * entry. If the target entry is still present, the failure is logged and the node is marked again.
 * SyncNodes returns SuccessfulCompleteTask whenever no exception escapes, including when the
 * deletion failed.
 */
using System;
using NormeVio.Common;
using NormeVio.DomainModel.Models;
using NormeVio.DomainModel.Models.Common;
using NormeVio.DomainModel.Contracts;

namespace NormeVio.DomainModel.Logic.SyncTaskExecutors
{
    public class DeleteFolderSyncStrategy : SingleNodeSyncStrategy
    {
        public override SyncTaskStatus SyncNodes(SyncTask task)
        {
            LogWriter.Instance.Write(string.Format("DeleteFolderSyncStrategy.SyncNodes"));
            SyncNode(task);
            return SyncTaskStatus.SuccessfulCompleteTask;
        }

        private void SyncNode(SyncTask task)
        {
            LogWriter.Instance.Write(string.Format("SingleNodeSyncStrategy.SyncNodes"));
            if (task.LinkedNodes != null && task.LinkedNodes.Count == 1)
            {
                LogWriter.Instance.Write(String.Format("Удаление узла...{0}", task.LinkedNodes[0]));
                ExecuteSyncTask(task);

                SpecifyNodesAfterExecute(task.LinkedNodes[0], task.LSRTree, false, true);
                SpecifyNodesAfterDeleteFolder(task.LinkedNodes[0], task.LSRTree, task.IsActionFromLocalToRemote);
            }
            else
                throw new TORVOVIADiskException("Неправильные параметры в методе 'SingleNodeSyncStrategy.SyncNode'");
        }

        private void SpecifyNodesAfterDeleteFolder(LSRTreeNode lSRTreeNode, LSRTree tree, bool isActionFromLocalToRemote)
        {
            // block is true when the target side's entry is gone. For local-to-remote, a null
            // Remote entry means the folder was deleted, and the Local entry is then removed from
            // the tree.
            var block = ((isActionFromLocalToRemote && lSRTreeNode[LSRNodeType.Remote] == null) ||
                (!isActionFromLocalToRemote && lSRTreeNode[LSRNodeType.Local] == null));

            if (block)
                tree.RemoveByIDAndType(lSRTreeNode.NodeID, isActionFromLocalToRemote ? LSRNodeType.Local : LSRNodeType.Remote, false);
            else
            {
                LogWriter.Instance.Write(String.Format("Не удалось удалить на {0} системе папки '{1}'",
                    isActionFromLocalToRemote ? "'remote'" : "'local'", lSRTreeNode.NodeID), LogType.LogicalError);
                // Called with the two flags reversed compared with the first call in SyncNode.
                SpecifyNodesAfterExecute(lSRTreeNode, tree, true, false);
            }
        }
    }
}
