namespace NormeVio.Common
{
    /// <summary>
    /// State of one account's synchronization; the launcher passes it to its pages as an int.
    /// The Sync* and InProgress spellings are aliases.
    /// </summary>
    public enum SyncStatus
    {
        /// <summary>
        /// The account has no synchronization context.
        /// </summary>
        None = 0,
        Stopped = 1,
        SyncNotStarted = Stopped,
        Sync = 2,
        SyncInProgress = Sync,
        InProgress = Sync,
        Complete = 3,
        SyncCompleted = Complete,
        Error = 4,
        Crashed = 5,
        Paused = 6,
        Disabled = 7,
        UpdateFileList = 8,
        InLoginProcess = 9,
        NotDefined = 10
    }
}
