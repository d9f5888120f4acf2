/*
 * Collects file and folder entries found while walking a hierarchy and hands the folders out as
 * work items to a pool of background threads. InitThreads builds the pool from one ThreadStart,
 * StartAllThreads starts it, and WaitThreads joins every thread and then marks the run Successful
 * unless another status was recorded. Workers share the container through LockObject:
 * GetUncompeletedTasks claims a Ready folder by switching it to Processing, and AddNewTasks adds
 * the entries a worker discovers. ThereAreUncompeletedTasks stays true while any folder is still
 * Ready or Processing.
 */
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using NormeVio.Common;

using NormeVio.DomainModel.Contracts;

namespace NormeVio.DomainModel.Models
{
    public class ContainerOfHierarchyInfo : IMultiThreadContainer
    {
        #region Поля, свойства
        /// <summary>
        /// Public so outside code can lock on the same object; it guards both lists, the shutdown
        /// flag and the status.
        /// </summary>
        public object LockObject = new object();

        /// <summary>
        /// Null until InitThreads runs, so the start, stop and wait methods do nothing before that.
        /// </summary>
        private List<Thread> Threads = null;

        /// <summary>
        /// Holds every entry, files and folders alike, while Folders holds only the folder subset
        /// and serves as the task queue.
        /// </summary>
        private List<InfoFileOrFolderInHierarchy> AllHierarchyInfo = new List<InfoFileOrFolderInHierarchy>();
        public List<InfoFileOrFolderInHierarchy> Folders = new List<InfoFileOrFolderInHierarchy>();

        private int _CountOfThreads = 0;
        private bool _NeedToShutDown = false;

        /// <summary>
        /// Starts as Processing so that WaitThreads can promote it to Successful at the end.
        /// </summary>
        private StatusOfMultiThreadedTasks _Status = StatusOfMultiThreadedTasks.Processing;

        public ContainerOfHierarchyInfo(int countOfThreads)
        {
            CountOfThreads = countOfThreads;
        }

        public ContainerOfHierarchyInfo()
        {
            // Without an explicit count the pool has a single worker.
            CountOfThreads = 1;
        }

        #endregion

        public void WaitThreads()
        {
            if (Threads != null && Threads.Count > 0)
            {
                // Walks backwards because StopAndRemoveThread removes the current thread from the
                // list, and forward indexing would then skip entries.
                for (int i = Threads.Count - 1; i >= 0; i--)
                {       
                    var item = Threads[i];
                    // Blocks until this worker exits, so once the loop ends the list is empty and
                    // no worker is still running.
                    item.Join();
                    StopAndRemoveThread(item);
                }
            }
            // Only a run still marked Processing becomes Successful; any other status set by
            // workers is kept.
            if (Status == StatusOfMultiThreadedTasks.Processing)
                Status = StatusOfMultiThreadedTasks.Successful;
        }

        private void StopAndRemoveThread(Thread thread)
        {
            thread.Abort();
            Threads.Remove(thread);
        }

        public void StartAllThreads()
        {
            if (Threads != null && Threads.Count > 0)
            {
                for (int index = Threads.Count - 1; index >= 0; index--)
                {
                    var item = Threads[index];
                    item.Start();
                }
            }
        }

        public void StopAllThreads()
        {
            if (Threads != null && Threads.Count > 0)
            {
                // Threads are aborted and removed without being joined first, unlike in
                // WaitThreads.
                for (int index = Threads.Count - 1; index >= 0; index--)
                {
                    var item = Threads[index];
                    StopAndRemoveThread(item);
                }
            }
        }

        public void InitThreads(ThreadStart start)
        {
            // Replaces any earlier list; CountOfThreads is read at this point, so changing it
            // later does not resize the pool, and a count of 0 yields no threads.
            Threads = new List<Thread>(CountOfThreads);

            for (int index = 0; index < CountOfThreads; index++)
            {
                Thread thread = new System.Threading.Thread(start);
                // Background threads do not keep the process alive if it ends before they are
                // joined.
                thread.IsBackground = true;
                Threads.Add(thread);
            }
        }

