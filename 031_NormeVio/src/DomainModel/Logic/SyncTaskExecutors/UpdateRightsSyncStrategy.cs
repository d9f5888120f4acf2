/*
 * Runs an access-rights update as a sync task, then re-reads the metadata of both sides to settle
 * the node's state in the tree. SyncNodes reports only success or failure from UpdateRights.
 * AfterSyncNodes then refreshes the last node of the task, whatever the status was.
 */
using NormeVio.DomainModel.Models;
using NormeVio.Common;

namespace NormeVio.DomainModel.Logic.SyncTaskExecutors
{
    /// <summary>
    /// The strategy of synchronization for access rights changing
    /// </summary>
    public class UpdateRightsSyncStrategy : Contracts.BaseSyncStrategy
    {       
        #region override functions

        /// <summary>
        /// Synchronization of access rights of nodes
        /// If rights are not updated we return Failed
        /// </summary>
        /// <param name="task"></param>
        /// <returns></returns>
        public override SyncTaskStatus SyncNodes(SyncTask task)
        {
            bool res = UpdateRights(task.LinkedNodes, task.LSRTree);
            if (!res)
            {
                return SyncTaskStatus.Failed;
            }

            return SyncTaskStatus.SuccessfulCompleteTask;
        }

        public override void AfterSyncNodes(SyncTask task, SyncTaskStatus syncTaskStatus)
        {
            // The last node of the group is taken as the root, and an empty group throws here;
            // passing false refreshes that node alone, without its children.
            LSRTreeNode rootUpdatedLSR = task.LinkedNodes[task.LinkedNodes.Count - 1];   
            
            SpecifyNodesAfterUpdateRights(rootUpdatedLSR, this.Tree, false);
        }

        protected void SpecifyNodesAfterUpdateRights(LSRTreeNode node, LSRTree lsrTree, bool checkChildrenNodes)
        {
            // A node that is not found in the tree is skipped without any metadata lookup.
            TreeNode treeNode = lsrTree.FindByID(node.NodeID);
            if (treeNode != null)
            {
                // Remote metadata is fetched before local, and both go through PostValidation by
                // ref before use, so the log and the state update see the validated values.
                FileSystemObjectMetaData fsRemoteData = SyncTaskEnvironment.SyncProviders[SyncProviderType.Remote].GetFileSystemObjectMetaDataByRelativePath(node.NodeID, false);
                FileSystemObjectMetaData fsLocalData = SyncTaskEnvironment.SyncProviders[SyncProviderType.Local].GetFileSystemObjectMetaDataByRelativePath(node.NodeID, false);
                
                PostValidation(node, ref fsLocalData, ref fsRemoteData);
                LogWriter.Instance.Write(string.Format("UpdateRightsSyncStrategy.SpecifyNodesAfterUpdateRights... - local {0}, remote {1}", fsLocalData, fsRemoteData), LogType.FileOnly);             
                SpecifyNodeWhenActionFromRemoteToLocal(node, false, fsLocalData, fsRemoteData);
                lsrTree.CheckSynchronizationOfNode(node);

                if (treeNode.ChildrenNodes != null && treeNode.ChildrenNodes.Count > 0)
                {
                    // With checkChildrenNodes true the call recurses with true, so the whole
                    // subtree is refreshed, children from the last index to the first.
                    if (checkChildrenNodes)
                    {
                        for (int i = treeNode.ChildrenNodes.Count - 1; i >= 0; i--)
                        {
                            TreeNode tn = treeNode.ChildrenNodes[i];
                            SpecifyNodesAfterUpdateRights(tn.Data as LSRTreeNode, lsrTree, true);                            
                        }
                    }
                }
            }            
        }

        #endregion
    }
}
