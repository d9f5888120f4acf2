/*
 * Stores log entries as LogRecord rows in the SQLite database named by a connection string.
 * Construction creates the database and the LogRecord table through SQLiteHelper before any write
 * happens. Every Write overload builds a LogRecord stamped with the current UTC time and passes it
 * to Write(LogRecord), which does the insert. Stop does nothing.
 */
using System;
using NormeVio.Common;
using System.Data.SQLite;


namespace NormeVio.DomainModel.Logic
{
    public class SQLiteLogWriter : ILogWriter
    {
        /// <summary>
        /// The data source is a relative file name, so SQLite resolves it against the process's
        /// current directory.
        /// </summary>
        public static String DefaultConnectionString = "Data Source=LogDB.db3";
         
        private String connectionString;

        private SQLiteHelper SQLiteHelper;

        public SQLiteLogWriter()
        {
            this.connectionString = DefaultConnectionString;

            InitDb();
        }

        public SQLiteLogWriter(String connectionString)
        {
            this.connectionString = connectionString;

            InitDb();
        }

        private void InitDb()
        {
            SQLiteHelper = new SQLiteHelper();

            SQLiteHelper.CreateDataBase(connectionString);

            using (var connection = new SQLiteConnection(connectionString))
            {
                connection.Open();
                // The table layout is taken from a blank LogRecord instance. The connection is
                // opened just for this step and then closed.
                SQLiteHelper.CreateTable(connection, new LogRecord());
                connection.Close();
            }
        }

        public void Write(string message)
        {
            Write(new LogRecord()
            {
                Body = message,
                LogType = LogType.Undefined,
                CreateDate = DateTime.UtcNow
            });
        }

        public void Write(string message, LogType LogType)
        {
            Write(new LogRecord()
            {
                Body = message,
                LogType = LogType,
                CreateDate = DateTime.UtcNow
            });
        }

        public void Write(LogRecord logRecord)
        {

            // Any exception from the insert is caught and dropped. A failed write loses that
            // record silently, and logging errors never reach the caller.
            try
            {
                SQLiteHelper.Insert<LogRecord>(logRecord, connectionString);                
            }
            catch (Exception)
            {
            }

        }

        public void Write(Exception ex)
        {
            // Joins the exception's message, stack trace, source and inner exception into one body
            // and stores it as an Error entry.
            Write(new LogRecord()
                {
                    Body =  String.Format("Message-> {0} | StackTrace-> {1} | Source-> {2} | InnerException-> {3} ", ex.Message, ex.StackTrace, ex.Source, ex.InnerException),
                    LogType = LogType.Error,
                    CreateDate = DateTime.UtcNow
                });            
        }

        public void Write(Exception ex, String additionalMessage)
        {			
            // additionalMessage is appended straight onto Message with no separator, so "Timeout"
            // plus " on upload" becomes "Timeout on upload".
            Write(new LogRecord()
                {
                   Body = String.Format("Message-> {0} | StackTrace-> {1} | Source-> {2} | InnerException-> {3} ",  ex.Message + additionalMessage,  ex.StackTrace, ex.Source, ex.InnerException),
                    LogType = LogType.Error,
                    CreateDate = DateTime.UtcNow
                });
        }

        public void Stop()
        {
        }

        }
}