        public int CountOfThreads
        {
            set
            {
                _CountOfThreads = value;
            }
            get
            {
                return _CountOfThreads;
            }
        }

        /// <summary>
        /// Reads and writes go through LockObject so a flag set on one thread is seen by threads
        /// reading it.
        /// </summary>
        public bool NeedToShutDown
        {
            get
            {
                lock (LockObject)
                    return _NeedToShutDown;
            }
            set
            {
                lock (LockObject)
                    _NeedToShutDown = value;
            }
        }

        public void AddHierarchyInfoItems(List<InfoFileOrFolderInHierarchy> hierarchyInfoItems)
        {
            lock (LockObject)
            {
                AllHierarchyInfo.AddRange(hierarchyInfoItems);
                // Only entries flagged is_folder become tasks, and both lists change under one
                // lock so no reader sees an entry in one list but not the other.
                Folders.AddRange(hierarchyInfoItems.FindAll(
                    c => { return c.is_folder; }));
            }
        }

        public List<InfoFileOrFolderInHierarchy> GetAllHierarchyInfo()
        {
            // Returns the container's own list without locking rather than a snapshot, so it can
            // change while workers keep adding entries.
            return AllHierarchyInfo;
        }

        public StatusOfMultiThreadedTasks Status
        {
            get
            {
                lock (LockObject)
                    return _Status;
            }
            set
            {
                // Only values at or above Processing can be replaced; a failure status stays fixed.
                lock (LockObject)
                    if (_Status >= StatusOfMultiThreadedTasks.Processing)
                        _Status = value;
            }
        }

        #region IMultiThreadContainer Members

        public bool ThereAreUncompeletedTasks()
        {
            lock (LockObject)
            {
                // Claimed folders still count as unfinished, so this stays true until every folder
                // has moved past Ready and Processing.
                var item = this.Folders.Find(c => c.Status == MultiThreadedTaskItemStatus.Ready || c.Status == MultiThreadedTaskItemStatus.Processing);
                if (item != null)
                    return true;
                return false;
            }           
        }

        public IMultiThreadedTaskItem GetUncompeletedTasks()
        {
            InfoFileOrFolderInHierarchy item = null;
            lock (LockObject)
            {
                // Finding and claiming happen under one lock, so two workers never get the same
                // folder; null comes back when nothing is Ready, even if some folders are still
                // Processing.
                item = this.Folders.Find(c => c.Status == MultiThreadedTaskItemStatus.Ready);

                if (item != null)
                    item.Status = MultiThreadedTaskItemStatus.Processing;
            }
            return item;
        }

        public void AddNewTasks(List<IMultiThreadedTaskItem> newUncomplitedItems)
        {
            lock (LockObject)
            {
                // A null list is ignored, and items of any other task type are skipped.
                if (newUncomplitedItems != null)
                    foreach (IMultiThreadedTaskItem item in newUncomplitedItems)
                    {                        
                        if (item is InfoFileOrFolderInHierarchy)
                        {
                            var newItem = item as InfoFileOrFolderInHierarchy;
                            AllHierarchyInfo.Add(newItem);
                            if (newItem.is_folder)
                                this.Folders.Add(newItem);
                        }
                    }
            }
        }

        public List<IMultiThreadedTaskItem> GetAllTasks()
        {
            lock (LockObject)
            {
                // Copies into a new interface-typed list, so callers can change that list without
                // touching the container.
                if (AllHierarchyInfo != null)
                {
                    List<IMultiThreadedTaskItem> returnItem = new List<IMultiThreadedTaskItem>();
                    foreach (InfoFileOrFolderInHierarchy item in AllHierarchyInfo)
                        returnItem.Add(item);
                    return returnItem;
                }
            }
            return null;
        }

        #endregion
    }
}
