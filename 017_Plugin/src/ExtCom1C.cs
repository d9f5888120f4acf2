using System;
using System.Collections.Generic;
using Lib;
using Json;
using System.Threading;
using ExtSystems;

// Внешняя компонента для работы с 1С

namespace Plugin
{		
	public class ExtCom1C : ISBISService
	{
        #region Периодические задачи.
        //Переодическа задача на проверку таймаутов у активных сессий
        private const int DueTimeInMilSecBeforeStartCheck = 1000; // Интервал до первой проверки
        private const int CheckPeriodInMilSec = 10000; // Интервал между проверками

        private Timer checker;

        //Внутренние переменные
        private bool isDisposed;

        private ExtSystems.Checker1C checker_1C { get; set; }

        private object lockObject = new object();
        #endregion
               

        Dictionary<string, ISBISPlugin> dictConnection = new Dictionary<string, ISBISPlugin>();

        #region Конструкторы - деструкторы - dispose.

        public ExtCom1C(JsonObject Params)
		{
            const int DueMinutes = 60;
            
            // Both the first tick and the period are 60 * 60 * 1000 = 3,600,000 ms, so no check
            // runs during the first hour.
            checker = new Timer(_InputTimerCallback, this,
                            DueMinutes * 60 * 1000,
                            DueMinutes * 60 * 1000);            

            checker_1C = new Checker1C(Params);
		}

        /// <summary>
        /// The Timer calls this on a thread-pool thread, not on the caller's thread.
        /// </summary>
        public void _InputTimerCallback(Object stateInfo)
        {
            Console.WriteLine("ExtComServiceTimer say 'Hi'");
            CheckTimeout();
        }

        public ISBISPlugin getConnection(JsonObject param)
        {
            // A session is keyed only by its "id". A repeated id returns the stored connection
            // even when "type" differs.
            string IdMonitor = param["id"].ToString();

            lock (lockObject)
            {

            //Если пришла команда на запуск новой сессии возвращает существующий экземпляр
            if (dictConnection.ContainsKey(IdMonitor))
            {
                return dictConnection[IdMonitor];
            }
            else //если это первая сессия.
            {
                string type = ((JsonString)param["type"]).Value;

                switch (type)
                {
                    case "IntEngineCom1S82":
                        Com1C_8_2 pObj82 = new Com1C_8_2(param);
                        this.RegisterInnerISBISObject(pObj82);
                        dictConnection.Add(IdMonitor, pObj82);                        
                        return dictConnection[IdMonitor];

                    case "IntEngineCom1S83":
                        Com1C_8_3 pObj83 = new Com1C_8_3(param);
                        dictConnection.Add(IdMonitor, pObj83);
                        this.RegisterInnerISBISObject(pObj83);
                        return dictConnection[IdMonitor];
                }

                // An unknown type throws, and nothing is added to the dictionary.
                throw new PluginException(String.Format("Вызываемая система не поддерживается ({0})", type), "");
            }
            }
        }

        ~ExtCom1C()
        {
            // The finalizer path skips session cleanup and only disposes checker_1C.
            Dispose(false);
        }

        public void Dispose()
        {
            //Отпускаем управляемые ресурсы.
            Dispose(true);
            //Говорим сборщику мусора чтобы он забрал нас из списка Finalizae
            GC.SuppressFinalize(this);
        }

        //Dispose(bool disposing) выполняется в двух сценариях.
        //Во-первых, когда disposing равно true, метод был вызван напрямую или косвенно пользовательским
        //кодом. Управляемые и неуправляемые ресурсы могут быть освобождены.
        //Во-вторых, когда disposing равно false, метод был вызван средой выполнения из 
        //деструктора, и вы не должны ссылаться на другие объекты. Могут быть освобождены только
        //неуправляемые ресурсы. 
        protected virtual void Dispose(bool disposing)
        {
            try
            {
                // A second Dispose call does nothing once the flag is set.
                if (isDisposed)
                    return;

                if (disposing)
                {
                    // Освобождаем управляемые ресурсы
                    // Убираем все старые сессии
                    isDisposed = true;
                    CheckTimeout();
                }

                // Освобождаем неуправляемые ресурсы
                if (checker_1C != null)
                {
                    checker_1C.Dispose();
                }

                isDisposed = true;
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed. If one occurs before isDisposed is set, a later
                // Dispose call runs the whole sequence again.
                Log.WriteError("extCom1C.Dispose: " + ex.ToString());
            }
        }
        #endregion

        /// <summary>
        /// Убираем все старые сессии
        /// </summary>
        private void CheckTimeout()
        {
            lock (lockObject)
            {
            // Copy the keys first, because removing from a Dictionary while enumerating it throws
            // InvalidOperationException.
            var keyLst = new List<string>(dictConnection.Keys);
            foreach (var key in keyLst)
            {
                // Only entries that implement IExtSystems can expire; any other connection stays
                // in the dictionary.
                if (dictConnection[key] is IExtSystems)
                {
                    IExtSystems sys = (IExtSystems)dictConnection[key];
                    // When isDisposed is true, every session is released whether or not it has
                    // timed out.
                    if (sys.itsTimeToDispose() || isDisposed)
                    {
                        ((IDisposable)sys).Dispose();
                        dictConnection.Remove(key);
                    }
                }
            }
            }
        }
    }
}
