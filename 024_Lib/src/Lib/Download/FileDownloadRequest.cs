/*
 * Downloads one URL to a file through a web client, optionally sending a sid cookie, and reports
 * progress and completion through events. The constructor wires the client's progress and
 * completion handlers once. Only the first call to Download or BeginDownloadAsync starts the
 * transfer; a flag makes any later call throw. Download blocks on a wait handle carried as the
 * async user state until the completion handler releases it, then rethrows any error.
 * BeginDownloadAsync returns at once and leaves the results to the events and the Error property.
 * Disposing releases the web client.
 */
using System;
using System.Net;
using System.Threading;
using Lib;
using Lib.Nets;

namespace Lib.Download
{
    public class FileDownloadRequest : IDisposable
    {
        public int ProgressPercentage { get; private set; }
        
        public string FilePath { get; private set; }
        
        public Exception Error { get; private set; }

        private string _Url;

        private string _Sid;
        
        private TorvoviaWebClient _Client;

        private bool _IsCalled;

        private bool _isDisposed;

        public event EventHandler<FileDownloadProgressChangedEventArgs> OnFileDownloadProgressChanged;

        public event EventHandler<FileDownloadCompletedEventArgs> OnFileDownloadCompleted;

        public FileDownloadRequest(string url, string sid)
        {
            _Url = url;
            _Sid = sid;

            _Client = new TorvoviaWebClient();
            if (!string.IsNullOrEmpty(sid))
                _Client.Headers.Add("Cookie", "sid=" + sid);

            // The progress lambda captures this value and keeps it across calls. Starting at -1
            // makes sure the first report, even 0%, is raised, while repeats of the same
            // percentage are suppressed.
            int lastProcessPercentage = -1;
            _Client.DownloadProgressChanged += (sender, e) =>
            {
                ProgressPercentage = e.ProgressPercentage;
                if (ProgressPercentage != lastProcessPercentage)
                {
                    Log.WriteDebug(string.Format("Загрузка файла url = {0}: {1}%", _Url, ProgressPercentage));
                    lastProcessPercentage = ProgressPercentage;
                    if(OnFileDownloadProgressChanged != null)
                        OnFileDownloadProgressChanged(this, new FileDownloadProgressChangedEventArgs(ProgressPercentage));
                }
            };

            _Client.DownloadFileCompleted += (sender, e) =>
            {
                // This is null for BeginDownloadAsync, which passes no user state, so waiting and
                // state updates are skipped there.
                FileDownloadRequestAsyncState s = e.UserState == null ? 
                    null : e.UserState as FileDownloadRequestAsyncState;
                
                Error = e.Error;
                if (s != null)
                {
                    s.Error = e.Error;
                }

                try
                {
                    // Rethrowing sends failures into the catch, which logs them and reports
                    // completion with a null file path.
                    if (e.Error != null)
                    {
                        throw e.Error;
                    }

                    if (OnFileDownloadCompleted != null) 
                        OnFileDownloadCompleted(this, new FileDownloadCompletedEventArgs(FilePath));
                }
                catch (Exception ex)
                {
                    Log.WriteError("Ошибка загрузки файла: " + ex);
                        
                    Error = ex;
                    if (s != null)
                        s.Error = ex;
                    if (OnFileDownloadCompleted != null) 
                        OnFileDownloadCompleted(this, new FileDownloadCompletedEventArgs(null, e.Error));
                }
                finally
                {
                    // Released in finally, so a blocked Download call wakes whether the download
                    // succeeded or failed.
                    if(s != null)
                        s.StopWait();
                }
            };
        }

        public void Download(string filePath)
        {
            // The lock makes the check-and-set atomic, so two threads racing to start this request
            // cannot both pass.
            lock (this)
            {
                if (_IsCalled)
                {
                    throw new Exception("Download request is allready called");
                }

                _IsCalled = true;
            }

            FilePath = filePath;

            FileDownloadRequestAsyncState s = new FileDownloadRequestAsyncState();

            // The state object travels as the user token and comes back as UserState in the
            // completion handler.
            _Client.DownloadFileAsync(new Uri(_Url), FilePath, s);

            // Blocks the calling thread until the completion handler sets the manual-reset event.
            s.Wait();
            if (s.Error != null)
            {
                throw s.Error;
            }
        }

        public void BeginDownloadAsync(string filePath)
        {
            lock (this)
            {
                if (_IsCalled)
                {
                    throw new Exception("Download request is allready called");
                }

                _IsCalled = true;
            }

            FilePath = filePath;

            _Client.DownloadFileAsync(new Uri(_Url), FilePath);
        }

        /// <summary>
        /// One-shot signal between Download and the completion handler that also carries the error
        /// back. The event starts unset and, being manual-reset, stays set once released.
        /// </summary>
        private class FileDownloadRequestAsyncState
        {
            private EventWaitHandle _WaitHandle;

            public Exception Error;

            public FileDownloadRequestAsyncState()
            {
                _WaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
            }

            public void Wait()
            {
                _WaitHandle.WaitOne();
            }

            public void StopWait()
            {
                _WaitHandle.Set();
            }
        }

        #region IDisposable Members
        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }


        /// <summary>
        /// The flag makes repeated calls harmless. The client is disposed only on the explicit
        /// path, not from the finalizer, where managed objects may already be finalized.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                if (disposing)
                {
                    if(_Client != null) 
                        _Client.Dispose();
                }

                _isDisposed = true;
            }
        }

        ~FileDownloadRequest()
        {
            Dispose(false);
        }
        #endregion
    }

    public class FileDownloadCompletedEventArgs : EventArgs
    {
        public Exception Exception;

        public string FilePath;

        public FileDownloadCompletedEventArgs(string filePath, Exception exception = null)
        {
            FilePath = filePath;
            Exception = exception;
        }
    }

    public class FileDownloadProgressChangedEventArgs : EventArgs
    {
        public int ProgressPercentage;

        public FileDownloadProgressChangedEventArgs(int progressPercentage)
        {
            ProgressPercentage = progressPercentage;
        }
    }
}
