/*
 * Manages a pool of sync executors and picks the next sync task for them to run. Init must run
 * first: it stores the environment, whose account settings the node search needs, and builds the
 * executors, with the first one held back for high-priority work. The other methods start, stop,
 * count, inspect and restart those executors. GetSyncTask takes ready high-priority tasks from a
 * shared queue guarded by LockObject, or builds an ordinary task. It builds that task from the
 * first match among an ordered list of node finders run over the comparison tree. The same queue
 * is rebound to a new tree, or shared with another controller, by the ReAttachHighPriorityTasks
 * overloads, and its open forms are closed through the CloseActiveForm methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NormeVio.DomainModel.Contracts;
using NormeVio.DomainModel.Logic.SyncNodesFinders;
using NormeVio.DomainModel.Models;
using NormeVio.Common;
using System.Threading;

namespace NormeVio.DomainModel.Logic.SyncTaskExecutors
{
    /// <summary>
    ///  лас отвечает за работу очереди
    ///  ласс отвечает за работу группы исполнителей
    /// </summary>
    public class SyncTaskController : ISyncTaskController, IHighPriorityTasksFormController
    {
        /// <summary>
        /// —писок исполнителей
        /// </summary>
        public List<ISyncTaskExecutor> Executors = new List<ISyncTaskExecutor>();

        /// <summary>
        /// ѕоиск узлов дл€ текущей подзадачи
        /// </summary>
        private List<ISyncNodesFinder> syncNodesFinders = new List<ISyncNodesFinder>()
        { 
                new SpecifyFolderFinder(),
                new UpdateRightsFolderFinder(),
                new CopyFolderFinder(),
                new RenameFolderFinder(),
                new MoveFolderFinder(),
                new AddSysFolderFinder(),
                new AddFolderFinder(),
                new UpdateFolderFinder(),
                new CopyFileFinder(),
                new RenameFileFinder(),
                new RenameFormalizedFileFinder(),
                new MoveFileFinder(),
                new SpecifyFileFinder(),
                new UpdateRightsFileFinder(),
                new AddFileInSysFolderFinder(),
                new AddFileFinder(),
                new UpdateFileFinder(),
                new DeleteFolderFinder(),
                new DeleteFileFinder(),
        };

        /// <summary>
        /// ѕриоритетные задачи от инициатора—инхронизации
        /// </summary>
        List<SyncTask> highPrioritySyncTasks = new List<SyncTask>();

        /// <summary>
        /// ќбъект дл€ блокировки
        /// </summary>
        public object LockObject = new object();

        public void Init(SyncTaskEnvironment syncTaskEnvironment)
        {
            // Stored before the executors are built because each executor's Init gets this same
            // environment, and GetSyncNodes later reads its AccountSettings.
            SyncTaskEnvironment = syncTaskEnvironment;

            // A fresh list replaces any executors from an earlier Init instead of adding to them.
            Executors = new List<ISyncTaskExecutor>();

            // Only the first executor created is marked Reserved, which keeps it out of
            // GetFreeSyncTaskExecutor unless the request is high priority. For example, with
            // CountOfExecutors = 3, executor 0 is reserved and executors 1 and 2 take ordinary
            // work. With CountOfExecutors = 0 no executor exists.
            int reservedExecutorsCount = 1;

            for (int i = 0; i < SyncTaskEnvironment.GlobalSettings.CountOfExecutors; i++)
            {
                // Each executor comes from the application controller's GetInstance, so a new
                // instance is expected for each pass of the loop.
                ISyncTaskExecutor syncTaskExecutor = TORVOVIAPluginGlobalContext.Instance.ApplicationController.GetInstance<ISyncTaskExecutor>();
                if (reservedExecutorsCount > 0)
                {
                    syncTaskExecutor.Reserved = true;
                    reservedExecutorsCount--;
                }
                syncTaskExecutor.Init(SyncTaskEnvironment);
                Executors.Add(syncTaskExecutor);
            }
        }

        /// <summary>
        /// needToStopRunning is checked before every start, so executors after the point where it
        /// turns true are left unstarted. Because it is passed by reference, a change made to the
        /// caller's variable during the pauses is seen at the next check.
        /// </summary>
        public virtual void RunAllExecutors(ref bool needToStopRunning)
        {
            if (Executors != null && !needToStopRunning)
            {
                foreach (ISyncTaskExecutor executor in Executors)
                {
                    if (needToStopRunning)
                        break;

                    executor.RunThread();
                    // Staggers thread starts by 100 ms. Starting N executors takes about N × 100
                    // ms.
                    Thread.Sleep(100);
                }
            }
        }
        
        /// <summary>
        /// Returns the first executor, in list order, that has no task and is waiting for one. A
        /// reserved executor qualifies only when IsHighPriority is true. Returns null when none
        /// match.
        /// </summary>
        public virtual ISyncTaskExecutor GetFreeSyncTaskExecutor(bool IsHighPriority)
        {
            ISyncTaskExecutor freeExecutor = (SyncTaskExecutor) Executors.Find(syncTaskExecutor => !syncTaskExecutor.IsTaskExist() && syncTaskExecutor.GetStatus() == SyncTaskStatus.RunningWaitTask && (IsHighPriority || !syncTaskExecutor.Reserved));
            
            return freeExecutor;
        }

        public virtual int GetCountOfActiveExecutors()
        {
            if (Executors != null)
            {
                // Active means it holds a task and its status is executing. Executors that hold a
                // task but are waiting are not counted here, unlike GetBusySyncTaskExecutors.
                List<ISyncTaskExecutor> activeExecutors = Executors.FindAll(i => i.GetStatus() == SyncTaskStatus.RunningExecuteTask && i.IsTaskExist());
                if (activeExecutors == null)
                    return 0;
                return activeExecutors.Count;
            }
            else
                return 0;
        }
        
        /// <summary>
        /// ќстановка запущенных синхронизаций
        /// </summary>
        public virtual void StopAllExecutors()
        {
            LogWriter.Instance.Write(string.Format("SyncTaskContoller.StopAllExecutors "), LogType.Information);
            try
            {
                // Every executor is told to abort before any thread is joined, so all of them
                // start stopping at the same time instead of one after another.
                Executors.ForEach(i => i.Abort(false));
                foreach (ISyncTaskExecutor syncTaskExecutor in Executors)
                {
                    // Threads that were never started are skipped. Join waits at most 100 ms per
                    // thread, so shutdown waits about 100 ms per executor at most. An exception
                    // anywhere is logged and ends the joins without being rethrown.
                    if ((syncTaskExecutor.Thread != null) && ((syncTaskExecutor.Thread.ThreadState & ThreadState.Unstarted) != ThreadState.Unstarted))
                    {
                        syncTaskExecutor.Thread.Join(100);
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
            }
        }

        /// <summary>
        /// Возвращает всех исполнителей
        /// </summary>
        /// <returns></returns>
        public List<ISyncTaskExecutor> GetAllSyncTaskExecutors()
        {
            // Never returns null, so callers can run FindAll on the result directly.
            return this.Executors ?? new List<ISyncTaskExecutor>();
        }

        /// <summary>
        /// Возвращает все активные справочники
        /// </summary>
        /// <returns>Список активных справочников</returns>
        public List<ISyncTaskExecutor> GetBusySyncTaskExecutors(int? minPriority = null)
        {
            List<ISyncTaskExecutor> executors = GetAllSyncTaskExecutors();
            // Busy means the executor holds a task and its status is executing, waiting, or
            // waiting to run.
            // With minPriority set, only priorities strictly above it are included.
            List<ISyncTaskExecutor> busyExecutors = executors.FindAll(i => (i.GetStatus() == SyncTaskStatus.RunningExecuteTask ||
                                                             i.GetStatus() == SyncTaskStatus.RunningWaitTask ||
                                                             i.GetStatus() == SyncTaskStatus.WaitForRun) &&
                                                            i.IsTaskExist() &&
                                                            (!minPriority.HasValue || i.GetPriority() > minPriority.Value));
            return busyExecutors ?? new List<ISyncTaskExecutor>();
        }
        
        /// <summary>
        /// (ѕрименение стратегий).
        /// »щет узлы дл€ синхронизации.
        /// ƒл€ категорий определ€ет кака€ стратеги€  синхронизации должна примен€тьс€.
        /// </summary>
        /// <param name="LSRTree"></param>
        /// <param name="strategy"></param>
        /// <param name="priority"></param>
        /// <param name="nodeIDsOfHighPriorityTasks">NodeID узлов уже об€вленных высокоприоритетными задачами. ≈сли параметр назначен метод не вернет пересекающихс€ задачи</param>
        /// <returns></returns>
        private LinkedNodes GetSyncNodes(LSRTree LSRTree, ref BaseSyncStrategy strategy, ref int priority, List<string> nodeIDsOfHighPriorityTasks = null)
        {
            try
            {
                // strategy and priority are reset to null and -1 first, so a caller that finds no
                // nodes never keeps values from an earlier search.
                LinkedNodes linkedNodes = null;
                strategy = null;
                priority = -1;

                // With no unsynchronized nodes, no finder is run and null is returned.
                if (LSRTree.UnsynchronizedNodes.Count > 0)
                {
                    // The finders are tried in list order and the first non-null result wins. That
                    // order puts folder work before file work and puts folder and file deletes
                    // last. Each finder sets strategy and priority through its ref parameters.
                    foreach (ISyncNodesFinder syncNodesFinder in syncNodesFinders)
                    {
                        // An empty exclusion list is passed as null, so an empty list and a
                        // missing list behave the same.
                        if (nodeIDsOfHighPriorityTasks != null && nodeIDsOfHighPriorityTasks.Count > 0)
                        {
                            linkedNodes = syncNodesFinder.FindSyncNodes(SyncTaskEnvironment.AccountSettings, LSRTree, ref strategy, ref priority, nodeIDsOfHighPriorityTasks);
                        }
                        else
                        {
                            linkedNodes = syncNodesFinder.FindSyncNodes(SyncTaskEnvironment.AccountSettings, LSRTree, ref strategy, ref priority, null);
                        }
                        if (linkedNodes != null)
                            break;
                    }
                }
                return linkedNodes;
            }
            catch (Exception ex)
            {
                // A failure in any finder is logged, and the search reports "nothing found" (null)
                // instead of throwing.
                LogWriter.Instance.Write(ex);
                return null;
            }
        }

        /// <summary>
        /// ¬озвращает все заглохшие синхронизации
        /// </summary>
        /// <returns>Список заглохших синхронизаций</returns>
        public List<ISyncTaskExecutor> GetCrashedSyncTaskExecutors()
        {
            List<ISyncTaskExecutor> executors = GetAllSyncTaskExecutors();
            // Crashed means the status is Aborted and the executor's thread is no longer running:
            // it is stopped, never started, or aborted.
            List<ISyncTaskExecutor> crashedExecutors = executors.FindAll(i => i.GetStatus() == SyncTaskStatus.Aborted &&
                                                                               ((i.Thread.ThreadState & ThreadState.Stopped) == ThreadState.Stopped || 
                                                                                (i.Thread.ThreadState & ThreadState.Unstarted) == ThreadState.Unstarted || 
                                                                                (i.Thread.ThreadState & ThreadState.Aborted) == ThreadState.Aborted));
            return crashedExecutors ?? new List<ISyncTaskExecutor>();
        }

        /// <summary>
        /// ƒелает рестарт для заглохших синхронизаций
        /// </summary>
        /// <param name="crashedTaskExecutors">Список заглохших синхронизаций</param>
        /// <returns></returns>
        public int RestartCrashedExecutors(List<ISyncTaskExecutor> crashedTaskExecutors)
        {
            LogWriter.Instance.Write(string.Format("SyncTaskContoller.RestartCrashedExecutors"), LogType.Information);
            int count = 0;
            for (int i = 0; i < crashedTaskExecutors.Count; i++)
            {
                ISyncTaskExecutor executor = crashedTaskExecutors[i];
                // Only executors with fewer than 5 attempts are restarted. An executor at 4
                // attempts is restarted and one at 5 is skipped. The returned count covers
                // restarted executors only.
                if (executor.GetAttempts() < 5)
                {
                    count++;
                    executor.Restart();
                }
            }
            return count;
        }

        /// <summary>
        /// ¬озвращает количество свободных справочников
        /// </summary>
        /// <returns>Количество свободных справочников</returns>
        public int GetCountOfFreeExecutors()
        {
            if (Executors != null)
            {
                // Counts waiting executors without a task, including the reserved one.
                // GetFreeSyncTaskExecutor can therefore still return null for an ordinary request
                // when this count is 1.
                List<ISyncTaskExecutor> freeExecutors = Executors.FindAll(i => i.GetStatus() == SyncTaskStatus.RunningWaitTask && !i.IsTaskExist());
                if (freeExecutors == null)
                    return 0;
                return freeExecutors.Count;
            }
            else
                return 0;
        }
        
        private bool RemoveHighPriorityTaskByIndex(int index) 
        {
            lock (LockObject) 
            {
                // Rejects -1, which GetHighPriorityTask returns when it has no task, and any index
                // past the end of the list.
                if (index >= 0 && highPrioritySyncTasks.Count > index) 
                {
                    highPrioritySyncTasks.RemoveAt(index);
                    return true;
                }
                return false;
            }
        }

        private SyncTask GetHighPriorityTask(out int index)
        {
            lock (LockObject)
            {
                index = -1;
                if (highPrioritySyncTasks.Count > 0)
                {
                    SyncTask maxPriorityTask = null;
                    // Scans the list from the end and picks the highest PriorityID. Between equal
                    // priorities it picks the later CreationDate. For example, with tasks
                    // A(priority 2), B(priority 3, older) and C(priority 3, newer), C wins. With
                    // an exact tie, the task nearer the end of the list wins, because it is
                    // visited first and later ties are not strictly greater.
                    for (int i = highPrioritySyncTasks.Count - 1; i >= 0; i--)
                    {
                        SyncTask currentTask = highPrioritySyncTasks[i];
                        if (maxPriorityTask == null || 
                            (maxPriorityTask.PriorityID < currentTask.PriorityID) ||
                            ((maxPriorityTask.PriorityID == currentTask.PriorityID) && 
                             (DateTime.Compare(maxPriorityTask.CreationDate, currentTask.CreationDate) < 0)))
                        {
                            index = i;
                            maxPriorityTask = currentTask;
                        }
                    }
                    // Only the single best task is checked for readiness. If it is not ready, null
                    // is returned even if a lower-ranked task is ready, so one unready top task
                    // holds back the whole queue.
                    if (!maxPriorityTask.IsReadyForExecute())
                    {
                        maxPriorityTask = null;
                        index = -1;
                    }
                    return maxPriorityTask;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Проверяет стратегию для следующей задачи без повторного создания/изменения задачи
        /// </summary>
        /// <param name="strategies">Список необходимых стратегий</param>
        /// <returns>Является ли стратегия следующей задачи не высокого приоритета одной из необходимых</returns>
        public bool CheckStrategyOfNextSyncTask(LSRTree tree, params BaseSyncStrategy[] strategies)
        {
            BaseSyncStrategy strategy = null;
            int priority = -1;
            // modifyHighPriorityTasksQueue is false here, so checking the next task never removes
            // a high-priority task from the queue.
            SyncTask nextTask = GetSyncTask(tree, ref strategy, ref priority, false);
            if (nextTask != null && nextTask.Strategy == null)
            {
                LogWriter.Instance.Write("CheckStrategyOfNextSyncTask: Не задана стратегия для задачи", LogType.Error);
            }
            // Strategies are compared by exact runtime type, not by instance or base class.
            // High-priority tasks always give false.
            if (nextTask != null && (!nextTask.IsHighPriority) && Array.Find(strategies, c => c.GetType() == nextTask.Strategy.GetType()) != null)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Для синхронизации выбирается задача сначала высокого, а затем обычного приоритета
        /// </summary>
        /// <returns>Задача управляемой синхронизации</returns>
        private SyncTask GetSyncTask(LSRTree tree, ref BaseSyncStrategy strategy, ref int priority, bool modifyHighPriorityTasksQueue)
        {
            int highPriorityTaskIndex;
            // Only a ready high-priority task starts this branch. Otherwise the search below runs
            // with no exclusions.
            SyncTask highPriorityTask = GetHighPriorityTask(out highPriorityTaskIndex);
            LinkedNodes linkedNodes = null;

            if (highPriorityTask != null)
            {
                List<string> nodeIDsOfHighPriorityTasks = GetNodeIDsOfHighPriorityTasks();
                // Ordinary nodes are searched with every node ID claimed by queued high-priority
                // tasks excluded. If such nodes exist, the ordinary task is built and returned,
                // and the high-priority task stays queued for a later call.
                linkedNodes = GetSyncNodes(tree, ref strategy, ref priority, nodeIDsOfHighPriorityTasks);
                if (linkedNodes == null)
                {
                    // The high-priority task is removed only when the caller consumes it, which is
                    // the public GetSyncTask. CheckStrategyOfNextSyncTask only looks at it.
                    if (modifyHighPriorityTasksQueue)
                        RemoveHighPriorityTaskByIndex(highPriorityTaskIndex);
                    return highPriorityTask;
                }
            }

            // Reuses the nodes from the excluded search if there are any. Otherwise it runs a full
            // search without exclusions.
            linkedNodes = linkedNodes != null ? linkedNodes : GetSyncNodes(tree, ref strategy, ref priority, null);

            return CreateTask(tree, ref strategy, priority, linkedNodes);
        }

        private List<string> GetNodeIDsOfHighPriorityTasks()
        {
            // Builds a flat copy under the lock so the caller can use it without holding the lock.
            // IDs shared by several tasks appear more than once.
            List<string> nodeIDsOfHighPriorityTasks = new List<string>();
            lock (LockObject)
            {
                foreach (SyncTask task in highPrioritySyncTasks)
                {
                    foreach (string nodeID in task.AffectedNodeIDs)
                    {
                        nodeIDsOfHighPriorityTasks.Add(nodeID);
                    }
                }
            }
            return nodeIDsOfHighPriorityTasks;
        }

        private static SyncTask CreateTask(LSRTree tree, ref BaseSyncStrategy strategy, int priority, LinkedNodes linkedNodes)
        {
            if (linkedNodes != null)
            {
                SyncTask syncTask = null;
                // A single linked node that carries additional tasks replaces the found strategy
                // with TasksQueueSyncStrategy. Because strategy is passed by reference, the caller
                // sees the replacement as well.
                if (linkedNodes.Count == 1
                    && linkedNodes[0].AdditionalTasks != null
                    && linkedNodes[0].AdditionalTasks.Count > 0)
                {
                    strategy = new TasksQueueSyncStrategy();
                }

                syncTask = new SyncTask(priority, strategy, tree, linkedNodes);
                return syncTask;
            }

            // No nodes means no task. GetSyncTask then returns null.
            return null;
        }

        /// <summary>
        /// Для синхронизации выбирается задача сначала высокого, а затем обычного приоритета
        /// </summary>
        /// <param name="tree">ДеревоИЗдревовидная структура сравнений</param>
        /// <returns>Задача управляемой синхронизации</returns>
        public SyncTask GetSyncTask(LSRTree tree)
        {
            BaseSyncStrategy strategy = null;
            int priority = -1;
            return GetSyncTask(tree, ref strategy, ref priority, true);
        }

        /// <summary>
        /// Регистрация задач синхронизации высокого приоритета
        /// </summary>
        /// <param name="highPriorityTasks">Задачи синхронизации</param>
        public void RegisterHighPrioritySyncTasks(List<SyncTask> highPriorityTasks)
        {
            lock (LockObject)
            {
                if (highPriorityTasks != null)
                {
                    foreach (SyncTask highPriorityTask in highPriorityTasks)
                    {
                        // Tasks are flagged high priority as they enter the queue. GetSyncTask and
                        // CheckStrategyOfNextSyncTask tell the two kinds apart by this flag.
                        highPriorityTask.IsHighPriority = true;
                        highPrioritySyncTasks.Add(highPriorityTask);
                    }
                }
            }
        }

        /// <summary>
        /// Регистрация задачи синхронизации высокого приоритета
        /// </summary>
        /// <param name="task">Задача синхронизации</param>
        public void RegisterHighPrioritySyncTask(SyncTask task)
        {
            lock (LockObject)
            {
                // Throws on a null task before anything is added, because the property is set on
                // it first.
                task.IsHighPriority = true;
                highPrioritySyncTasks.Add(task);
            }
        }

        /// <summary>
        /// ¬озвращает кол-во зарегистрированных задач синхронизации высокого приоритета
        /// </summary>
        /// <returns>кол-во зарегистрированных задач синхронизации высокого приоритета</returns>
        public int GetCountOfHighPrioritySyncTask()
        {
            int count = 0;
            lock (LockObject)
            {
                count = highPrioritySyncTasks.Count;
            }
            return count;
        }

        /// <summary>
        /// Привязывает высокоприоритетные задачи к узлам дерева
        /// </summary>
        /// <param name="LSRTree">Дерево, в котором следует проводить синхронизации</param>
        public void ReAttachHighPriorityTasks(LSRTree LSRTree)
        {
            lock (LockObject)
            {
                if (highPrioritySyncTasks.Count > 0)
                {
                    List<LinkedNodes> unattachedLinkedNodess = new List<LinkedNodes>();
                    List<LinkedNodes> attachedLinkedNodess = new List<LinkedNodes>();
                    foreach (SyncTask task in highPrioritySyncTasks)
                    {
                        // Gathers each queued task's node links so the tree can match them all in
                        // one call.
                        unattachedLinkedNodess.Add(task.LinkedNodes);
                    }

                    LSRTree.AttachLinkedNodes(unattachedLinkedNodess, ref attachedLinkedNodess);

                    // Walks backwards so RemoveAt does not shift tasks that have not yet been
                    // visited.
                    for (int i = highPrioritySyncTasks.Count - 1; i >= 0; i--)
                    {
                        SyncTask task = highPrioritySyncTasks[i];
                        task.LSRTree = LSRTree;
                        // Matches by content, not by reference, because the links found through
                        // the new tree are different objects from the old ones. A task without a
                        // match is dropped from the queue after a warning.
                        LinkedNodes linkedNodes = attachedLinkedNodess.Find(c => LinkedNodes.EqualsByContent(c, task.LinkedNodes));
                        if (linkedNodes != null)
                            task.LinkedNodes = linkedNodes;
                        else
                        {
                            LogWriter.Instance.Write(string.Format("Не удалось сопоставить HighPriorityTask с узлами дерева ({0})", task.LinkedNodes.ToString()), LogType.Warning);
                            highPrioritySyncTasks.RemoveAt(i);
                        }
                    }
                }
            }
        }

        public void ReAttachHighPriorityTasks(ISyncTaskController syncTaskController)
        {
            if (syncTaskController is SyncTaskController)
            {
                SyncTaskController stc = syncTaskController as SyncTaskController;
                // After this, both controllers hold the same list object, so tasks added or
                // removed through either one show up in both. Any other controller type leaves
                // this queue unchanged.
                highPrioritySyncTasks = stc.highPrioritySyncTasks;
            }
        }

        /// <summary>
        /// Заменяет значение дополнительного параметра у всех высокоприоритетных задач, где он задан
        /// </summary>
        public void ReplaceAdditionalParameterForAllHighPriorityTasks(SyncTaskAdditionalParameters syncTaskAdditionalParameters, object value)
        {
            lock (LockObject)
            {
                foreach (SyncTask task in highPrioritySyncTasks)
                {
                    // Only tasks that already carry the parameter are changed. The parameter is
                    // never added to tasks that lack it.
                    if (task.ContainsAdditionalParameter(syncTaskAdditionalParameters))
                        task.SetAdditionalParameter(syncTaskAdditionalParameters, value);
                }
            }
        }

        /// <summary>
        /// Закрывает активные формы данной задачи
        /// </summary>
        /// <param name="syncTask">Задача синхронизации</param>
        public void CloseActiveForm(SyncTask syncTask)
        {
            // Takes no lock itself. The overloads below call it while they hold LockObject, and C#
            // lock is re-entrant on the same thread.
            if (syncTask != null && syncTask.ContainsAdditionalParameter(SyncTaskAdditionalParameters.FormGUID))
            {
                string guid = (string)syncTask.GetAdditionalParameter(SyncTaskAdditionalParameters.FormGUID);
                if (guid != null)
                {
                    // Reports the form's public link as Uploaded, with an empty string as the
                    // second argument. The FormGUID is then cleared to null, so a second call for
                    // the same task does nothing.
                    TORVOVIAPluginGlobalContext.Instance.UpdatePublicLinkStatus(ConflictStatus.Uploaded, "", guid);
                    syncTask.SetAdditionalParameter(SyncTaskAdditionalParameters.FormGUID, null);
                }
            }            
        }

        /// <summary>
        /// Закрывает активные формы определенного узла задач
        /// </summary>
        /// <param name="nodeID">Идентификатор узла</param>
        public void CloseActiveForm(string nodeID)
        {
            lock (LockObject)
            {
                // Selects tasks whose source or destination node has this ID. A task with either
                // side null is matched only on the other side.
                List<SyncTask> tasks = highPrioritySyncTasks.FindAll(c => ((c.Source != null && c.Source.NodeID == nodeID) || (c.Destination != null && c.Destination.NodeID == nodeID)));
                if (tasks != null)
                {
                    foreach (SyncTask task in tasks)
                    {
                        CloseActiveForm(task);
                    }
                }
            }
        }

        /// <summary>
        /// Закрывает активные формы всех высокоприоритетных задач
        /// </summary>
        public void CloseAllActiveForms()
        {
            lock (LockObject)
            {
                // Runs under the lock so the queue cannot change while the forms are being closed.
                foreach (SyncTask task in highPrioritySyncTasks)
                {
                    CloseActiveForm(task);
                }
            }
        }

        #region  Interface.IHighPriorityTasksFormController


        /// <summary>
        /// Set only by Init. It stays null until Init runs, and GetSyncNodes reads AccountSettings
        /// from it on each search.
        /// </summary>
        public SyncTaskEnvironment SyncTaskEnvironment;


        #endregion
    }
}
