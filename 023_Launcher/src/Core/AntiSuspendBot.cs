/*
 * Watchdog that reports threads whose tracked call has run longer than a set number of minutes. A
 * thread calls CreateTimeLabel as a call starts and ClearTimeLabel as it ends, which adds or
 * removes its entry in a dictionary keyed by thread. After Start, a timer ticks every 30 seconds
 * and collects the entries that are past CallMethodTimeout. It removes them so each one is
 * reported once, then raises OnWatchdogFire for each of them outside the lock.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Timers;
using Lib;

namespace Launcher.Core
{
    class AntiSuspendBotEventArgs : EventArgs
    {
        public DateTime StartupTime { get; private set; }
        public TimeSpan ExecuteTime { get; private set; }
        public Thread Thread { get; private set; }
        public object Method { get; private set; }

        public AntiSuspendBotEventArgs(DateTime startupTime, TimeSpan executeTime, Thread thread, object method)
        {
            StartupTime = startupTime;
            ExecuteTime = executeTime;
            Thread = thread;
            Method = method;
        }
    }

    class AntiSuspendBot
    {
        /// <summary>
        /// Raised from the timer's callback with a null sender. Exceptions thrown by subscribers
        /// are logged and do not reach the timer.
        /// </summary>
        public static EventHandler<AntiSuspendBotEventArgs> OnWatchdogFire = null;
        /// <summary>
        /// Set by Start from whole minutes. It cannot change while the watchdog is working, because
        /// a repeated Start returns early.
        /// </summary>
        public static TimeSpan CallMethodTimeout { get; private set; }

        enum STATE { STOP, WORK }
        static STATE State = STATE.STOP;
        static System.Timers.Timer _WatchdogTimer;
        /// <summary>
        /// Holds at most one entry per thread. A second CreateTimeLabel on the same thread keeps
        /// the earlier start time.
        /// </summary>
        static Dictionary<Thread, CallMethodInfo> _AntiSuspendDic = new Dictionary<Thread, CallMethodInfo>(); //Id потока, время запуска, объект переданный в TimeLabel


        class CallMethodInfo
        {
            public DateTime StartupTime;
            /// <summary>
            /// Stays zero until the watchdog fills it with the measured run time just before
            /// reporting.
            /// </summary>
            public TimeSpan ExecuteTime;
            public Thread Thread;
            public Object Method;

            public CallMethodInfo(DateTime startupTime, Thread thread, object method)
            {
                StartupTime = startupTime;
                ExecuteTime = new TimeSpan();
                Thread = thread;
                Method = method;
            }
        }

        /// <summary>
        /// The timer is created without an interval. Start sets the interval and starts it.
        /// </summary>
        static AntiSuspendBot()
        {
            _WatchdogTimer = new System.Timers.Timer();
            _WatchdogTimer.Elapsed += _WatchdogTimerCallback;            
        }

        /// <summary>
        /// Example: Start(5) gives a five-minute limit checked every 30 seconds, so a hung call is
        /// reported at the first tick after five minutes, up to 30 seconds late.
        /// </summary>
        public static void Start(int callMethodTimeoutMin)
        {
            if (State == STATE.WORK)
                return;
            State = STATE.WORK;
            CallMethodTimeout = new TimeSpan(0, callMethodTimeoutMin, 0);
            _WatchdogTimer.Interval = 30000;
            _WatchdogTimer.Start();
        }


        /// <summary>
        /// Stops only the checks. Entries already registered stay in the dictionary and are
        /// examined again after the next Start.
        /// </summary>
        public static void Stop()
        {
            if (State == STATE.STOP)
                return;
            State = STATE.STOP;
            _WatchdogTimer.Stop();
        }

        /// <summary>
        /// The start time is taken before the lock, so time spent waiting for the lock counts
        /// toward the call's run time.
        /// </summary>
        public static void CreateTimeLabel(object method)
        {            
            CallMethodInfo callMethod = new CallMethodInfo(DateTime.Now, Thread.CurrentThread, method);
            lock (_AntiSuspendDic)
            {                
                if (!_AntiSuspendDic.ContainsKey(callMethod.Thread))
                    _AntiSuspendDic.Add(callMethod.Thread, callMethod);                               
            }            
        }

        /// <summary>
        /// Does nothing if the entry is absent, for example when the watchdog has already reported
        /// and removed it.
        /// </summary>
        public static void ClearTimeLabel()
        {
            lock (_AntiSuspendDic)
            {                
                if (_AntiSuspendDic.ContainsKey(Thread.CurrentThread))
                    _AntiSuspendDic.Remove(Thread.CurrentThread);
            }
        }

        ~AntiSuspendBot()
        {
            Stop();
            _WatchdogTimer.Dispose();
        }

        /// <summary>
        /// Copies the entry into event args, so subscribers never receive the shared CallMethodInfo
        /// that the dictionary held.
        /// </summary>
        private static void OnWatchdogFireHandler(CallMethodInfo fireMethod)
        {
            try
            {
                if (OnWatchdogFire != null)
                    OnWatchdogFire(null, new AntiSuspendBotEventArgs(fireMethod.StartupTime, fireMethod.ExecuteTime, fireMethod.Thread, fireMethod.Method));
            }
            catch (Exception ex)
            {
                Log.WriteError("Delegate error: " + ex);
            }
        }

        private static void _WatchdogTimerCallback(object sender, ElapsedEventArgs e)
        {
            // The work is two-phase: the overdue entries are gathered under the lock, and
            // subscribers are called after it is released, so a slow handler does not block
            // threads that are registering or clearing entries.
            List<CallMethodInfo> fireMethodList = new List<CallMethodInfo>();

            lock (_AntiSuspendDic)
            {
                foreach (CallMethodInfo el in _AntiSuspendDic.Values)
                {
                    // Example: a call starts at 10:00:00 with a five-minute limit and the timer
                    // ticks at 10:05:20. The run time of 5:20 exceeds 5:00, so the entry fires
                    // with ExecuteTime 5:20. A run time of exactly 5:00 does not fire, because the
                    // comparison is strict.
                    TimeSpan executeTime = DateTime.Now - el.StartupTime;
                    if (executeTime > CallMethodTimeout) //если общее время выполнения более CallMethodTimeout минуты                    
                    {
                        el.ExecuteTime = executeTime;
                        fireMethodList.Add(el); //Запомнить этот поток
                    }
                }

                // The entries are removed in a second loop because changing a Dictionary while
                // enumerating it throws.
                foreach (CallMethodInfo el in fireMethodList)                
                {
                    _AntiSuspendDic.Remove(el.Thread); // Исключить поток из будущих рассмотрений
                }                    
            }

            foreach (CallMethodInfo cl in fireMethodList)
            {
                // Rechecked for each entry, so a Stop during the tick suppresses the remaining
                // events. The entries are still removed.
                if (State == STATE.WORK)
                    OnWatchdogFireHandler(cl); //Вызвать событие о том, что этот поток завис                    
            }
        }
    }
}
