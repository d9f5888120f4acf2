using System;
using Lib;

namespace NormeVio.Common
{
    /// <summary>
    /// Kinds of log entry. The code spells one meaning in several ways; each spelling is an alias
    /// with the value of its meaning.
    /// </summary>
    public enum LogType
    {
        Undefined = 0,

        Debug = 1,
        FullDebug = Debug,
        ToDebug = Debug,
        ExtraFine = Debug,
        Trace = Debug,
        Performance = Debug,
        Services = Debug,
        SyncDispatcher = Debug,
        SyncTaskStatus = Debug,
        File = Debug,
        FileLog = Debug,
        FileOnly = Debug,
        Remote = Debug,

        Info = 2,
        INFO = Info,
        Information = Info,
        InfoLog = Info,
        LogEvent = Info,

        Warning = 3,
        Warn = Warning,
        WarningLog = Warning,
        AccessRightValidation = Warning,

        Error = 4,
        ERROR = Error,
        LogError = Error,
        ErrorPerformance = Error,
        ErrorSyncProb = Error,
        ExceptionLog = Error,
        GlobalEventsExeption = Error,
        DownloadErrors = Error,
        LogicalError = Error,
        NodeError = Error,
        Remote_Error = Error,
        Critical = Error
    }

    /// <summary>
    /// One log entry, as SQLiteLogWriter stores it.
    /// </summary>
    [DataBase(DataBaseAttributeType.Table)]
    public class LogRecord
    {
        [DataBase(DataBaseAttributeType.DataType)]
        public string Body;

        [DataBase(DataBaseAttributeType.DataType)]
        public LogType LogType;

        [DataBase(DataBaseAttributeType.DataType)]
        public DateTime CreateDate;
    }

    public interface ILogWriter
    {
        void Write(string message);

        void Write(string message, LogType logType);

        void Write(Exception ex);

        void Write(Exception ex, string additionalMessage);

        void Stop();
    }

    /// <summary>
    /// The disk client's log. It hands every entry on to Lib's daily file log, so the launcher and
    /// the disk client write one log.
    /// </summary>
    public class LogWriter : ILogWriter
    {
        private static readonly LogWriter _instance = new LogWriter();

        public static LogWriter Instance
        {
            get { return _instance; }
        }

        public void Write(string message)
        {
            Write(message, LogType.Info);
        }

        public void Write(string message, LogType logType)
        {
            switch (logType)
            {
                case LogType.Error:
                    Log.WriteError(message);
                    break;
                case LogType.Warning:
                    Log.WriteWarning(message);
                    break;
                case LogType.Info:
                    Log.WriteInfo(message);
                    break;
                default:
                    Log.WriteDebug(message);
                    break;
            }
        }

        public void Write(Exception ex)
        {
            Write(Convert.ToString(ex), LogType.Error);
        }

        public void Write(Exception ex, string additionalMessage)
        {
            Write(additionalMessage + " " + ex, LogType.Error);
        }

        /// <summary>
        /// Each entry is written when it is made, so there is nothing left to flush.
        /// </summary>
        public void Stop()
        {
        }
    }
}
