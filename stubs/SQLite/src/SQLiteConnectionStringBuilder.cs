// Stand-in replacement for the System.Data.SQLite library, written for this project: the
// connection string builder, as far as the disk client uses it (the data source).
using System.Data.Common;

namespace System.Data.SQLite
{
    public sealed class SQLiteConnectionStringBuilder : DbConnectionStringBuilder
    {
        /// <summary>Path of the database file ("data source" key).</summary>
        public string DataSource
        {
            get
            {
                object value;
                return TryGetValue("data source", out value) ? Convert.ToString(value) : string.Empty;
            }
            set { this["data source"] = value; }
        }
    }
}
