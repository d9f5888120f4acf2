/*
 * Caches one connection per request id, creating and registering it on first use, and closes
 * expired connections. The hourly timer and Dispose both call CheckTimeout, which takes the same
 * lock as getConnection, so lookups never overlap with removals. Only IExtSystems connections are
 * closed: those that report itsTimeToDispose, or all of them once the service is disposed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Plugin;
using Lib;



namespace Plugin
{


    public class ExtSap : ISBISService
    {
        /// <summary>
        /// Keyed by the "id" value of the request parameters; access only under lockObject.
        /// </summary>
        Dictionary<string, ISBISPlugin> dictConnection = new Dictionary<string, ISBISPlugin>();
        DateTime LastRequestDate = DateTime.UtcNow;
        object lockObject = new object();

        private const Int32 DueTimeInMilSecBeforeStartCheck = 1000;
        private const Int32 CheckPeriodInMilSec = 10000;

        private Timer checker;

        private bool isDisposed = false;

        public ExtSap(Json.JsonObject Params)
        {
            // First check runs one hour after construction and then every hour.
            checker = new Timer(_InputTimerCallback, this, 1 * 60 * 60 * 1000, 1 * 60 * 60 * 1000);
        }

        public ISBISPlugin getConnection(Json.JsonObject param)
        {
            // The lookup and insert share one lock, so two threads asking for the same id get a
            // single shared connection.
            string key = param["id"].ToString();
            lock (lockObject)
            {
                if(dictConnection.ContainsKey(key))
                {
                    return dictConnection[key];
                }

                SapNetConnector3 conn = new SapNetConnector3(param);
                RegisterInnerISBISObject(conn);
                dictConnection.Add(key, conn);
                return dictConnection[key];
            }
        }

        ~ExtSap()
        {
            // The finalizer only sets the flag; it leaves the timer and the cached connections
            // alone.
            Dispose(false);
        }

        // Таймер срабатывает и проверяет таймаут жизни дочерних объектов, умерщвляет всех "неживых"
        public void _InputTimerCallback(object stateInfo)
        {
            Console.WriteLine("ExtSAPServiceTimer say 'Hi'");
            CheckTimeout();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(Boolean disposing)
        {
            try
            {
                if (isDisposed)
                    return;

                if (disposing)
                {
                    // Set before CheckTimeout so that pass closes every IExtSystems connection,
                    // whatever its own timeout.
                    isDisposed = true;
                    checker.Dispose();
                    CheckTimeout();

                }
                isDisposed = true;
            }
            catch (Exception e)
            {
                Log.WriteError(e.ToString());
            }
        }

        private void CheckTimeout()
        {
            lock (lockObject)
            {
                // Loops over a copy of the keys because removing entries while enumerating the
                // dictionary would throw.
                List<string> keys = new List<string>(dictConnection.Keys);
                foreach(string key in keys)
                {
                    if (dictConnection[key] is IExtSystems)
                    {
                        IExtSystems conn = (IExtSystems)dictConnection[key];

                        if (conn.itsTimeToDispose() || isDisposed)
                        {
                            conn.Dispose();
                            dictConnection.Remove(key);
                        }
                    }

                }
            }
        }
    }
}
