/*
 * Runs a SpecifyLocalFolder task by listing everything under the folder held in the second node of
 * the pair through the local sync provider and mapping the result onto the tree. It then removes
 * the finished pair from the tree and stamps the tree's last change time in UTC. Errors propagate
 * to the caller and leave the pair in the tree.
 */
using NormeVio.Common;
using System;
using System.Collections.Generic;
using System.Threading;
using NormeVio.DomainModel.Logic.SyncNodesFinders;
using NormeVio.DomainModel.Models;
using NormeVio.DomainModel.Models.Common;
using NormeVio.DomainModel.Contracts;

namespace NormeVio.DomainModel.Logic.SyncTaskExecutors {
    public class LocalFolderSpecifierSyncStrategy : BaseSyncStrategy {
        public override NormeVio.DomainModel.Models.SyncTaskStatus SyncNodes(NormeVio.DomainModel.Models.SyncTask task) {
            SpecifyLocalFolderNode(task);
            // The pair is matched by both node IDs, in order, and by task type, so only this
            // task's entry is removed.
            task.LSRTree.RemoveLinkedNodesByPredicate(c => c.Nodes[0] != null && c.Nodes[1] != null && c.Nodes[0].NodeID == task.LinkedNodes[0].NodeID && c.Nodes[1].NodeID == task.LinkedNodes[1].NodeID &&
                    c.SyncTaskType == task.LinkedNodes.SyncTaskType);

            Tree.LastChangeDate = DateTime.UtcNow;

            return NormeVio.DomainModel.Models.SyncTaskStatus.SuccessfulCompleteTask;
        }

        private void SpecifyLocalFolderNode(SyncTask task) {
            if (task.LinkedNodes != null && task.LinkedNodes.Count == 2) {
                try {
                    // Index 1 holds the folder whose contents are listed; index 0 is not used
                    // here.
                    LSRTreeNode parentFolderNode = task.LinkedNodes[1];
                    FileSystemObjectMetaData dirInfo = parentFolderNode[LSRNodeType.Local];

                    if (dirInfo != null) {
                        List<FileSystemObjectMetaData> all = SyncTaskEnvironment.SyncProviders[SyncProviderType.Local].GetAllFileSystemObject(dirInfo);
                        if (all != null) {
                            task.LSRTree.MapNodesOnTree(all, LSRNodeType.Local);
                        }
                    }

                    // Writes back the Local metadata read before the mapping, so the folder node
                    // ends up holding that value.
                    parentFolderNode[LSRNodeType.Local] = dirInfo;
                } catch (Exception e) {

                    // Unless the thread is being aborted, the pair is flagged for disconnection,
                    // which keeps SpecifyFolderFinder from selecting it again; the exception is
                    // then rethrown.
                    if (e is System.Threading.ThreadAbortException == false) {
                        task.LinkedNodes.NeedToBeDisconnected = true;
                    }
                    throw e;
                }
            }
            else throw new TORVOVIADiskException("Неправильные параметры в методе 'MoveCopySyncStrategy.SyncNodes'");
        }
    }
}
