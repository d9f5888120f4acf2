/*
 * Keeps an in-memory map from a composite key to CachedFileMetaData records, guarded by a lock,
 * and mirrors it to a database table through SqlDataBaseHelper. Init must run before any other
 * call, because the key format and every database call depend on the helper and connection string
 * it stores. ReadFromDB replaces the map with all stored rows. Callers then look up, add and prune
 * entries by key or by relative path, and SaveInDB rewrites the whole table from the map. Every
 * map access happens under lockObject; C# locks are re-entrant, so key building can lock again
 * while the caller already holds the lock.
 */
namespace NormeVio.DomainModel.Logic
{
    using System;
    using System.Collections.Generic;
    using System.Data.SQLite;

    using NormeVio.Common;
    using NormeVio.DomainModel.Data;
    using NormeVio.DomainModel.Models;
    using NormeVio.DomainModel.Contracts;

    public class CacheFileMetaDataController : ICacheController
    {
        public void Init(string connectionStr, SqlDataBaseHelper SqlDataBaseHelper)
        {
            this.connectionString = connectionStr;
            this.sqlDataBaseHelper = SqlDataBaseHelper;
        }

        #region Чтение/запись кэша в БД

        public void ReadFromDB()
        {
            LogWriter.Instance.Write(string.Format("CacheFileMetaDataController.ReadFromDB"), LogType.Info);

            lock (this.lockObject)
            {
                this.dictionaryOfCachedObjects.Clear();

                // The "1=1" condition matches every row, so the map is rebuilt from the full
                // table; a null result leaves it empty.
                var cachedObjects = this.sqlDataBaseHelper.Select<CachedFileMetaData>("1=1", "", "", this.connectionString);
                if (cachedObjects != null)
                {
                    foreach (var item in cachedObjects)
                    {
                        // The cast selects the GetKey overload for FileSystemObjectMetaData, which
                        // wraps the row in a new CachedFileMetaData before building its key. Rows
                        // with equal keys collapse into one entry, and the last one read wins.
                        this.dictionaryOfCachedObjects[this.GetKey((FileSystemObjectMetaData)item)] = item;
                    }
                }
            }
        }
        public void SaveInDB()
        {
            LogWriter.Instance.Write(string.Format("CacheFileMetaDataController.SaveInDB"), LogType.Info);

            List<CachedFileMetaData> objects;
            // Deleting and re-inserting under the lock makes the table an exact copy of the map at
            // one moment, with no add or remove between the two steps.
            lock (this.lockObject)
            {
                objects = new List<CachedFileMetaData>();

                // очищаем таблицу перед записью
                this.sqlDataBaseHelper.Delete<CachedFileMetaData>("1=1", this.connectionString);

                // формируем список объектов для записи в БД
                foreach (string key in this.dictionaryOfCachedObjects.Keys)
                {
                    objects.Add(this.dictionaryOfCachedObjects[key] as CachedFileMetaData);
                }

                this.sqlDataBaseHelper.BulkInsert(objects, this.connectionString);
            }
        }

        #endregion Чтение/запись кэша в БД

        #region Методы для работы с кэшем

        public void Clear()
        {
            LogWriter.Instance.Write(string.Format("CacheFileMetaDataController.Clear"), LogType.Info);
            lock (this.lockObject)
            {
                this.dictionaryOfCachedObjects.Clear();
            }
        }

        private string _getKey(object someObject)
        {
            lock (this.lockObject)
            {
                string str = null;
                if (someObject is CachedFileMetaData)
                {
                    CachedFileMetaData cachedObject = someObject as CachedFileMetaData;
                    // Example: path "docs/a.txt" and size 120 give "docs/a.txt_120_" followed by
                    // ModifyDate in the helper's millisecond date pattern, so a change of path,
                    // size or modification time yields a different key.
                    str = $"{cachedObject.RelativePath}_{cachedObject.Size}_{cachedObject.ModifyDate.ToString(this.sqlDataBaseHelper.GetQueryPatternByType(SQLPatternType.DateTimeMilliSec))}";
                }
                // Any object that is not a CachedFileMetaData yields null.
                return str;
            }
        }

        public string GetKey(object someObject)
        {
            return this._getKey(someObject);
        }

        public string GetKey(FileSystemObjectMetaData someObject)
        {
            if (someObject != null)
            {
                return this._getKey(new CachedFileMetaData(someObject));
            }
            return null;
        }

        public object GetObjectByKey(string key)
        {
            lock (this.lockObject)
            {
                // A null key makes the dictionary throw ArgumentNullException; an unknown key
                // returns null.
                if (this.dictionaryOfCachedObjects.ContainsKey(key))
                {
                    return this.dictionaryOfCachedObjects[key];
                }

                return null;
            }
        }

        public void AddObjectInCache(string key, CachedFileMetaData obj)
        {
            this._addObjectInCache(key, obj);
        }

        private void _addObjectInCache(string key, object obj)
        {
            lock (this.lockObject)
            {
                // Objects of any other type are ignored without error; an existing key is
                // overwritten.
                if (obj is CachedFileMetaData)
                {
                    this.dictionaryOfCachedObjects[key] = (CachedFileMetaData)obj;
                }
            }
        }
        public void AddObjectInCache(string key, object obj)
        {
            this._addObjectInCache(key, obj);
        }

        public void RemoveObjectsFromCacheByRelativePath(string relativePaths)
        {
            lock (this.lockObject)
            {
                // Keys are copied to an array first, because removing from a Dictionary while
                // enumerating its Keys would invalidate the enumerator.
                string[] keys = new string[dictionaryOfCachedObjects.Keys.Count];
                dictionaryOfCachedObjects.Keys.CopyTo(keys, 0);
                foreach (string key in keys)
                {
                    if (this.dictionaryOfCachedObjects[key].RelativePath == relativePaths)
                    {
                        dictionaryOfCachedObjects.Remove(key);
                    }
                }
            }
        }

        public void RemoveObjectsFromCacheExceptRelativePaths(List<string> relativePaths)
        {
            lock (this.lockObject)
            {
                string[] keys = new string[dictionaryOfCachedObjects.Keys.Count];
                dictionaryOfCachedObjects.Keys.CopyTo(keys, 0);

                foreach (string key in keys)
                {
                    string findRelativePath = relativePaths.Find(c => c == this.dictionaryOfCachedObjects[key].RelativePath);

                    if (findRelativePath == null)
                    {
                        dictionaryOfCachedObjects.Remove(key);
                    }
                    else
                    {
                        // The matched path is taken out of the caller's list, so the list shrinks
                        // as a side effect. Each listed path keeps at most one entry: a second
                        // entry with the same path no longer finds it and is removed.
                        relativePaths.Remove(findRelativePath);
                    }
                }
            }
        }

        public void RemoveObjectFromCacheByKey(string key)
        {
            lock (this.lockObject)
            {
                if (dictionaryOfCachedObjects.ContainsKey(key))
                {
                    dictionaryOfCachedObjects.Remove(key);
                }
            }
        }

        #endregion Методы для работы с кэшем

        #region Internal source

        private SqlDataBaseHelper sqlDataBaseHelper { get; set; }

        private string connectionString { get; set; }

        /// <summary>
        /// Because the field is public, outside code can lock the same object to group several
        /// calls into one step.
        /// </summary>
        public object lockObject = new object();

        private Dictionary<string, CachedFileMetaData> dictionaryOfCachedObjects = new Dictionary<string, CachedFileMetaData>();

        #endregion Internal source
    }
}
