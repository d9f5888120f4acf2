// Stand-in replacement for the System.Data.SQLite library, written for this project: a connection
// that hands every call on to Mono.Data.Sqlite.SqliteConnection (Mono maps "sqlite3" to the
// system's libsqlite3.so.0).
using System.Data.Common;
using System.IO;
using Mono.Data.Sqlite;

namespace System.Data.SQLite
{
    public sealed class SQLiteConnection : DbConnection
    {
        private readonly SqliteConnection _connection;

        public SQLiteConnection(string connectionString)
        {
            _connection = new SqliteConnection(ToHostConnectionString(connectionString));
        }

        internal SqliteConnection Inner
        {
            get { return _connection; }
        }

        /// <summary>
        /// The client names its database files with Windows paths; native SQLite opens the file
        /// itself (MONO_IOMAP does not reach it), so backslashes in the data source become this
        /// host's separator.
        /// </summary>
        private static string ToHostConnectionString(string connectionString)
        {
            if (string.IsNullOrEmpty(connectionString) || Path.DirectorySeparatorChar == '\\')
                return connectionString;
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            object dataSource;
            if (builder.TryGetValue("data source", out dataSource) && dataSource != null)
                builder["data source"] = dataSource.ToString().Replace('\\', Path.DirectorySeparatorChar);
            return builder.ConnectionString;
        }

        public new SQLiteCommand CreateCommand()
        {
            return new SQLiteCommand(_connection.CreateCommand(), this);
        }

        protected override DbCommand CreateDbCommand()
        {
            return CreateCommand();
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            return _connection.BeginTransaction(isolationLevel);
        }

        public override string ConnectionString
        {
            get { return _connection.ConnectionString; }
            set { _connection.ConnectionString = ToHostConnectionString(value); }
        }

        public override string Database
        {
            get { return _connection.Database; }
        }

        public override string DataSource
        {
            get { return _connection.DataSource; }
        }

        public override string ServerVersion
        {
            get { return _connection.ServerVersion; }
        }

        public override ConnectionState State
        {
            get { return _connection.State; }
        }

        public override void ChangeDatabase(string databaseName)
        {
            _connection.ChangeDatabase(databaseName);
        }

        public override void Open()
        {
            _connection.Open();
        }

        public override void Close()
        {
            _connection.Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _connection.Dispose();
            base.Dispose(disposing);
        }
    }
}
