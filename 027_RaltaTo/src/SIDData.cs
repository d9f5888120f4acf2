using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using Lib;

namespace RaltaTo
{
    /// <summary>
    /// One account: its identity pair, the event names it wants, and the shared block created by
    /// Init.
    /// </summary>
    public class SIDData : IDisposable
    {
        /// <summary>
        /// A named mutex and paging-file mapping per account, named by prefix + AccId + Sid_. The
        /// consumer must build the same names. FirstEvFail holds the start of the current failure
        /// period; DateTime(0) means none.
        /// </summary>
        public class SharedData : IDisposable
        {
            public IntPtr NamedFile = IntPtr.Zero;

            public Mutex NamedMutex;

            private AccountID AccId;

            private string Sid_;

            private object FEFMut;

            private DateTime FirstEvFail = new DateTime(0L);

            /// <summary>
            /// Only probes whether the consumer's event exists; the event is never set here. A
            /// failure starts a failure period if none is running.
            /// </summary>
            public bool CheckEv()
            {
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(FEFMut, ref lockTaken);
                    try
                    {
                        using (EventWaitHandle ev = EventWaitHandle.OpenExisting(RaltaTo.EventPrefix + AccId.ToString() + Sid_))
                        {
                            Log.WriteDebug("Event opening Ok!");
                        }
                    }
                    catch (Exception)
                    {
                        Log.WriteDebug("Event opening fail!");
                        if (FirstEvFail == new DateTime(0L))
                        {
                            FirstEvFail = DateTime.Now;
                        }
                        return false;
                    }
                    return true;
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(FEFMut);
                    }
                }
            }

