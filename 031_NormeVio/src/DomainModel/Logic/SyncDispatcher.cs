/*
 * Runs queued SyncDispatcherAction objects one at a time, in registration order, on a single
 * background thread. RegisterAction appends to a list shared under lockObject and returns the
 * action's WaitHandle. The worker loop takes the head of the list, executes it and removes it
 * afterwards, sleeping 100 ms whenever the list is empty. Run starts the loop; Stop sets the exit
 * flag, aborts the thread and drops pending actions.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using NormeVio.Common;

namespace NormeVio.DomainModel.Logic
{
    public class SyncDispatcher
    {
        private object lockObject = new object();
        private List<SyncDispatcherAction> Actions = new List<SyncDispatcherAction>();
        private bool exit;
        private Thread SyncDispatcherThread;        

        public void Run()
        {
            try
            {
                // Resetting exit lets a stopped dispatcher be started again; each Run creates a
                // fresh Thread.
                exit = false;
                SyncDispatcherThread = new Thread(run);
                SyncDispatcherThread.Name = "SyncDispatcherThread";
                SyncDispatcherThread.Priority = ThreadPriority.BelowNormal;
                SyncDispatcherThread.IsBackground = true;
                SyncDispatcherThread.Start();
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
            }
        }

        public void Stop()
        {
            try
            {
                exit = true;
                if (SyncDispatcherThread != null && SyncDispatcherThread.IsAlive)
                {
                    // Abort ends the loop at once, even mid-action or mid-sleep; the exit flag
                    // alone would only take effect after the current iteration.
                    SyncDispatcherThread.Abort();
                }

                ClearActions();
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
            }
        }

        private void ClearActions()
        {
            lock (lockObject)
            {
                Actions.Clear();
            }
        }

        private SyncDispatcherAction GetAction()
        {
            lock (lockObject)
            {
                if (Actions.Count > 0)
                {
                    // The head is only flagged IsActive, not dequeued; it stays in the list until
                    // run's finally block removes it.
                    Actions[0].IsActive = true;
                    return Actions[0];
                }

                return null;
            }
        }

        private void RemoveAction(SyncDispatcherAction action)
        {
            lock (lockObject)
            {
                Actions.Remove(action);
            }
        }

        private void run()
        {
            SyncDispatcherAction action = null;
            do
            {
                try
                {
                    action = GetAction();
                    if (action != null)
                    {
                        ExecuteAction(action);
                    }
                    else
                    {
                        // With no work the loop polls every 100 ms.
                        Thread.Sleep(100);
                    }
                }
                catch(Exception ex)
                {
                    LogWriter.Instance.Write(ex);
                }
                finally
                {
                    // Removing in finally drops an action that threw, so a failing action is not
                    // picked up again on the next pass.
                    if (action != null)
                    {
                        RemoveAction(action);
                    }
                }
            } while (!exit);
        }

        private void ExecuteAction(SyncDispatcherAction syncDispatcherAction)
        {
            LogWriter.Instance.Write(syncDispatcherAction.ToString(), LogType.Services);

            syncDispatcherAction.Execute();
        }

        /// <summary>
        /// A null action is ignored and null is returned; otherwise the caller gets the action's
        /// WaitHandle.
        /// </summary>
        public WaitHandle RegisterAction(SyncDispatcherAction action)
        {
            if (action != null)
            {
                lock (lockObject)
                {
                    Actions.Add(action);
                    return action.WaitHandle;
                }
            }
            return null;
        }
    }
}
