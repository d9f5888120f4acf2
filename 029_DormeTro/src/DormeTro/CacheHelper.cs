/*
 * Keeps objects in one static string-keyed dictionary of CacheItem entries, each stamped with a
 * UTC time and a lifetime in milliseconds. Every public method locks LockObject. The nested locks
 * on it succeed because Monitor locks are re-entrant, so AddValue can call UpdateValueByKey while
 * already holding the lock. Reading an entry never removes it. Lifetimes only take effect when
 * ClearExpiredItems runs, and reads can slide an entry's timestamp forward.
 */
using System;
using System.Collections.Generic;

namespace DormeTro
{
    /// <summary>
    /// Process-wide cache keyed by string. Writers and readers hold LockObject throughout.
    /// </summary>
    public static class CacheHelper
    {
        /// <summary>
        /// This is the lifetime given to entries created without one, and also the fixed window
        /// that IsExpired measures every entry against.
        /// </summary>
        public const int DefaultLifeTimeInMilSec = 1000;

        public static void ClearAll()
        {
            lock (LockObject)
            {
                // Only the values are altered during this loop, and the keys are left alone, so
                // the enumeration stays valid.
                foreach (string key in dictionaryWithCacheItems.Keys)
                {
                    dictionaryWithCacheItems[key].Data = null;
                }

                dictionaryWithCacheItems = null;
                dictionaryWithCacheItems = new Dictionary<string, CacheItem>();
            }
            GC.Collect();
        }

        public static void ClearExpiredItems()
        {
            string[] keys;
            lock (LockObject)
            {
                // The keys are copied first because RemoveCacheItem changes the dictionary, and
                // removing entries while enumerating Keys would throw.
                keys = new string[dictionaryWithCacheItems.Keys.Count];
                dictionaryWithCacheItems.Keys.CopyTo(keys, 0);

                foreach (string key in keys)
                {
                    if (dictionaryWithCacheItems[key].IsTimeCache)
                    {

                        // The comparison is strict. With a 1000 ms lifetime, an entry 1500 ms old
                        // is removed but one exactly 1000 ms old stays. Entries with IsTimeCache
                        // false are never removed here.
                        if ((DateTime.UtcNow - dictionaryWithCacheItems[key].LastModifyDate).TotalMilliseconds > dictionaryWithCacheItems[key].MaxAllowedLifeTimeInMilSec)
                        {
                            RemoveCacheItem(key);
                        }
                    }
                }
            }
            GC.Collect();
        }

        /// <summary>
        /// Data is nulled before removal, so anyone still holding the CacheItem sees no data. The
        /// caller must hold LockObject, and the key must exist or the indexer throws
        /// KeyNotFoundException.
        /// </summary>
        private static void RemoveCacheItem(string key)
        {
            dictionaryWithCacheItems[key].Data = null;
            dictionaryWithCacheItems.Remove(key);
        }

        public static object LockObject = new object();

        private static Dictionary<string, CacheItem> dictionaryWithCacheItems = new Dictionary<string, CacheItem>();

        /// <summary>
        /// Returns true only when a new entry is created, with defaults of time-based, 1000 ms and
        /// no refresh on read. For an existing key it replaces Data, keeps the entry's settings and
        /// LastModifyDate, and returns false.
        /// </summary>
        public static bool AddValue(string key, object data)
        {
            bool isAddedToDictionary = false;

            lock (LockObject)
            {
            if (dictionaryWithCacheItems.ContainsKey(key))
            {

                UpdateValueByKey(key, data);

            }
            else
            {
                lock (LockObject)
                {
                    CacheItem ci = new CacheItem(data);
                    dictionaryWithCacheItems[key] = ci;
                    isAddedToDictionary = true;
                }
            }
            }
            return isAddedToDictionary;
        }

