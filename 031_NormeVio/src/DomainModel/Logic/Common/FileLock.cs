/*
 * FileLock holds an exclusive lock on a marker file at a given path. Lock opens or creates the
 * file with FileShare.None and keeps the stream open, so any other open of that path fails until
 * the lock is released. Unlock and Dispose close that stream and delete the file. Any exception in
 * Lock or Unlock is logged and reported as false instead of being thrown.
 */
using System;
using System.IO;
using NormeVio.Common;

namespace NormeVio.DomainModel.Logic.Common
{
    public class FileLock : IDisposable
    {
        public string path { get; set; }
        public FileStream fileStream { get; set; }

        ~FileLock()
        {
            Dispose();
        }

        public FileLock(string path)
        {
            this.path = path;
        }

        public bool Lock()
        {
            // The same mutual exclusion is used in Unlock, so Lock and Unlock on one instance do
            // not interleave.
            lock (path)
            {
                try
                {
                    // A second Lock call while the stream is already open does nothing and still
                    // returns true.
                    if (fileStream == null)
                    {
                        fileStream = System.IO.LongPath.File.Open(
                            path,
                            FileMode.OpenOrCreate,
                            FileAccess.Read,
                            FileShare.None);
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    LogWriter.Instance.Write(ex);
                    // Clearing the stream after a failed open means the next Lock call tries again
                    // from scratch.
                    fileStream = null;
                    return false;
                }
            }
        }

        public bool Unlock()
        {
            lock (path)
            {
                try
                {
                    if (fileStream != null)
                    {
                        fileStream.Close();
                        fileStream = null;
                    }
                    // The file is deleted even when Lock was never called or had failed.
                    System.IO.LongPath.File.Delete(path, false);
                    return true;
                }
                catch (Exception ex)
                {
                    LogWriter.Instance.Write(ex);
                    fileStream = null;
                    return false;
                }
            }
        }

        /// <summary>
        /// Dispose runs without the lock used by Lock and Unlock, and it logs any failure instead
        /// of throwing. The finalizer calls it too.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (fileStream != null)
                    fileStream.Close();
                if (!String.IsNullOrEmpty(path))
                    System.IO.LongPath.File.Delete(path, false);
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
            }
            finally
            {
                fileStream = null;
            }
        }
    }
}
