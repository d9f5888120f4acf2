/*
 * Runs sync tasks one at a time on its own background thread. Init stores the environment and
 * builds the thread. AssignTask sets the SyncTask and claims nodes by setting SyncTaskExecutor to
 * this executor on each node visited from the task's linked nodes and from its additional tasks'
 * sources and destinations. RunThread starts a loop that polls every 100 ms for an assigned task
 * and drives the task's strategy through Init, BeforeSyncNodes, SyncNodes and AfterSyncNodes. On
 * success it records or unregisters the synchronized object, then releases the linked nodes'
 * subtrees and clears the task so another can be assigned. Abort and Restart stop the thread from
 * outside, and GetStatus reports progress through a volatile status field.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using NormeVio.DomainModel.Contracts;
using NormeVio.DomainModel.Models;
using NormeVio.DomainModel.Models.Common;
using NormeVio.Common;
using System.Diagnostics;

namespace NormeVio.DomainModel.Logic
{
    public class SyncTaskExecutor : ISyncTaskExecutor
    {
        #region Поля

        /// <summary>
        /// Выполняемая задача
        /// </summary>
        public volatile SyncTask SyncTask;

        /// <summary>
        /// Признак того, что поток должен завершиться
        /// </summary>
        public volatile bool Exit;

        /// <summary>
        /// Окружение (в контексте которого выполняем синхронзацию)
        /// </summary>
        public SyncTaskEnvironment SyncTaskEnvironment;

        /// <summary>
        /// Текущий статус выполнения задачи
        /// </summary>
        protected volatile SyncTaskStatus currentTaskStatus;


        /// <summary>
        /// A new Thread object is made by each ResetThreadParams call, from Init or Restart;
        /// ExecuteTask compares it with the current thread when handling an abort.
        /// </summary>
        public volatile Thread thread;
        /// <summary>
        /// Признак того что последние захваченные ноды нужно отпустить по окончанию задачи.
        /// </summary>
        public volatile bool NeedToReleaseNodes = true;

        /// <summary>
        ///  объект синхронизации
        /// </summary>
        public object lockObject = new object();

        /// <summary>
        /// Fixed for the instance's lifetime; it makes the thread name "Executor_" followed by 32
        /// hex digits with the dashes removed, used in thread naming and log lines.
        /// </summary>
        private Guid Guid = Guid.NewGuid();
        #endregion

        #region Методы ISyncTaskExecutor

        /// <summary>
        /// Always reports zero attempts.
        /// </summary>
        public int GetAttempts()
        {
            return 0;
        }

        /// <summary>
        /// Must be called before RunThread, since the thread object is created here but not
        /// started.
        /// </summary>
        public void Init(SyncTaskEnvironment syncTaskEnvironment)
        {
            this.SyncTaskEnvironment = syncTaskEnvironment;
            ResetThreadParams();
        }

        private void ResetThreadParams()
        {
            // A fresh Thread is needed because a .NET Thread cannot be started again once it has
            // run.
            thread = new Thread(Running);
            thread.Name = GetThreadName();
            thread.IsBackground = true;
            Exit = false;
            // Restoring true undoes a previous Abort(false), so the next task releases its nodes
            // again.
            NeedToReleaseNodes = true;
            thread.Priority = ThreadPriority.BelowNormal;

            ResetTaskParams();
        }

        private void ResetTaskParams()
        {
            // Task and status are cleared together under the lock that IsTaskExist and GetPriority
            // also take.
            lock (lockObject)
            {
                SyncTask = null;
                currentTaskStatus = SyncTaskStatus.WaitForRun;
            }
        }

        public void AssignTask(SyncTask syncTask)
        {
            ResetTaskParams();

            // Running checks IsTaskExist under this same lock, so it cannot start executing until
            // GrabNodes has finished marking the nodes.
            lock (lockObject)
            {
                SyncTask = syncTask;
                //Захват захватываемых элементов
                GrabNodes();
            }
        }

        public static bool CheckIsGrabbedNode(LSRTree tree, LSRTreeNode someNode)
        {
            bool result = false;

            // A null node or tree gives false without searching.
            if (someNode != null && tree != null)
            {
                BaseVisitor visitor = new BaseVisitor();

                visitor.BeforeVisitNodeHandler = (currentNode, level, startVisitNode) =>
                {
                    // After the first hit the check is skipped, but the visitor still walks the
                    // rest of the nodes.
                    if (!result)
                    {
                        // Assumes every visited node's Data is an LSRTreeNode.
                        LSRTreeNode item = (LSRTreeNode)currentNode.Data;
                        if (item != null && item.SyncTaskExecutor != null)
                        {
                            result = true;
                        }
                    }
                };

                var node = tree.FindByID(someNode.NodeID);
                tree.VisitAllFromSelectedNode(node, visitor);
            }

            return result;
        }

        public static bool CheckAreGrabbedLinkedNodes(LSRTree tree, LinkedNodes linkedNodes) 
        {
            bool result = false;

            // Stops at the first linked node whose subtree holds any executor; a null or empty
            // list gives false.
            if (linkedNodes != null && linkedNodes.Count > 0) 
            {
                for (int i = 0; i < linkedNodes.Count; i++) 
                {
                    var item = linkedNodes[i];
                    result = CheckIsGrabbedNode(tree, item);
                    if (result) break;
                }
            }

            return result;        
        }
                
        //Захват захватываемых элементов
        private void GrabNodes()
        {
            // For each linked node, nodes reached through its additional tasks are claimed first,
            // then the node's own subtree. The mark is SyncTaskExecutor = this, which is what
            // CheckIsGrabbedNode and MoveFileFinder's SyncTaskExecutor == null test look at.
            if (this.SyncTask.LinkedNodes != null)
            {
                foreach (LSRTreeNode item in this.SyncTask.LinkedNodes)
                {
                    BaseVisitor visitor = new BaseVisitor();
                    visitor.BeforeVisitNodeHandler = new BaseVisitor.VisitNodeHandler(
                         (TreeNode currentNode, int level, TreeNode startVisitNode) =>                         
                         {
                               LSRTreeNode currentItem = (LSRTreeNode)currentNode.Data;

                               // Overwrites whatever executor the node held before.
                               currentItem.SyncTaskExecutor = this;
                           }
                           );

                    GrabAdditionalTasks(item, visitor);

                    //Визитируем весь дом ))
                    var startVisitNode = this.SyncTask.LSRTree.FindByID(item.NodeID);
                    this.SyncTask.LSRTree.VisitAllFromSelectedNode(startVisitNode, visitor);
                }
            }
        }

        private void GrabAdditionalTasks(LSRTreeNode item, BaseVisitor visitor)
        {
            // Uses the caller's visitor, so the source and destination subtrees get the same
            // claiming action as the linked node.
            if (item.AdditionalTasks != null && item.AdditionalTasks.Count > 0)
            {
                foreach (SyncTask additionalTask in item.AdditionalTasks)
                {
                    if (additionalTask.Source != null) //Захват source 
                    {
                        var startVisitNode = this.SyncTask.LSRTree.FindByID(additionalTask.Source.NodeID);                        
                        this.SyncTask.LSRTree.VisitAllFromSelectedNode(startVisitNode, visitor);
                    }

                    if (additionalTask.Destination != null) //Захват destination 
                    {
                        var startVisitNode = this.SyncTask.LSRTree.FindByID(additionalTask.Destination.NodeID);                        
                        this.SyncTask.LSRTree.VisitAllFromSelectedNode(startVisitNode, visitor);

                    }
                }
            }
        }

        public void RunThread()
        {
            try
            {
                // Setting the status before Start means GetStatus never reports WaitForRun for a
                // thread that is about to run.
                currentTaskStatus = SyncTaskStatus.RunningWaitTask;//статус раньше нужно менять
                thread.Start();
            }
            catch (Exception ex)
            {
                // Start fails, for example, on a thread that was already started; the executor
                // then reports Failed.
                currentTaskStatus = SyncTaskStatus.Failed;
                LogWriter.Instance.Write(ex);
            }
        }

        private string GetThreadName()
        {
            return "Executor_" + Guid.ToString().Replace("-", "");
        }
     
        private void Running()
        {
            // On the first pass with no task it goes straight to waiting; after each task it waits
            // again, until Exit is set.
            do
            {
                if (IsTaskExist()) 
                {
                    ExecuteTask();
                }
                WaitNewTask();
                

            } while (!Exit);
        }

        public bool IsTaskExist()
        {
            bool result = false;
            lock (lockObject)
            {
                result = isTaskExist();
            }
            return result;
        }

        private bool isTaskExist()
        {
            // The unlocked variant, polled by WaitNewTask.
            return this.SyncTask != null;
        }

        private void WaitNewTask()
        {
            currentTaskStatus = SyncTaskStatus.RunningWaitTask;

            // Ends as soon as AssignTask sets SyncTask or Abort sets Exit, checked every 100 ms.
            do
            {
                Thread.Sleep(100);
            } while (!isTaskExist() && !Exit);
        }

        private void ExecuteTask()
        {
            // While the strategy runs, GetStatus reports RunningExecuteTask; the final status is
            // published only after cleanup.
            currentTaskStatus = SyncTaskStatus.RunningExecuteTask;

            LogWriter.Instance.Write(
                string.Format("\n{0}...running\n{1}\n",
                GetThreadName(), ToString()), LogType.Services);

            SyncTaskStatus status;
            try
            {
                this.SyncTask.Strategy.Init(SyncTaskEnvironment, this.SyncTask.LSRTree);
                this.SyncTask.Strategy.BeforeSyncNodes(this.SyncTask);

                status = this.SyncTask.Strategy.SyncNodes(this.SyncTask);

                // AfterSyncNodes receives the status SyncNodes returned, before any bookkeeping in
                // the tree.
                this.SyncTask.Strategy.AfterSyncNodes(this.SyncTask, status);

                RegisterSynchonization(status, SyncTask.LinkedNodes, SyncTask.LSRTree);

            }
            catch (ThreadAbortException)
            {
                LogWriter.Instance.Write(string.Format("Поток '{0}' был принудительно остановлен...", GetThreadName()), LogType.Critical);
                status = SyncTaskStatus.Aborted;
                if (thread == Thread.CurrentThread) Exit = true;
            }
            catch (TORVOVIADiskConflictException ex)
            {
                LogWriter.Instance.Write(ex);
                // A conflict makes the last linked node get re-checked instead of being retried
                // blindly.
                MarkAsNeedSpecify();
                status = SyncTaskStatus.Failed;
            }
            catch (TORVOVIADiskQuotaException ex)
            {
                LogWriter.Instance.Write(ex);
                // A quota error marks the whole account, not just this task.
                SyncTaskEnvironment.AccountSettings.MarkAsQuotaExceeded();
                status = SyncTaskStatus.Failed;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
                status = SyncTaskStatus.Failed;
            }
            // Reached for every outcome that ends in a catch or normal completion: it releases
            // nodes and clears SyncTask before the status is set.
            OnEndExecute();            

            LogWriter.Instance.Write(GetThreadName() + "...end", LogType.Services);
            
            // Published last, so an observer that sees a final status also sees the executor free
            // of its task.
            currentTaskStatus = status;
        }

        private void MarkAsNeedSpecify()
        {
            // Only the last linked node is touched, and folder nodes are left unchanged.
            LSRTreeNode item = this.SyncTask.LinkedNodes[this.SyncTask.LinkedNodes.Count - 1];
            if (!item.IsFolderNode)
            {
                // Remote metadata uses RangeMD5 and local uses MD5; both sizes become -1, and each
                // is written back through the indexer.
                FileSystemObjectMetaData remote = item[LSRNodeType.Remote];
                FileSystemObjectMetaData local = item[LSRNodeType.Local];

                if (remote != null)
                {
                    remote.RangeMD5 = string.Empty;//не MD5 гарантируем не совпадения
                    remote.Size = -1;

                    item[LSRNodeType.Remote] = remote;
                }

                if (local != null)
                {
                    local.MD5 = string.Empty;//не MD5 гарантируем не совпадения
                    local.Size = -1;

                    item[LSRNodeType.Local] = local;
                }

                item.NeedToSpecify = true;
            }
        }

        private void RegisterSynchonization(SyncTaskStatus currentStatus, LinkedNodes linkedNodes, LSRTree tree)
        {
            #region checkInputParam

            // Only a successfully completed task with a non-empty set of linked nodes and a tree
            // is recorded; SpecifyLocalFolder tasks are skipped.
            if (currentStatus != SyncTaskStatus.SuccessfulCompleteTask)
            { return; }

            if (tree == null)
            { return; }

            if (linkedNodes == null)
            { return; }

            if (linkedNodes.Count <= 0)
            { return; }

            if (linkedNodes.SyncTaskType == SyncTaskType.SpecifyLocalFolder)
            { return; }

            if (linkedNodes.SyncTaskType == SyncTaskType.SpecifyLocalFolder)
            { return; }

            #endregion

            // This list also holds default(SyncTaskType), so linked nodes whose type was never set
            // are stamped too. The two lists are checked independently: for a two-node move or
            // rename, the last node is registered with the current UTC time and the first node is
            // unregistered.
            SyncTaskType[] taskRefreshSyncStatus = new [] 
            {
                        SyncTaskType.AddFileInLocalSystem, 
                        SyncTaskType.AddFileInRemoteSystem, 

                        SyncTaskType.UploadFileFromLocalIntoRemoteSystem, 
                        SyncTaskType.UploadFileFromRemoteIntoLocalSystem, 

                        SyncTaskType.CopyFileInLocalSystem,
                        SyncTaskType.CopyFileInRemoteSystem,

                        SyncTaskType.RenameFileInRemoteSystem,
                        SyncTaskType.RenameFileInLocalSystem,

                        SyncTaskType.MoveFileInRemoteSystem,
                        SyncTaskType.MoveFileInLocalSystem,

                        default(SyncTaskType),
            };

            if (Array.Exists(taskRefreshSyncStatus, (c) => { return c == linkedNodes.SyncTaskType; }))
            {
                // The same stamp is stored on the node and passed to the tree, so both hold one
                // instant.
                linkedNodes[linkedNodes.Count - 1].SynchonizationDate = DateTime.UtcNow; //Момент синхронизации

                tree.RegisterLastSynchronizedObject(linkedNodes[linkedNodes.Count - 1], linkedNodes[linkedNodes.Count - 1].SynchonizationDate);
            }

            SyncTaskType[] taskUnregisterObject = new [] 
                    {
                        SyncTaskType.DeleteFileInLocalSystem, 
                        SyncTaskType.DeleteFileInRemoteSystem, 

                        SyncTaskType.MoveFileInLocalSystem,
                        SyncTaskType.MoveFileInRemoteSystem,

                        SyncTaskType.RenameFileInLocalSystem, 
                        SyncTaskType.RenameFileInRemoteSystem, 

                        SyncTaskType.DeleteFolderInLocalSystem,
                        SyncTaskType.DeleteFolderInRemoteSystem,

                        SyncTaskType.MoveFolderInLocalSystem,
                        SyncTaskType.MoveFolderInRemoteSystem,
                    };            

            if (Array.Exists(taskUnregisterObject, (c) => { return c == linkedNodes.SyncTaskType; })) 
            {
                tree.UnregisterLastSynchronizedObject(linkedNodes[0]);
            }
        }

        private void OnEndExecute()
        {
            try
            {
                // Skipped only after Abort(false); otherwise the linked nodes' subtrees are freed
                // for other executors.
                if (NeedToReleaseNodes) ReleaseNodes();

                // Clearing the task here is what lets WaitNewTask accept the next AssignTask.
                ResetTaskParams();

                if (SyncTaskEnvironment != null && SyncTaskEnvironment.HighPriorityTasksFormController != null)
                {
                    SyncTaskEnvironment.HighPriorityTasksFormController.CloseActiveForm(SyncTask);
                }
            }
            catch (ThreadAbortException)
            {
                // Aborts are rethrown; any other failure during cleanup is logged and swallowed.
                throw;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
            }
        }

        //Отпускание захватываемых элементов
        public static void ReleaseAdditionalTask(LSRTreeNode item, LSRTree tree)
        {
            try
            {
                // Clears the executor on every node visited from each additional task's source and
                // destination. IDs not found in the tree are skipped, and any error is logged
                // rather than thrown.
                BaseVisitor visitor = new BaseVisitor();
                visitor.BeforeVisitNodeHandler = new BaseVisitor.VisitNodeHandler(
                     (TreeNode currentNode, int level, TreeNode startVisitNode) =>
                     {
                         LSRTreeNode currentItem = (LSRTreeNode)currentNode.Data;
                         // Clears the mark whichever executor set it.
                         currentItem.SyncTaskExecutor = null;
                     }
                     );

                if (item.AdditionalTasks != null && item.AdditionalTasks.Count > 0)
                {
                    foreach (SyncTask additionalTask in item.AdditionalTasks)
                    {
                        if (additionalTask.Source != null) //Захват source 
                        {
                            var startVisitNode = tree.FindByID(additionalTask.Source.NodeID);
                            if (startVisitNode != null)
                            {
                                tree.VisitAllFromSelectedNode(startVisitNode, visitor);
                            }
                        }

                        if (additionalTask.Destination != null) //Захват destination 
                        {
                            var startVisitNode = tree.FindByID(additionalTask.Destination.NodeID);
                            if (startVisitNode != null)
                            {
                                tree.VisitAllFromSelectedNode(startVisitNode, visitor);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
            }
        }

        //Отпускание захватываемых элементов
        private void ReleaseNodes()
        {
            try
            {
                // Frees only the subtrees of the linked nodes; each failure is logged, not
                // rethrown.
                if (this.SyncTask.LinkedNodes != null)
                {
                    foreach (LSRTreeNode item in this.SyncTask.LinkedNodes)
                    {
                        ReleaseNodes(SyncTask.LSRTree, item);
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
            }
        }

        //Отпускание захватываемых элементов
        public static void ReleaseNodes(LSRTree tree, LSRTreeNode item)
        {
            // Clears SyncTaskExecutor on every node visited from item's tree entry; if item's ID
            // is not in the tree, nothing changes.
            BaseVisitor visitor = new BaseVisitor();
            visitor.BeforeVisitNodeHandler = new BaseVisitor.VisitNodeHandler(
                    (TreeNode currentNode, int level, TreeNode startVisitNode) =>
                    {
                        LSRTreeNode currentItem = (LSRTreeNode)currentNode.Data;
                        currentItem.SyncTaskExecutor = null;
                    }
                    );

            var node = tree.FindByID(item.NodeID);
            if (node != null)
            {
                tree.VisitAllFromSelectedNode(node, visitor);
            }
        }

        private void ResetExecutorOnUnsynchronizedNodes()
        {
            foreach (LSRTreeNode item in SyncTask.LSRTree.UnsynchronizedNodes)
            {
                // Unlike ReleaseNodes, this clears only nodes marked by this very executor, and
                // scans the tree's unsynchronized nodes rather than a subtree.
                if ((item.SyncTaskExecutor != null) && (item.SyncTaskExecutor == this))
                {
                    item.SyncTaskExecutor = null;
                }
            }
        }

        public LinkedNodes GetSyncNodes()
        {
            return SyncTask.LinkedNodes;
        }

        public SyncTaskStatus GetStatus()
        {
            return currentTaskStatus;
        }

        public void Restart()
        {
            // Nodes are released before the fresh thread starts, and RunThread then replaces the
            // Aborted status with RunningWaitTask.
            Abort(true);
            ResetThreadParams();
            RunThread();            
        }

        public void Abort(bool needToReleaseNodes = true)
        {
            // Setting Exit first lets the loop end on its own even when the thread is not aborted
            // below.
            Exit = true;
            NeedToReleaseNodes = needToReleaseNodes;

            if (thread != null)
            {
                // Aborts any thread that is still alive, or that has been started and is neither
                // aborted nor stopped.
                if (thread.IsAlive ||
                    ((thread.ThreadState & System.Threading.ThreadState.Aborted) != System.Threading.ThreadState.Aborted
                     && (thread.ThreadState & System.Threading.ThreadState.Stopped) != System.Threading.ThreadState.Stopped
                     && thread.ThreadState != System.Threading.ThreadState.Unstarted))
                {
                    thread.Abort();
                }
            }

            // Cleanup runs here on the caller's thread, so nodes are released even though the
            // worker never reaches its own OnEndExecute.
            OnEndExecute();

            currentTaskStatus = SyncTaskStatus.Aborted;
        }

        public override string ToString()
        {
            // Called from ExecuteTask while SyncTask is set; for example, it yields
            // "SyncTaskExecutor ( [State: RunningExecuteTask; Type:MoveRenameSyncStrategy] [Linked
            // nodes: 'a'  'b' ])", where each ID carries a space on both sides.
            StringBuilder sb = new StringBuilder("SyncTaskExecutor ( [State: " + currentTaskStatus.ToString() + "; Type:" + (this.SyncTask.Strategy != null ? this.SyncTask.Strategy.GetType().Name : "") + "] ");
            if (this.SyncTask.LinkedNodes != null)
            {
                sb.Append("[Linked nodes:");
                foreach (LSRTreeNode item in SyncTask.LinkedNodes)
                {
                    sb.Append(" '" + item.NodeID + "' ");
                }
                sb.Append("]");
            }
            sb.Append(")");
            return sb.ToString();
        }

        public int GetPriority()
        {
            lock (lockObject)
            {
                // An idle executor reports priority 1.
                return this.SyncTask != null ? this.SyncTask.PriorityID : 1;
            }
        }
        #endregion

        public Thread Thread
        {
            get
            {
                return thread;
            }
        }

        /// <summary>
        /// Unlike the other shared flags, this backing field is neither volatile nor guarded by
        /// lockObject.
        /// </summary>
        private bool _Reserved;
        /// <summary>
        /// Признак того, что экзекьютор занят, в том числе и поиском задачи для себя
        /// </summary>
        public bool Reserved
        {
            get
            {
                return _Reserved;
            }

            set
            {
                _Reserved = value;
            }
        }
    }
}