            /// <summary>
            /// True when the first Int32 of the block is non-zero. A block that is not open or
            /// cannot be read counts as empty.
            /// </summary>
            public unsafe bool HaveData()
            {
                bool Res;
                Res = false;
                IntPtr map = IntPtr.Zero;
                if (NamedFile == IntPtr.Zero)
                {
                    Log.WriteWarning("Shared file is not opened!");
                    return false;
                }
                try
                {
                    NamedMutex.WaitOne();
                    map = InterProcess.MapViewOfFile(NamedFile, InterProcess.FILE_MAP_ALL_ACCESS, 0u, 0u, RaltaTo.DefaultFileSize);
                    byte* ptr = (byte*)(void*)map;
                    using (UnmanagedMemoryStream stream = new UnmanagedMemoryStream((byte*)ptr, RaltaTo.DefaultFileSize, RaltaTo.DefaultFileSize, FileAccess.ReadWrite))
                    {
                        using (BinaryReader reader = new BinaryReader(stream))
                        {
                            if (reader.ReadInt32() != 0)
                            {
                                Res = true;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    string msg = "Error of check shared file data. Msg: ";
                    Log.WriteWarning(msg + ex.Message);
                }
                finally
                {
                    if (map != IntPtr.Zero)
                    {
                        InterProcess.UnmapViewOfFile(map);
                    }
                    NamedMutex.ReleaseMutex();
                }
                return Res;
            }

            /// <summary>
            /// Sets the consumer's named event. Returns false only when this call fails and more
            /// than one day has passed since FirstEvFail. The finally block stamps FirstEvFail with
            /// the current time after every success. So the day counts from the last success, or
            /// from the first failure if none has succeeded.
            /// </summary>
            public bool NotifyEv()
            {
                bool Res;
                Res = true;
                try
                {
                    using (EventWaitHandle ev = EventWaitHandle.OpenExisting(RaltaTo.EventPrefix + AccId.ToString() + Sid_))
                    {
                        ev.Set();
                        bool lockTaken = false;
                        try
                        {
                            Monitor.Enter(FEFMut, ref lockTaken);
                            FirstEvFail = new DateTime(0L);
                        }
                        finally
                        {
                            if (lockTaken)
                            {
                                Monitor.Exit(FEFMut);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    string msg = "Error of signal event. Event name: ";
                    Log.WriteWarning(msg + RaltaTo.EventPrefix + AccId + Sid_ + ". Error msg: " + ex.Message);
                }
                finally
                {
                    bool lockTaken2 = false;
                    try
                    {
                        Monitor.Enter(FEFMut, ref lockTaken2);
                        if (FirstEvFail == new DateTime(0L))
                        {
                            FirstEvFail = DateTime.Now;
                            Log.WriteDebug("First error of opening event");
                        }
                        else if (DateTime.Now.Subtract(FirstEvFail) > new TimeSpan(1, 0, 0, 0))
                        {
                            Log.WriteDebug("Since the last activity of the subscriber has been more than a day");
                            Res = false;
                        }
                    }
                    finally
                    {
                        if (lockTaken2)
                        {
                            Monitor.Exit(FEFMut);
                        }
                    }
                }
                return Res;
            }

            /// <summary>
            /// Creates or opens the account's mutex and mapping and writes Int32 0 at offset 0.
            /// HaveData then reports empty, and the event scan finds an empty first string. An
            /// existing block with the same name also has its first four bytes reset. Errors are
            /// only logged. When the mutex or mapping cannot be created, NamedFile stays zero.
            /// </summary>
            public unsafe SharedData(AccountID account_id, string sid)
            {
                FEFMut = new Object();
                AccId = account_id;
                Sid_ = sid;
                IntPtr map = IntPtr.Zero;
                try
                {
                    NamedMutex = new Mutex(false, RaltaTo.MutexPrefix + AccId.ToString() + Sid_);
                    NamedFile = InterProcess.CreateFileMapping(InterProcess.INVALID_HANDLE_VALUE, IntPtr.Zero, InterProcess.FileMapProtection.PageReadWrite, 0u, RaltaTo.DefaultFileSize, RaltaTo.MapedPrefix + AccId.ToString() + Sid_);
                    map = InterProcess.MapViewOfFile(NamedFile, InterProcess.FILE_MAP_ALL_ACCESS, 0u, 0u, RaltaTo.DefaultFileSize);
                    byte* ptr = (byte*)(void*)map;
                    using (UnmanagedMemoryStream stream = new UnmanagedMemoryStream((byte*)ptr, RaltaTo.DefaultFileSize, RaltaTo.DefaultFileSize, FileAccess.ReadWrite))
                    {
                        using (BinaryWriter writer = new BinaryWriter(stream))
                        {
                            writer.Write(0);
                        }
                    }
                }
                catch (Exception ex)
                {
                    string msg = "Shared data creation error. Error msg: ";
                    Log.WriteError(msg + ex.Message);
                }
                finally
                {
                    if (map != IntPtr.Zero)
                    {
                        InterProcess.UnmapViewOfFile(map);
                    }
                }
            }

            private bool disposed;

            ~SharedData()
            {
                try
                {
                    Dispose(false);
                }
                catch (Exception ex)
                {
                    Log.WriteError(ex.Message);
                }
            }

            public void Dispose()
            {
                try
                {
                    Dispose(true);
                }
                catch (Exception ex)
                {
                    Log.WriteError(ex.Message);
                }
                finally
                {
                    GC.SuppressFinalize(this);
                }
            }

            /// <summary>
            /// Closes both handles only once, whether or not disposing is true. NamedFile is zeroed
            /// so HaveData treats the block as closed.
            /// </summary>
            public void Dispose(bool disposing)
            {
                if (!disposed)
                {
                    if (NamedFile != IntPtr.Zero)
                    {
                        InterProcess.CloseHandle(NamedFile);
                        NamedFile = IntPtr.Zero;
                    }
                    if (NamedMutex != null)
                    {
                        NamedMutex.Close();
                    }
                    disposed = true;
                }
            }
        }

        public string Sid_ { get; private set; }

        public AccountID AccId { get; private set; }

        public SharedData SD { get; private set; }

        /// <summary>
        /// The shared names are built from Sid_, so a null or empty sid is rejected.
        /// </summary>
        public void Init()
        {
            string Sid_ = this.Sid_;
            if (Sid_ == null || Sid_.Length == 0)
            {
                throw new Exception("Error of init shared data.");
            }
            SD = new SharedData(AccId, Sid_);
        }

        public List<string> Events;

        /// <summary>
        /// Leaves AccId, Sid_ and SD unset; Events starts empty.
        /// </summary>
        public SIDData()
        {
            Events = new List<string>();
        }

        /// <summary>
        /// events_ is kept by reference, not copied. SD stays null until Init.
        /// </summary>
        public SIDData(AccountID ai, string s, List<string> events_)
        {
            AccId = ai;
            Sid_ = s;
            Events = events_;
        }

        private bool disposed;

        ~SIDData()
        {
            try
            {
                Dispose(false);
            }
            catch (Exception ex)
            {
                Log.WriteError(ex.Message);
            }
        }

        public void Dispose()
        {
            try
            {
                Dispose(true);
            }
            catch (Exception ex)
            {
                Log.WriteError(ex.Message);
            }
            finally
            {
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// SD is null when Init never ran, as for the temporary items used while unsubscribing.
        /// Errors are logged, and the object is still marked disposed.
        /// </summary>
        public void Dispose(bool disposing)
        {
            if (!disposed)
            {
                try
                {
                    if (SD != null)
                    {
                        SD.Dispose(disposing);
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteError(ex.Message);
                }
                disposed = true;
            }
        }
    }
}
