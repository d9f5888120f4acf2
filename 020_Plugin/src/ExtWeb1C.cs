/*
 * Keeps a cache of connections to a 1C web client, keyed by the request's id and guarded by one
 * lock. getConnection returns a cached connection, or builds a new one: setConnectionInfo probes
 * the server with a throwaway Web1CBase, reads the platform version and picks a platform object
 * for it. A timer and Dispose both run CheckTimeout, which disposes and removes idle connections.
 * During Dispose it removes every connection. The shared api field is reset and refilled under the
 * same lock, so the object getConnection registers and stores is the one just chosen.
 */
using System;
using System.Collections.Generic;
using Lib;
using Json;
using System.Threading;

namespace Plugin
{
    public class ExtWeb1C : ISBISService, IDisposable
    {
        private const int DueTimeInMilSecBeforeStartCheck = 1000;
        private const int CheckPeriodInMilSec = 10000;

        private System.Threading.Timer checker;
        private bool isDisposed;
        private IExtSystems api;
        private object lockObject = new object();

        /// <summary>
        /// сюда мы складываем всех соединения, полученные извне. соединения долгоживу, если долго уже не был запрос от клиента, то соединение отваливается
        /// </summary>
        Dictionary<string, ISBISPlugin> dictConnection = new Dictionary<string, ISBISPlugin>();

        public ExtWeb1C(JsonObject param)
        {
            // Due time and period are both 3,600,000 ms, so the first check runs one hour after
            // construction and then every hour.
            this.checker = new System.Threading.Timer(
                    new System.Threading.TimerCallback(_InputTimerCallback),
                    this, 1000 * 60 * 60 /* 1 hour */, 1000 * 60 * 60
                 );
        }

        /// <summary>
        /// таймер для проверки и возможного удаления соединений
        /// </summary>
        /// <param name="stateInfo"></param>
        public void _InputTimerCallback(object stateInfo)
        {
            Console.WriteLine("ExtWebServiceTimer say 'Hi'");
            // CheckTimeout takes the same lock, so a timer tick waits for any getConnection in
            // progress.
            CheckTimeout();
        }

        /// <summary>
        /// получаем соединение. по ключу id словаря ищем уже имеющее соединение и отдаем
        /// 
        /// если такого соединения нет, то делаем новое: анализируем + устанавливаем системную информацию (sysversion и locale) + устанавливаем настройки + регистрируем + сохраняем в словарь
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        public ISBISPlugin getConnection(JsonObject param)
        {
            lock (this.lockObject)
            {
            // The key is the text form of param["id"]; a cached id returns its existing connection
            // even if other values in param, such as url, differ.
            string id = ((IJsonType)param["id"]).ToString();

            if (dictConnection.ContainsKey(id))
            {
                return this.dictConnection[id];
            }

            //чтобы создавалась новая сессия с 1с, сбрасываем интерфейс. чтобы мы выбрали конкретные платформа/конфигурация
            this.api = null;

            // With api null this probes the server and sets api to a new platform object. If the
            // version is missing or unsupported it throws, so nothing is registered or stored.
            setConnectionInfo(param);

            //регистрируем
            Web1CBase l = (Web1CBase)api;
            RegisterInnerISBISObject(l);

            //сохраняем
            this.dictConnection.Add(id, l);

            return dictConnection[id];
            }
        }

        /// <summary>
        /// определяем версию 1с
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        public JsonObject setConnectionInfo(JsonObject param)
        {
            try
            {
                if (this.api == null)
                {
                    // This local shadows the field; it only fetches the start page to read sysver
                    // and locale.
                    Web1CBase api = new Web1CBase();
                    api.setConnectionInfo(param);
                    if (api.sysver == null)
                    {
                        throw new PluginException(String.Format("Неверно указан URL-адрес информационной базы."), "");
                    }
                    else if (api.sysver.Substring(0, 4) != "8.3.")
                    {
                        throw new PluginException(String.Format("Платформа {0} не поддерживается. Используйте 8.3.6 и выше", api.sysver), "");
                    }
                    else
                    {
                        // The text after "8.3." is split on dots, e.g. "8.3.6.2100" gives
                        // ["6","2100"] and case "6"; "8.3.10.2252" gives "10" and reaches default.
                        string[] sysver1 = api.sysver.Substring(4).Split(new Char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                        switch (sysver1[0])
                        {
                            case "6":
                                {
                                    // Minor versions 6, 7 and 8 all get the same class; the
                                    // probe's sysver and locale are copied so the chosen object
                                    // starts with them.
                                    Web1CPlatform_8_3_6_2100 api1C = new Web1CPlatform_8_3_6_2100();
                                    if (this.api == null)
                                    {
                                        this.api = api1C;
                                    }
                                    api1C.sysver = api.sysver;
                                    api1C.locale = api.locale;
                                }
                                break;
                            case "7":
                                {
                                    Web1CPlatform_8_3_6_2100 api1C = new Web1CPlatform_8_3_6_2100();
                                    if (this.api == null)
                                    {
                                        this.api = api1C;
                                    }
                                    api1C.sysver = api.sysver;
                                    api1C.locale = api.locale;
                                }
                                break;
                            case "8":
                                {
                                    Web1CPlatform_8_3_6_2100 api1C = new Web1CPlatform_8_3_6_2100();
                                    if (this.api == null)
                                    {
                                        this.api = api1C;
                                    }
                                    api1C.sysver = api.sysver;
                                    api1C.locale = api.locale;
                                }
                                break;
                            default:
                                throw new PluginException(String.Format("Платформа {0} не поддерживается. Используйте 8.3.6 и выше", api.sysver), "");
                        }
                    }
                }
                // Runs on the field whether or not a probe happened; the result carries the sysver
                // value.
                return this.api.setConnectionInfo(param);
            }
            catch (Exception e)
            {
                // Every failure, including PluginException, becomes a plain Exception with this
                // prefix and the original as inner exception.
                throw new Exception(String.Format("setConnectionInfo() -> {0}.", e.Message), e);
            }
        }

        ~ExtWeb1C()
        {
            // From the finalizer only the flag is set; cached connections are not swept.
            this.Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            try
            {
                if (this.isDisposed)
                    return;

                // Set before the sweep so CheckTimeout's isDisposed test removes every connection
                // regardless of age; a second call returns here.
                this.isDisposed = true;

                if (disposing)
                {
                    this.CheckTimeout();
                }
            }
            catch (Exception e)
            {
                // Errors are logged and not rethrown.
                Log.WriteError("extWeb1C.Dispose: " + e.ToString());
            }
        }

        private void CheckTimeout()
        {
            lock (this.lockObject)
            {
            // Keys are copied first because removing from a dictionary while enumerating it
            // throws.
            List<string> dictKey = new List<string>(this.dictConnection.Keys);
            IExtSystems api;
            foreach (string i in dictKey)
            {
                // Entries that are not IExtSystems are left in the cache.
                if (this.dictConnection[i] is IExtSystems)
                {
                    api = (IExtSystems)this.dictConnection[i];
                    // In Web1CBase this is true once minutes since LastRequestDate exceed
                    // LifetimeInMin (60), e.g. 61 minutes idle.
                    if (api.itsTimeToDispose() || this.isDisposed)
                    {
                        ((IDisposable)api).Dispose();
                        this.dictConnection.Remove(i);
                    }
                }
            }
            }
        }
    }
}
