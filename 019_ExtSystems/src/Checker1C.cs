using System;
using System.Collections.Generic;
using Json;
using Lib;
using Lib.Records;
using System.Timers;

namespace ExtSystems
{
    public class Checker1C : IDisposable
    {
        private Timer checker;

        private bool Exit = false;
        private const int CheckPeriodInMilSec = 5000;
        /// <summary>
        /// Seconds of silence after which a tracked process is forgotten.
        /// </summary>
        public const double MaxLifeTimeInSec = 600;
        private object lockObject = new object(); 

        // key - ID процесса, значение - данные процесса, включая время последнего контакта с ним.
        private Dictionary<uint, ProcessMetaData> dicPIDToProcessData = new Dictionary<uint, ProcessMetaData>();

        private List<CheckerAction> checkerActions = new List<CheckerAction>();
                
        /// <summary>
        /// Params is not read; the timer starts at once with the two default rules.
        /// </summary>
        public Checker1C(JsonObject Params)
        {
            Init();
        }

        private void Init()
        {
            checkerActions = GetDefaultCheckerActions();

            checker = new Timer(CheckPeriodInMilSec);
            checker.Elapsed += checker_Elapsed;
            // AutoReset is off so a slow pass never overlaps the next one; the handler restarts
            // the timer itself after each pass, giving 5 s between the end of one pass and the
            // start of the next.
            checker.AutoReset = false;
            checker.Enabled = true;
        }

        /// <summary>
        /// Действия, которые выполняются по умолчанию.
        /// </summary>
        /// <returns></returns>
        public List<CheckerAction> GetDefaultCheckerActions()
        {
            List<CheckerAction> list = new List<CheckerAction>();
            list.Add(new CheckerAction(0, "V8NewLocalFrameBaseWnd", ActionType.ShowOnTopOnce));
            // The path names the top frame and a caption, then a chain of child window classes
            // separated by "->".
            list.Add(new CheckerAction(1, "V8NewLocalFrameBaseWnd|Рекомендуется обновить версию конфигурации->V8LayouterTabsWindow->V8FormElement->V8FormElement->V8Window", ActionType.PressESC));
            return list;
        }

        public void Dispose()
        {
            try
            {
                DisposeChecker();
            }
            catch (Exception e)
            {
                Log.WriteError(e.ToString());
            }
        }

        public IJsonType RegisterCheckerAction(JsonObject actionObject)
        {
            lock (lockObject)
            {
                if (CheckerAction.IsValidJSON(actionObject))
                {
                    checkerActions.Add(new CheckerAction(actionObject));
                    return ResultObject(true);
                }
                else
                {
                    return ResultObject(false);
                }
            }
        }

        public IJsonType UnRegisterCheckerActionByID(int id)
        {
            lock (lockObject)
            {
                // The ID is the current list index, so removing one rule shifts the IDs of all
                // rules after it by one. Callers should re-read the list before removing another
                // rule.
                if (id >= 0 && checkerActions.Count > id)
                {
                    checkerActions.RemoveAt(id);
                    return ResultObject(true);
                }
                else
                {
                    return ResultObject(false);
                }
            }
        }

        public IJsonType GetAllKnownActions()
        {
            RecordSet result = new RecordSet();
            lock (lockObject)
            {                
                for(int i = 0; i < checkerActions.Count; i++)
                {
                    CheckerAction curAction = checkerActions[i];
                    Record rec = new Record();
                    // The ID is the position in the unsorted list, not the rule's priority, and it
                    // matches what UnRegisterCheckerActionByID expects.
                    rec.Add("ID", i.ToString());
                    rec.Add("ActionTypeID", ((int)curAction.ActionType).ToString());
                    rec.Add("Path", curAction.PathForCheckedWindow);
                    rec.Add("Priority", curAction.Priority.ToString());
                    rec.Add("ActionType", curAction.ActionType.ToString());
                    rec.Add("AdditionalParams", curAction.AdditionalParamsAsString());
                    result.AddRecord(rec);
                }
            }
            return result.ToJson();
        }

        public IJsonType RemoveKnownPID(string pidAsString)
        {
            uint pid;
            bool success = false;
            // Text that does not parse as a uint, or a PID that is not tracked, returns Success
            // false.
            if (uint.TryParse(pidAsString, out pid))
            {
                ProcessMetaData curData = FindProcessDataByPID(pid);
                if (curData != null)
                {
                    RemoveProcessData(pid);
                    success = true;
                }
            }
            return ResultObject(success);
        }

