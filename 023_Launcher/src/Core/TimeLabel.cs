/*
 * Keeps one process-wide local timestamp. SetTimeLabel records the current time and GetTimeLabel
 * reads it, both under one lock; before any set, it holds DateTime's default value.
 */
using System;

namespace Launcher.Core
{
    static class TimeLabel
    {
        static DateTime _TimeLabel = new DateTime();
        static Object _SyncRoot = new Object();

        public static void SetTimeLabel()
        {
            lock(_SyncRoot)
            {
                _TimeLabel = DateTime.Now;
            }
        }

        public static DateTime GetTimeLabel()
        {
            lock (_SyncRoot)
            {
                return _TimeLabel;
            }
        }
    }
}
