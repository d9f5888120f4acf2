/*
 * Contracts for a container that runs several threads over a shared task list. Threads are set up
 * from one ThreadStart, then started, stopped and awaited. Task items, each carrying its own
 * status, are added and fetched.
 */
using NormeVio.DomainModel.Models;
using System.Collections.Generic;
using System.Threading;

namespace NormeVio.DomainModel.Contracts
{
    public interface IMultiThreadContainer
    {
        void WaitThreads();
        bool NeedToShutDown { set; get; }
        void StartAllThreads();
        void StopAllThreads();
        StatusOfMultiThreadedTasks Status { set; get; }
        int CountOfThreads { set; get; }
        void InitThreads(ThreadStart start);
        bool ThereAreUncompeletedTasks();
        IMultiThreadedTaskItem GetUncompeletedTasks();
        void AddNewTasks(List<IMultiThreadedTaskItem> newUncomplitedItems);
        List<IMultiThreadedTaskItem> GetAllTasks();
    }

    public interface IMultiThreadedTaskItem
    {
        MultiThreadedTaskItemStatus Status { set; get; }
    }
}