        /// <summary>
        /// The timing arguments apply only to a new key. An existing key keeps its old settings and
        /// timestamp, has only its Data replaced, and the method returns false.
        /// </summary>
        public static bool AddValue(string key, object data, bool IsTimeCache, int maxAllowedLifetimeInMilSec, bool updateLastModifyDateOnGettingData)
        {
            bool isAddedToDictionary = false;

            lock (LockObject)
            {
            if (dictionaryWithCacheItems.ContainsKey(key))
            {
                UpdateValueByKey(key, data);
            }
            else
            {
                lock (LockObject)
                {
                    if (dictionaryWithCacheItems.ContainsKey(key))
                    {
                        RemoveCacheItem(key);
                    }
                    CacheItem ci = new CacheItem(data, IsTimeCache, maxAllowedLifetimeInMilSec, updateLastModifyDateOnGettingData);
                    dictionaryWithCacheItems[key] = ci;
                    isAddedToDictionary = true;
                }
            }
            }
            return isAddedToDictionary;

        }


        /// <summary>
        /// A missing key adds nothing and returns false. Writing Data does not reset
        /// LastModifyDate, so an update does not lengthen the entry's life.
        /// </summary>
        public static bool UpdateValueByKey(string key, object data)
        {
            bool result = false;
            lock (LockObject)
            {
            if (dictionaryWithCacheItems.ContainsKey(key))
            {
                lock (LockObject)
                {
                    CacheItem cacheItem = null;
                    if (dictionaryWithCacheItems.ContainsKey(key))
                    {
                        cacheItem = dictionaryWithCacheItems[key];
                        cacheItem.Data = data;
                    }
                    else
                    {
                        cacheItem = new CacheItem(data);
                    }
                    dictionaryWithCacheItems[key] = cacheItem;
                    result = true;
                }
            }
            }
            return result;
        }

        public static object RemoveCacheItemByKey(string key)
        {
            lock (LockObject)
            {
            if (dictionaryWithCacheItems.ContainsKey(key))
            {
                lock (LockObject)
                {
                    if (dictionaryWithCacheItems.ContainsKey(key))
                    {
                        RemoveCacheItem(key);
                    }

                }
            }
            }
            return false;
        }

        /// <summary>
        /// A missing key counts as expired. Because age is checked against DefaultLifeTimeInMilSec,
        /// an entry made with a 5000 ms lifetime reads as expired after 1000 ms.
        /// </summary>
        public static bool IsExpired(string key)
        {

            bool is_expired = true;

            lock (LockObject)
            {
            if (dictionaryWithCacheItems.ContainsKey(key))
            {
                lock (LockObject)
                {
                    if (dictionaryWithCacheItems.ContainsKey(key))
                    {
                        is_expired = (DateTime.UtcNow - dictionaryWithCacheItems[key].LastModifyDate).TotalMilliseconds > DefaultLifeTimeInMilSec;
                    }
                }
            }
            }
            return is_expired;
        }

        /// <summary>
        /// Returns data even when it is past its lifetime. A null result can mean either a missing
        /// key or a stored null.
        /// </summary>
        public static object GetCacheItemByKey(string key)
        {

            lock (LockObject)
            {
            if (dictionaryWithCacheItems.ContainsKey(key))
            {
                lock (LockObject)
                {
                    if (dictionaryWithCacheItems.ContainsKey(key))
                    {
                        // This is sliding expiry: for entries that ask for it, each read restarts
                        // the lifetime clock.
                        if (dictionaryWithCacheItems[key].IsTimeCache && dictionaryWithCacheItems[key].UpdateLastModifyDateOnGettingData)
                        {
                            dictionaryWithCacheItems[key].LastModifyDate = DateTime.UtcNow;
                        }
                        return dictionaryWithCacheItems[key].Data;
                    }

                }
            }
            }
            return null;
        }
    }

    public class CacheItem
    {
        public CacheItem() { }
        public CacheItem(object data) { this.Data = data; }
        public CacheItem(object data, bool isTimeCache, int maxAllowedLifeTimeInMilSec, bool updateLastModifyDateOnGettingData) { this.Data = data; this.IsTimeCache = isTimeCache; this.MaxAllowedLifeTimeInMilSec = maxAllowedLifeTimeInMilSec; this.UpdateLastModifyDateOnGettingData = updateLastModifyDateOnGettingData; }
        /// <summary>
        /// The cache sets this field to null when the entry is removed or cleared.
        /// </summary>
        public object Data;
        public bool UpdateLastModifyDateOnGettingData;
        public bool IsTimeCache = true;
        public DateTime LastModifyDate = DateTime.UtcNow;
        public int MaxAllowedLifeTimeInMilSec = CacheHelper.DefaultLifeTimeInMilSec;
    }
}
