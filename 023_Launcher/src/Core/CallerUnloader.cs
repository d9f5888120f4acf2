/*
 * Tracks extensions that have been asked to shut down and unloads them on a dedicated background
 * thread once each one reports that it has stopped. DispatcherExtension pairs an extension's info
 * and caller with the set of owners using it, and removing an owner notifies the caller.
 * CallerUnloader.Unload calls Caller.Shutdown. If that returns true, it parks the extension in a
 * pending map keyed by caller Id, optionally with an event to set later. The extension then calls
 * Stopped with that Id, which queues the Id and wakes the worker. The worker dequeues it, pauses
 * 100 ms and runs _Unload, which unloads the caller, removes the entry and sets any registered
 * event.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Serialization.Json;
using System.Security.Permissions;
using System.Security.Policy;
using System.Threading;
using Json;
using Lib;
using Plugin;


namespace Launcher.Core
{
    /// <summary>
    /// Binds one loaded extension and its caller to the owners holding requests on it. Owners is
    /// read and changed only under a Monitor lock on its SyncRoot, so concurrent requests for the
    /// same extension can add or remove owners.
    /// </summary>
    class DispatcherExtension
    {
        public ExtensionInfo Info { get; private set; }
        public ExtensionCaller Caller { get; private set; }

        //хранит владельцев
        //в ключе ownerID
        public Dictionary<string, OwnerInfo> Owners { get; private set; }


        /// <summary>
        /// Registers the first request's owner at once. A new instance starts with an empty owner
        /// map only if that AddRequest call fails, for example on a null request.
        /// </summary>
        public DispatcherExtension(ExtensionInfo info, ExtensionCaller caller, RequestInfo request)
        {
            Info = info;
            Caller = caller;

            Owners = new Dictionary<string, OwnerInfo>();

            AddRequest(request);
        }


        /// <summary>
        /// Adds the owner only if its OwnerID is absent, so a second request from the same owner
        /// keeps the first OwnerInfo and the map holds one entry per owner. Any exception, such as
        /// a null request or OwnerInfo, is logged and swallowed.
        /// </summary>
        public void AddRequest(RequestInfo request)
        {
            try
            {
                var lockTaken = false;
                try
                {
                    // Passing lockTaken by ref lets the finally block release the lock only if
                    // Enter actually acquired it.
                    System.Threading.Monitor.Enter(((ICollection)Owners).SyncRoot, ref lockTaken);
                    {
                        if (!Owners.ContainsKey(request.OwnerInfo.OwnerID))
                        {
                            Owners.Add(request.OwnerInfo.OwnerID, request.OwnerInfo);
                        }
                    }
                }
                finally
                {
                    if (lockTaken)
                    {
                        System.Threading.Monitor.Exit(((ICollection)Owners).SyncRoot);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteDebug("Exception: " + ex);
            }
        }


        /// <summary>
        /// Checks membership under the same lock as the writers. Unlike AddRequest and
        /// RemoveRequest, this method does not catch exceptions, so a null ownerId makes
        /// ContainsKey throw to the caller.
        /// </summary>
        public bool HasRequestOwner(string ownerId)
        {
            var lockTaken = false;
            var result = false;
            try
            {
                System.Threading.Monitor.Enter(((ICollection)Owners).SyncRoot, ref lockTaken);
                {
                    result = Owners.ContainsKey(ownerId);
                }
            }
            finally
            {
                if (lockTaken)
                {
                    System.Threading.Monitor.Exit(((ICollection)Owners).SyncRoot);
                }
            }

            return result;
        }


        /// <summary>
        /// Removes the owner under the lock and records whether an entry really existed. Unknown or
        /// repeated IDs therefore produce no release notification. Exceptions, including any from
        /// the caller, are logged and swallowed.
        /// </summary>
        public void RemoveRequest(string ownerId)
        {
            try
            {
                var thisOwnerRemoved = false;
                var lockTaken = false;
                try
                {
                    System.Threading.Monitor.Enter(((ICollection)Owners).SyncRoot, ref lockTaken);
                    {
                        if (Owners.ContainsKey(ownerId))
                        {
                            Owners.Remove(ownerId);

                            thisOwnerRemoved = true;
                        }
                    }
                }
                finally
                {
                    if (lockTaken)
                    {
                        System.Threading.Monitor.Exit(((ICollection)Owners).SyncRoot);
                    }
                }

                // The notification runs after the lock is released, so other threads are not kept
                // waiting on Owners while the call into the extension's domain is in progress.
                if (thisOwnerRemoved)
                {
                    Caller.ReleasedByOwner(ownerId);
                }
            }
            catch (Exception ex)
            {
                Log.WriteDebug("Exception: " + ex);
            }
        }

    }


    /// <summary>
    /// Выгружает ненужные каллеры (расширения).
    /// Перед тем как уничтожить AppDomain ждет, пока по запросу
    /// расширение совершит возврат из метода.
    /// </summary>
    class CallerUnloader
    {
        /// <summary>
        /// Extensions that accepted Shutdown and are waiting to be unloaded, keyed by caller Id.
        /// UnloadingCount reads its size without taking the lock.
        /// </summary>
        private Dictionary<Guid, DispatcherExtension> _ToUnload;
        /// <summary>
        /// Optional per-Id events. Each is set once its caller has been unloaded and then dropped
        /// from this map.
        /// </summary>
        private Dictionary<Guid, ManualResetEvent> _UnloadCompleteEvents;
        /// <summary>
        /// Ids reported by Stopped, consumed one at a time in arrival order by the worker thread.
        /// </summary>
        private Queue<Guid> _Stopped;
        /// <summary>
        /// Signaled when Stopped has queued work. The worker resets it under the queue lock when it
        /// finds the queue empty.
        /// </summary>
        private ManualResetEvent _Active;

        private Thread _UnloadThread;


        public int UnloadingCount
        {
            get { return _ToUnload.Count; }
        }


        public CallerUnloader()
        {
            _ToUnload = new Dictionary<Guid, DispatcherExtension>();
            _UnloadCompleteEvents = new Dictionary<Guid, ManualResetEvent>();
            _Stopped = new Queue<Guid>();

            _Active = new ManualResetEvent(false);

            // The empty check and the Reset both happen under the _Stopped lock, while Stopped
            // enqueues under that lock and sets the event afterwards. An Id queued just after the
            // worker saw an empty queue therefore still sets the event again, and no Id is left
            // waiting.
            _UnloadThread = new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        _Active.WaitOne();
                        Guid stoppedID;
                        
                        var lockTaken = false;
                        try
                        {
                            System.Threading.Monitor.Enter(((ICollection)_Stopped).SyncRoot, ref lockTaken);
                            {
                                if (_Stopped.Count > 0)
                                {
                                    stoppedID = _Stopped.Dequeue();
                                }
                                else
                                {
                                    _Active.Reset();
                                    // Leaving through continue still runs the finally block, so
                                    // the lock is released before the loop goes back to waiting on
                                    // _Active.
                                    continue;
                                }
                            }
                        }
                        finally
                        {
                            if (lockTaken)
                            {
                                System.Threading.Monitor.Exit(((ICollection)_Stopped).SyncRoot);
                            }
                        }

                        // Дожидаемся прихода последних данных от расширения
                        Thread.Sleep(100);
                        // _Unload runs outside the _Stopped lock, so Stopped can keep queuing Ids
                        // while a domain unload is in progress.
                        _Unload(stoppedID);
                    }
                    // Вылетает при корректном завершении работы
                    catch (ThreadInterruptedException)
                    {

                    }
                    catch (Exception ex)
                    {
                        Log.WriteWarning("Exception " + ex);
                    }
                }
            });

            // As a background thread it does not keep the process alive. The loop has no exit
            // condition and ends only with the process.
            _UnloadThread.IsBackground = true;
            _UnloadThread.SetApartmentState(ApartmentState.STA);
            _UnloadThread.Name = "CallerUnloader";
            _UnloadThread.Start();
        }


        /// <summary>
        /// Copies the pending Ids under the lock and unloads them afterwards. _Unload removes
        /// entries from _ToUnload, and doing that while enumerating its Keys would throw.
        /// </summary>
        ~CallerUnloader()
        {
            try
            {
                List<Guid> unloading = new List<Guid>();

                var lockTaken = false;
                try
                {
                    System.Threading.Monitor.Enter(((ICollection)_ToUnload).SyncRoot, ref lockTaken);
                    {
                        unloading.AddRange(_ToUnload.Keys);
                    }
                }
                finally
                {
                    if (lockTaken)
                    {
                        System.Threading.Monitor.Exit(((ICollection)_ToUnload).SyncRoot);
                    }
                }

                foreach (Guid id in unloading)
                {
                    _Unload(id);
                }

                _Active.Close();
            }
            catch (Exception ex)
            {
                Log.WriteError("Exception " + ex);
            }
        }


        /// <summary>
        /// Положить на выгрузку. Сам callers должен реагировать на событие.
        /// Queue и ManualResetEvent нужны перед выгрузкой callers.
        /// </summary>
        public void Unload(DispatcherExtension extension, ManualResetEvent unloadCompleteEvent = null)
        {
            // An extension is registered only if its Id is not already pending and Caller.Shutdown
            // returns true. Because of short-circuit evaluation, a repeated call for a pending Id
            // neither calls Shutdown again nor stores a new event. When Shutdown returns false,
            // nothing is queued and the passed event is never stored, so this class never sets it.
            try
            {
                var lockTaken = false;
                try
                {
                    System.Threading.Monitor.Enter(((ICollection)_ToUnload).SyncRoot, ref lockTaken);
                    {
                        if (!_ToUnload.ContainsKey(extension.Caller.Id) && extension.Caller.Shutdown())
                        {
                            _ToUnload.Add(extension.Caller.Id, extension);

                            if (unloadCompleteEvent != null)
                            {
                                var lockTaken2 = false;
                                try
                                {
                                    // Locks are taken in the order _ToUnload then
                                    // _UnloadCompleteEvents, the same order _Unload uses.
                                    System.Threading.Monitor.Enter(((ICollection)_UnloadCompleteEvents).SyncRoot, ref lockTaken2);
                                    {
                                        if (!_UnloadCompleteEvents.ContainsKey(extension.Caller.Id))
                                        {
                                            _UnloadCompleteEvents.Add(extension.Caller.Id, unloadCompleteEvent);
                                        }
                                    }
                                }
                                finally
                                {
                                    if (lockTaken2)
                                    {
                                        System.Threading.Monitor.Exit(((ICollection)_UnloadCompleteEvents).SyncRoot);
                                    }
                                }
                            }
                        }
                    }
                }
                finally
                {
                    if (lockTaken)
                    {
                        System.Threading.Monitor.Exit(((ICollection)_ToUnload).SyncRoot);
                    }
                }
            }
            catch (Exception ex)
            {
                // The first eight characters of the Guid's default string form serve as a short
                // tag in log lines.
                Log.WriteWarning(extension.Caller.Id.ToString().Substring(0, 8) + " exception " + ex);
            }
        }


        /// <summary>
        /// Вызывается extension'ом.
        /// </summary>
        public void Stopped(Guid extensionId)
        {
            // Queues the Id without checking that it is pending. An Id that never went through
            // Unload reaches _Unload, which logs a warning and returns.
            try
            {
                {
                    var lockTaken = false;
                    try
                    {
                        System.Threading.Monitor.Enter(((ICollection)_Stopped).SyncRoot, ref lockTaken);
                        {
                            Log.WriteDebug("Extension " + extensionId.ToString().Substring(0, 8) + " stopped");
                            _Stopped.Enqueue(extensionId);
                        }
                    }
                    finally
                    {
                        if (lockTaken)
                        {
                            System.Threading.Monitor.Exit(((ICollection)_Stopped).SyncRoot);
                        }
                    }
                }

                // WaitOne(0) tests the event without blocking, so Set is called only when the
                // event is not already signaled.
                if (!_Active.WaitOne(0))
                {
                    _Active.Set();
                }
            }
            catch (Exception ex)
            {
                Log.WriteWarning(extensionId.ToString().Substring(0, 8) + " exception " + ex);
            }
        }


        /// <summary>
        /// The whole unload runs under the _ToUnload lock, which also covers the nested event lock.
        /// A concurrent Unload or finalizer pass cannot act on the same entry halfway through.
        /// </summary>
        private void _Unload(Guid objId)
        {
            try
            {
                var lockTaken = false;
                try
                {
                    System.Threading.Monitor.Enter(((ICollection)_ToUnload).SyncRoot, ref lockTaken);
                    {
                        if (!_ToUnload.ContainsKey(objId))
                        {
                            Log.WriteWarning(string.Format("{0} нет в списке ожидающих выгрузку.", objId));
                            return;
                        }

                        // The message is built before the entry is removed because it reads that
                        // entry. A Service-mode extension yields "Service <info>|1a2b3c4d
                        // unloaded"; any other mode starts with "Module ".
                        string message = (_ToUnload[objId].Info.MetaInfo.Mode == ExtensionExecuteMode.Service ? "Service " : "Module ")
                            + _ToUnload[objId].Info.ToString() + "|" + _ToUnload[objId].Caller.Id.ToString().Substring(0, 8) + " unloaded";

                        // The caller is unloaded before its event is set, so a thread waiting on
                        // that event resumes only after the domain unload has been attempted.
                        _ToUnload[objId].Caller.Unload();
                        _ToUnload.Remove(objId);

                        var lockTaken2 = false;
                        try
                        {
                            System.Threading.Monitor.Enter(((ICollection)_UnloadCompleteEvents).SyncRoot, ref lockTaken2);
                            {
                                if (_UnloadCompleteEvents.ContainsKey(objId))
                                {
                                    _UnloadCompleteEvents[objId].Set();
                                    _UnloadCompleteEvents.Remove(objId);
                                }
                            }
                        }
                        finally
                        {
                            if (lockTaken2)
                            {
                                System.Threading.Monitor.Exit(((ICollection)_UnloadCompleteEvents).SyncRoot);
                            }
                        }

                        Log.WriteDebug(message);
                    }
                }
                finally
                {
                    if (lockTaken)
                    {
                        System.Threading.Monitor.Exit(((ICollection)_ToUnload).SyncRoot);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteWarning(objId.ToString().Substring(0, 8) + " exception " + ex);
            }
        }
    }
}
