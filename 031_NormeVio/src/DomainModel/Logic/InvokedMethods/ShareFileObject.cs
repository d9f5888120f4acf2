/*
 * Turns a share request for a path into a high-priority share task. When the inherited
 * IsSyncFileObject check resolves the path to a SynchronizationContext that has a tree and a task
 * controller, it finds the path's node in that tree. It wraps the node in a ShareFileObject
 * LinkedNodes and builds a SyncTask with a ShareFileObjectSyncStrategy. It tags the task with the
 * form GUID returned by RunPublicLinkStatus and registers it with the controller. The lookup and
 * the queuing run while holding the context's InitTreeLock.
 */
using System.IO;
using Json;
using NormeVio.DomainModel.Models;
using NormeVio.DomainModel.Logic.SyncTaskExecutors;
using NormeVio.Common;
using NormeVio.DomainModel.Logic.InvokedMethods;

namespace NormeVio.DomainModel.Logic.InvokedMethods
{
    public class ShareFileObject : CheckSyncFileObject 
    {
        public override object Execute(string event_type, JsonObject event_info)
        {
            JsonArray arr = new JsonArray();

            string path = event_info["path"].ToString();

            SynchronizationContext item;
            if (
                //событие является результатом клика PL
                IsSyncFileObject(path, arr, out item)
                && (item != null) && (item.LSRTree != null) && (item.SyncTaskContoller != null)
                )
            {
                lock (item.InitTreeLock)
                {
                    // A path that is neither an existing folder nor a file is treated as a file
                    // here, both for the relative path and for RunPublicLinkStatus.
                    bool isFolder = Directory.Exists(path);
                    string relativePath = FileHelper.GetRelativePath(path, item.SyncPath, isFolder);

                    var lsrTreeNode = item.LSRTree.FindByID(relativePath);
                    // Nothing is queued unless the tree entry exists and its Data is an
                    // LSRTreeNode.
                    if ((lsrTreeNode != null) && (lsrTreeNode.Data != null) && (lsrTreeNode.Data is LSRTreeNode))
                    { 
                        LSRTreeNode data = lsrTreeNode.Data as LSRTreeNode;
                        LinkedNodes lnk = new LinkedNodes() { SyncTaskType = SyncTaskType.ShareFileObject };
                        lnk.Add(data);
                        SyncTask newTask = new SyncTask(SyncTaskBasePriority.ShareFileObject, new ShareFileObjectSyncStrategy(), item.LSRTree, lnk);

                        // The returned guid is stored as FormGUID, so the queued task stays tied
                        // to the status form opened for this node's name.
                        string guid = TORVOVIAPluginGlobalContext.Instance.RunPublicLinkStatus(
                                     FileHelper.GetNameOfFileOrFoderByPath(data.NodeID), isFolder);
                        newTask.SetAdditionalParameter(SyncTaskAdditionalParameters.NotificationAllowed, true);
                        newTask.SetAdditionalParameter(SyncTaskAdditionalParameters.NeedToUploadInTORVOVIABuffer, false);
                        newTask.SetAdditionalParameter(SyncTaskAdditionalParameters.FormGUID, guid);

                        item.SyncTaskContoller.RegisterHighPrioritySyncTask(newTask);
                    }
                }
            }
            // The caller always gets null; the only effect is the queued task.
            return null;
        }
    }
}
