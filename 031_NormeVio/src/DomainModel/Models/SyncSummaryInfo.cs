/*
 * Holds a snapshot of sync progress: recent synchronized objects, percent complete, estimated time
 * left, and real and visible counts of unsynchronized nodes. Values are set only through the
 * constructor and exposed through read-only properties. The parameterless constructor gives an
 * empty list, zero counts and a zero TimeSpan. Clone passes the current values back into the
 * constructor, which builds a new list holding the same item objects.
 */
using System;
using System.Collections.Generic;

namespace NormeVio.DomainModel.Models
{
    /// <summary>
    /// Класс описывает сводную информацию о процессе синхронизации.
    /// </summary>
    public class SyncSummaryInfo:ICloneable
    {
        #region Public properties

        /// <summary>
        /// Возвращает список последних синхронизированных объектов.
        /// </summary>
        public List<LastSyncObject> LastSynchronizedObjects
        {
            get { return _lastSynchronizedObjects; }
        }

        /// <summary>
        /// Возвращает количество видимых несинхронизированных узлов.
        /// </summary>
        public int CountOfVisibleUnsynchronizedNodes
        {
            get { return _countOfVisibleUnsynchronizedNodes; }
        }

        /// <summary>
        /// Возвращает реальное количество несинхронизированных узлов.
        /// </summary>
        public int CountOfRealUnsynchronizedNodes
        {
            get { return _countOfRealUnsynchronizedNodes; }
        }

        /// <summary>
        /// Возвращает процент выполнения синхронизации.
        /// </summary>
        public int PercentOfSyncCompletion
        {
            get { return _percentOfSyncCompletion; }
        }

        /// <summary>
        /// Возвращает оставшеесе примерное врямя до окончания операции синхронизации.
        /// </summary>
        public TimeSpan EstimatedTimeSpan
        {
            get { return _estimatedTimeSpan; }
        }



        #endregion

        #region Constructors

        public SyncSummaryInfo() { }

        public SyncSummaryInfo(
            List<LastSyncObject> lastSynchronizedObjects,
            int percentOfSyncCompletion, 
            TimeSpan estimatedTimeSpan,
            int countOfRealUnsynchronizedNodes,
            int countOfVisibleUnsynchronizedNodes)
        {
            // The list is copied, so later changes to the caller's list don't change this
            // snapshot; the LastSyncObject items themselves are shared. A null argument makes the
            // List constructor throw ArgumentNullException.
            _lastSynchronizedObjects = new List<LastSyncObject>(lastSynchronizedObjects);
            _percentOfSyncCompletion = percentOfSyncCompletion;
            _estimatedTimeSpan = estimatedTimeSpan;
            _countOfRealUnsynchronizedNodes = countOfRealUnsynchronizedNodes;
            _countOfVisibleUnsynchronizedNodes = countOfVisibleUnsynchronizedNodes;
        }

        #endregion

        #region Private fields

        private List<LastSyncObject> _lastSynchronizedObjects=new List<LastSyncObject>();
        private int _percentOfSyncCompletion;
        private int _countOfRealUnsynchronizedNodes;
        private int _countOfVisibleUnsynchronizedNodes;
        /// <summary>
        /// Zero duration is the value until the full constructor sets one.
        /// </summary>
        private TimeSpan
            _estimatedTimeSpan=new TimeSpan(0,0,0);

        #endregion

        /// <summary>
        /// Only the list is copied; its items and all other values are carried over as they are, so
        /// the copy and the original share LastSyncObject instances.
        /// </summary>
        public object Clone()
        {
            var result=new SyncSummaryInfo(LastSynchronizedObjects, PercentOfSyncCompletion, 
                EstimatedTimeSpan, CountOfRealUnsynchronizedNodes, CountOfVisibleUnsynchronizedNodes);
             return result;
        }
    }
}
