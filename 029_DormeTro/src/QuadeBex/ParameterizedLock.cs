using System;
using System.Threading;

namespace QuadeBex
{
    /// <summary>
    /// A lock named by a key and shared between processes (a named mutex), waited for at most the
    /// given number of milliseconds.
    /// </summary>
    public class ParameterizedLock
    {
        private readonly int _timeout;

        public ParameterizedLock(int timeout)
        {
            _timeout = timeout;
        }

        /// <summary>
        /// Runs the action holding the lock of the key; throws TimeoutException when the lock is
        /// not had in time.
        /// </summary>
        public void RunWithLock(string key, Action action)
        {
            using (var mutex = new Mutex(false, key.Replace('\\', '_')))
            {
                bool taken = false;
                try
                {
                    try
                    {
                        taken = mutex.WaitOne(_timeout);
                    }
                    catch (AbandonedMutexException)
                    {
                        taken = true;
                    }
                    if (!taken)
                        throw new TimeoutException("Lock " + key + " is not free");
                    action();
                }
                finally
                {
                    if (taken)
                        mutex.ReleaseMutex();
                }
            }
        }
    }
}