        public IJsonType GetAllKnownProcesses()
        {
            RecordSet result = new RecordSet();
            lock (lockObject)
            {
                foreach(uint pid in dicPIDToProcessData.Keys)
                {
                    ProcessMetaData curData = dicPIDToProcessData[pid];
                    Record rec = new Record();
                    rec.Add("PID", curData.PID.ToString());
                    rec.Add("LastRefreshDate", curData.LastRefreshDate.ToString());
                    rec.Add("AlreadyDisplayedOnTop", curData.AlreadyDisplayedOnTop.ToString());
                    result.AddRecord(rec);
                }
            }
            return result.ToJson();
        }

        #region PrivateMethods
        void checker_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                WindowsHelper.EnumWindows(CheckerEnumWindowsProc, IntPtr.Zero);
                DeleteOldProcessData();
            }
            catch (Exception)
            {
            }

            // Exit and the null check keep a pass that finishes during Dispose from restarting a
            // timer that was already stopped.
            if (checker != null && !Exit)
            {
                checker.Start();
            }
        }

        private static IJsonType ResultObject(bool boolResult)
        {
            JsonObject result = new JsonObject();
            result.Add("Success", boolResult);
            return result;
        }

        private void RemoveProcessData(uint pid)
        {
            lock (lockObject)
            {
                if (dicPIDToProcessData.ContainsKey(pid))
                {
                    dicPIDToProcessData.Remove(pid);
                }
            }
        }

        private void DisposeChecker()
        {
            if (checker != null)
            {
                Exit = true;
                checker.Enabled = false;
                checker.Stop();
                checker.Close();
                checker.Dispose();
            }
            checker = null;
            // The dictionary is cleared even when the timer was already gone, so Dispose can be
            // called twice.
            dicPIDToProcessData.Clear();
        }

        private bool CheckerEnumWindowsProc(IntPtr hWnd, ref IntPtr lParam)
        {
            try
            {
                if (!hWnd.Equals(IntPtr.Zero))
                {
                    List<CheckerAction> actionsCopy = null;
                    lock (lockObject)
                    {
                        // The rules are copied under the lock and sorted outside the shared list,
                        // so registering or removing a rule during enumeration cannot disturb this
                        // loop.
                        actionsCopy = new List<CheckerAction>(checkerActions);
                        actionsCopy.Sort(new CheckerActionComparer());
                    }

                    foreach (CheckerAction curAction in actionsCopy)
                    {
                        // Only the first rule in comparer order that allows the window runs; the
                        // rules after it are not tried.
                        if (curAction.IsActionAllowed(hWnd, dicPIDToProcessData))
                        {
                            curAction.ExecuteAction(hWnd, dicPIDToProcessData);
                            // Returning false stops EnumWindows for this pass, so at most one
                            // window gets an action per 5 s tick; the rest wait for later ticks.
                            return false;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return true;
        }

        private ProcessMetaData FindProcessDataByPID(uint pid)
        {
            ProcessMetaData result = null;
            // The unlocked check is only a shortcut; the lookup is repeated under the lock because
            // the entry may be removed in between.
            if (dicPIDToProcessData.ContainsKey(pid))
            {
                lock (lockObject)
                {
                    if (dicPIDToProcessData.ContainsKey(pid))
                    {
                        result = dicPIDToProcessData[pid];
                    }
                }
            }
            return result;
        }

        private void DeleteOldProcessData()
        {
            lock (lockObject)
            {
                // The keys are copied first because removing entries while enumerating the
                // dictionary itself would throw.
                List<uint> pids = new List<uint>(dicPIDToProcessData.Keys);
                foreach(uint pid in pids)
                {
                    ProcessMetaData curData = dicPIDToProcessData[pid];
                    // The age is measured in UTC, so LastRefreshDate must be stored in UTC too. An
                    // entry not refreshed for more than 600 s is dropped, and a PID reused by a
                    // new process later starts with fresh data.
                    if ((DateTime.UtcNow - curData.LastRefreshDate).TotalSeconds > MaxLifeTimeInSec)
                    {
                        dicPIDToProcessData.Remove(pid);
                    }
                }
            }
        }
        #endregion
    }
}
