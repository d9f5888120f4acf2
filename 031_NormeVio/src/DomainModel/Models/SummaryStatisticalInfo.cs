/*
 * Accumulates per-type timing statistics and uses them to estimate how long a set of items will
 * take. The constructor and Reset both seed the working table with a new dictionary built from the
 * default entries, so Reset discards everything registered since. Registering merges into an
 * existing entry through RegisterInfo or adds a new one, and the table is read and written under
 * lockObject.
 */
using System.Collections.Generic;
using NormeVio.DomainModel.Logic;

namespace NormeVio.DomainModel.Models
{
    public class SummaryStatisticalInfo
    {
        private object lockObject = new object();
        
        private List<FileSystemObjectMetaData> lastSynchronizedObjects = new List<FileSystemObjectMetaData>();

        private Dictionary<StatisticalInfoType, StatisticalInfoItem> defaultValues;

        private Dictionary<StatisticalInfoType, StatisticalInfoItem>
            dicStatisticalInfoTypeToItem =
                new Dictionary<StatisticalInfoType, StatisticalInfoItem>();

        public SummaryStatisticalInfo(Dictionary<StatisticalInfoType, StatisticalInfoItem> defaultValues)
        {
            this.defaultValues = defaultValues;
            // Throws ArgumentNullException if defaultValues is null, because the dictionary copy
            // constructor requires a source.
            this.dicStatisticalInfoTypeToItem = new Dictionary<StatisticalInfoType, StatisticalInfoItem>(this.defaultValues);
        }

        public void Reset()
        {
            lock (lockObject)
            {
                this.lastSynchronizedObjects.Clear();
                dicStatisticalInfoTypeToItem.Clear();
                // Rebuilds from defaultValues instead of keeping the cleared dictionary, so the
                // default entries are present again after a reset.
                this.dicStatisticalInfoTypeToItem = new Dictionary<StatisticalInfoType, StatisticalInfoItem>(this.defaultValues);
            }
        }

        public void RegisterStatisticalInfoItem(StatisticalInfoItem item)
        {
            lock (lockObject)
            {
                if (dicStatisticalInfoTypeToItem.ContainsKey(item.Type))
                {
                    // An existing entry absorbs the new count and time, and the passed item itself
                    // is not stored in that case.
                    dicStatisticalInfoTypeToItem[item.Type].RegisterInfo(item.Count, item.TimeInSec);
                }
                else dicStatisticalInfoTypeToItem[item.Type] = item;
            }
        }

        public void RegisterStatisticalInfoItem(StatisticalInfoType type, int count, int timeInSec)
        {
            lock (lockObject)
            {
                if (dicStatisticalInfoTypeToItem.ContainsKey(type))
                {
                    dicStatisticalInfoTypeToItem[type].RegisterInfo(count, timeInSec);
                }
                else dicStatisticalInfoTypeToItem[type] = new StatisticalInfoItem(type, count, timeInSec);
            }
        }

        public void RegisterStatisticalInfoItem(StatisticalInfoType type, int timeInSec)
        {
            // Records a single item that took timeInSec seconds.
            RegisterStatisticalInfoItem(type, 1, timeInSec);
        }

        public double? GetAverageValue(StatisticalInfoType type)
        {
            double? averageValue = null;
            lock (lockObject)
            {
                if (dicStatisticalInfoTypeToItem.ContainsKey(type))
                {
                    // Null means the type was never registered and has no default.
                    averageValue = dicStatisticalInfoTypeToItem[type].AverageValue;
                }
            }
            return averageValue;
        }

        public long CalculateTimeInSec(Dictionary<StatisticalInfoType, int> dicTypeToCountOfItems)
        {
            double timeInSec = 0;
            if (dicTypeToCountOfItems != null)
            {
                lock (lockObject)
                {
                    foreach (var pair in dicTypeToCountOfItems)
                        if (dicStatisticalInfoTypeToItem.ContainsKey(pair.Key))
                        {
                            // Types without statistics add nothing, and the sum is truncated to
                            // whole seconds, so 12.9 becomes 12.
                            timeInSec += dicStatisticalInfoTypeToItem[pair.Key].CalculateTimeInSec(pair.Value);
                        }
                }
            }
            return (long)timeInSec;
        }

        public long CalculateTimeInSec(LSRTree tree)
        {
            return 0;
        }
    }
}
