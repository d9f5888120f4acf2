/*
 * Gives the SQLite version of SqlDataBaseHelper: SQL format patterns, the mapping from CLR types
 * to SQLite column types, and query execution. Each execute call opens its own connection from the
 * connection string and closes it before returning, optionally inside a transaction that is
 * committed after the command. The database file path is taken from the connection string by
 * lowercasing it and removing "data source=", which fits only strings made of that single key.
 * BulkInsert builds one literal insert statement per object from the Insert pattern and runs them
 * all in one transaction.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using NormeVio.Common;

namespace NormeVio.DomainModel.Logic
{
    public class SQLiteHelper : SqlDataBaseHelper
    {
        #region Implement type-specified methods
        public override int CreateDataBase(string connectionString)
        {
            ExecuteQuery("PRAGMA THREADSAFE=1", connectionString, false);   
            return 0;
        }

        public override int DropDataBase(string connectionString)
        {
            try
            {
                if (!string.IsNullOrEmpty(connectionString))
                {
                    // For "Data Source=C:\Db\Main.db" this gives "c:\db\main.db". Any exception,
                    // such as a failed delete, returns -1, and a null or empty string returns 0
                    // without deleting anything.
                    var path = connectionString.ToLower().Replace("data source=", "");

                    FileHelper.DeleteFile(path);
                }
                return 0;
            }
            catch 
            {
                return -1;
            }
        }

        /// <summary>
        /// Returns composite format strings filled in by the base class. For Insert with "Files"
        /// and "1,'a'" the result is "insert into Files values (1,'a');". SelectWithLimit skips
        /// placeholder {3}, so an order-by argument passed to it is ignored. Any unlisted type
        /// returns an empty string.
        /// </summary>
        public override string GetQueryPatternByType(SQLPatternType patternType)
        {
            switch (patternType)
            {
                case SQLPatternType.Attach:
                    return @" {0} ({1}{2}{3}) ";
                case SQLPatternType.CreateIndex:
                    return "create index if not exists [idx_{1}] ON [{0}] ([{1}] {2})";
                case SQLPatternType.CreateTable:
                    return "create table if not exists {0} ({1})";
                case SQLPatternType.DateFormat:
                    return "yyyy-MM-dd HH:mm:ss";
                case SQLPatternType.Delete:
                    return "delete from {0} where {1}";
                case SQLPatternType.FilteredCount:
                    return "select count(*) as count  from {0} where {1} ";
                case SQLPatternType.Insert:
                    return "insert into {0} values ({1});";
                case SQLPatternType.InsertWithLastInsertRowID:
                    return "insert into {0} values ({1});SELECT last_insert_rowid();";
                case SQLPatternType.InsertWithReturnIdOperator:
                    // "insert or ignore" skips a conflicting row, and the following select returns
                    // the ID of the row matching condition {2}, whether it was just inserted or
                    // already existed.
                    return "insert or ignore into {0} values ({1});select ID from {0} where {2};";
                case SQLPatternType.SelectFirstRecords:
                    return @"select all {0} from  {1} where {2} order by {3} {4}";
                case SQLPatternType.SelectWithLimit:
                    return @"select all {0} from  {1} where {2} {4}";
                case SQLPatternType.Update:
                    return "update {0} {1} where {2}";
                default:
                    return "";
            }
        }

        public override void ExecuteQuery(string query, string connectionString)
        {
            ExecuteQuery(query, connectionString, false);
        }

        /// <summary>
        /// Runs the statement with ExecuteReader, which also works for statements that return no
        /// rows; the reader is never read. When useTransaction is true, the commit runs only after
        /// the command completes, so an exception leaves the transaction uncommitted.
        /// </summary>
        public void ExecuteQuery(string query, string connectionString, bool useTransaction)
        {
            using (DbConnection cnn = new SQLiteConnection(connectionString))
            {
                cnn.Open();
                DbTransaction transaction = useTransaction ? cnn.BeginTransaction() : null;
                using (DbCommand sqliteCommand = cnn.CreateCommand())
                {
                    sqliteCommand.CommandText = query;
                    if (useTransaction)
                        sqliteCommand.Transaction = transaction;
                    sqliteCommand.ExecuteReader();
                    sqliteCommand.Dispose();
                }
                if (useTransaction)
                    transaction.Commit();

                cnn.Close();
                cnn.Dispose();
            }
        }

        public override List<DataFromDB> ExecuteQueryWithOutputData(string query, string connectionString)
        {
            return ExecuteQueryWithOutputData(query, connectionString, false);
        }

        /// <summary>
        /// Each row becomes a DataFromDB filled by column ordinal, from 0 to FieldCount - 1. A
        /// query with no rows returns an empty list, never null.
        /// </summary>
        public List<DataFromDB> ExecuteQueryWithOutputData(string query, string connectionString, bool useTransaction)
        {
            var result = new List<DataFromDB>();

            using (DbConnection cnn = new SQLiteConnection(connectionString))
            {
                cnn.Open();
                DbCommand sqliteCommand;
                DbTransaction transaction = null;

                transaction = useTransaction ? cnn.BeginTransaction() : null;
                sqliteCommand = cnn.CreateCommand();
                sqliteCommand.CommandText = query;
                if (useTransaction)
                    sqliteCommand.Transaction = transaction;
                using (DbDataReader myReader = sqliteCommand.ExecuteReader())
                {
                    while (myReader.Read())
                    {
                        var rowResult = new DataFromDB();
                        for (int i = 0; i < myReader.FieldCount; i++)
                        {
                            rowResult[i] = myReader[i];
                        }
                        result.Add(rowResult);
                    }
                }
                sqliteCommand.Dispose();
                if (useTransaction)
                    transaction.Commit();

                cnn.Close();
                cnn.Dispose();

            }

            return result;
        }

        /// <summary>
        /// The arguments are row positions, not a count. For from 10 and to 30 this gives "limit 20
        /// offset 10". When to is less than or equal to from, no limit is added and all rows are
        /// selected.
        /// </summary>
        public override string GetLimitString(long from, long to)
        {
            return to > from ? string.Format("limit {0} offset {1}", to - from, from) : "";
        }

        /// <summary>
        /// Checks run in order and enums return INTEGER at the first integer check.
        /// List&lt;byte&gt; maps to BLOB, and every other type, including string and DateTime, maps
        /// to TEXT.
        /// </summary>
        public override string GetTypeStringInDbFromCurrentType(Type type)
        {
            if (type == typeof(bool) || type == typeof(bool?))
            {
                return "BOOLEAN";
            }
            if (type == typeof(int) || type == typeof(long) || type.IsEnum || type == typeof(int?) || type == typeof(long?))
            {
                return "INTEGER";
            }
            if (type == typeof(double) || type == typeof(float) || type.IsEnum || type == typeof(double?) || type == typeof(float?))
            {
                return "REAL";
            }
            if (type == typeof(List<byte>))
                return "BLOB";

            return "TEXT";
        }
        #endregion

        #region ImplementOtherMethods

        /// <summary>
        /// A path with a backslash is returned as is. For "Data Source=Base.db" the result is the
        /// canonical current-directory string followed by "base.db".
        /// </summary>
        public string GetPathToDbFromConnectionString(string connectionString)
        {
            string result = "";
            result = connectionString.ToLower().Replace("data source=", "");
            if (result.Contains(@"\"))
                return result;

            return FileHelper.GetCanonicalPathFromPathString(System.IO.Directory.GetCurrentDirectory()) + result;
        }

        /// <summary>
        /// Tests whether the table exists by selecting from it on a separate connection built from
        /// cnn.ConnectionString; any exception is taken to mean the table is missing. The create
        /// command runs on cnn, which must already be open.
        /// </summary>
        public void CreateTable(DbConnection cnn, object createdObj)
        {
            string tableName = GetTableNameFromObject(createdObj);

            bool result = false;


            try
            {
                ExecuteQuery("select 1 from " + tableName, cnn.ConnectionString);
                result = true;
            }
            catch
            {
                result = false;
            }
            if (result) return;

            using (DbCommand sqliteCommand = cnn.CreateCommand())
            {
                sqliteCommand.CommandText = GetCommandTextForCreateTable(createdObj);

                DbDataReader myReader = sqliteCommand.ExecuteReader();

                sqliteCommand.Dispose();
                myReader.Close();
            }
        }

        /// <summary>
        /// Column names come from a default T instance, and each object's values are joined in
        /// dictionary order into an insert with no column list, so that order must match the
        /// table's column order. A null or empty list does nothing, and 0 is returned in every
        /// case.
        /// </summary>
        public override int BulkInsert<T>(List<T> objectsForInsert, string connectionString)
        {
            string pattern = GetQueryPatternByType(SQLPatternType.Insert);

            if (objectsForInsert!=null && objectsForInsert.Count>0)
            {
                var zero = new T();

                var tableName = GetTableNameFromObject(zero);
                var fieldsList = GetFieldsInDB(zero);
                var isIDPresent = false;

                #region Check "id" exist

                var innerObj = fieldsList.Find(c => c.Name.ToLower() == "id");
                if (innerObj != null)
                {
                    isIDPresent = true;
                }

                #endregion
                using (SQLiteConnection cn = new SQLiteConnection(connectionString))
                {
                    cn.Open();
                    var t = cn.BeginTransaction();
                    using (SQLiteCommand cr = cn.CreateCommand())
                    {
                        for (int index = 0; index < objectsForInsert.Count; index++)
                        {
                            var currentObject = objectsForInsert[index];

                            var dic = GetFieldToValueDictionary(fieldsList, currentObject);

                            if (isIDPresent)
                            {
                                // The id field is written as the SQL literal null, so the object's
                                // own id value is never stored.
                                dic[innerObj.Name] = "null";
                            }

                            var valuesForReplaced = new string[dic.Values.Count];

                            dic.Values.CopyTo(valuesForReplaced, 0);

                            var values = String.Join(",", valuesForReplaced);

                            var newQuery = String.Format(pattern, tableName, values);
                            cr.CommandText = newQuery;

                            cr.ExecuteNonQuery();
                        }
                        cr.Dispose();
                    }
                    // The commit runs only after every row has been inserted; an exception on any
                    // row skips the commit.
                    t.Commit();
                    cn.Close();
                    cn.Dispose();
                }

            }
            return 0;
        }
        #endregion

    }
}
