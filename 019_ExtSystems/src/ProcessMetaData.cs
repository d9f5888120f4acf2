using System;

namespace ExtSystems
{
    /// <summary>
    /// What Checker1C remembers of a 1C process whose window it acted on.
    /// </summary>
    public class ProcessMetaData
    {
        public uint PID { get; private set; }
        /// <summary>
        /// UTC time of the last action on a window of the process.
        /// </summary>
        public DateTime LastRefreshDate { get; set; }
        public bool AlreadyDisplayedOnTop { get; set; }

        public ProcessMetaData(uint pid)
        {
            PID = pid;
            LastRefreshDate = DateTime.UtcNow;
        }
    }
}
