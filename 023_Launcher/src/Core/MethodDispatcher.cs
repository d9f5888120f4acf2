using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Lib;
using Plugin;

namespace Launcher.Core
{
	/// <summary>
	/// Queues method calls and runs them on a bounded set of STA worker threads. Each worker owns a
	/// ManualResetEvent: set means it is busy or has been woken, reset means it is idle and
	/// waiting. Stop clears the queue, interrupts the workers and raises Stopped once every worker
	/// thread has ended.
	/// </summary>
	public class MethodDispatcher
	{
		// Default number of concurrent working threads
		public const Int32 DEFAULT_MAX_THREADS = 1;
		/// <summary>
		/// Limit used for plugins declared as multi-threaded, in place of DEFAULT_MAX_THREADS.
		/// </summary>
		public const Int32 MTA_MAX_THREADS = 20;
        /// <summary>
        /// StartMethod rejects a call with MAX_MESSAGE_QUEUE_SIZE_REACHED once 20 calls are
        /// waiting. Calls already taken by a worker are not counted.
        /// </summary>
        private static Int32 MAX_MESSAGE_QUEUE_SIZE = 20;

		#region Delegates declarations

		public delegate void MethodCallback( MethodParameters parameters );
		public delegate void RaiseEventHandler( RequestInfo requestInfo, String eventName, Object[] data );
        public delegate void ProcessExceptionHandler(Exception e, RequestInfo requestInfo);

		#endregion

        public event EventHandler Stopped;

        /// <summary>
        /// Period in milliseconds at which _StoppingCallback looks for finished threads after Stop.
        /// </summary>
        private static Int32 STOPPING_TIMER_INTERVAL = 500; //интервал таймера для монитора процесса остановки потоков

        #region Private members declaration

		private Int32 _MaxThreads;		// Max number of concurrent working threads
		private MethodCallback _Callback;		// Method callback delegate
		private System.Threading.Timer _StoppingTimer;		// Таймер для ожидания изменения состояния потоков
        private Boolean _Stopped;		// Останавливает диспетчер
        private Boolean _StoppedFired;		// Флаг для процесса остановки
        private Queue<MethodParameters> _Parameters = new Queue<MethodParameters>();		// Параметры запросов
        private Dictionary<Thread, ThreadParameters> _Threads = new Dictionary<Thread, ThreadParameters>();		// HashTable of threads
        private MethodParameters _LastParameters;		// Параметры последнего добавленного в очередь запроса
        /// <summary>
        /// Set when a call had to wait because every thread was taken, so workers send
        /// "messageDequeued" until the queue drains.
        /// </summary>
        private Boolean _Queued;		// Флаг необходимости уведомить внешних слушателей об изменении размера очереди

        public RaiseEventHandler RaiseEvent;        
        public ProcessExceptionHandler ProcessException;

		#endregion

		#region Constructors and destructors
		public MethodDispatcher( MethodCallback callback)
		{
            try
            {
                _MaxThreads = DEFAULT_MAX_THREADS;
                // The empty handlers let Stopped and RaiseEvent be invoked without a null check
                // before anyone subscribes.
                Stopped += terminator;
                RaiseEvent += terminator;
                // Default handler only logs. The owner adds its own handlers, and every subscribed
                // handler runs.
                ProcessException += (e, requestInfo) =>
                {
                    Log.WriteError("Exception " + e);
                };
                _Callback = callback;
                // The timer is created without a due time, so it does not fire until Stop arms it.
                _StoppingTimer = new Timer(_StoppingCallback);
            }
            catch (Exception ex)
            {                
                Log.WriteError("Exception " + ex);
            }
		}

		/// <summary>
		/// Threads host destructor
		/// </summary>
		~MethodDispatcher()
		{
			// Close thread pool
			Stop();

			// Close stopping timer
			_StoppingTimer.Dispose();
		}

        private void terminator(object sender, EventArgs e)
        {            
        }

        private void terminator(RequestInfo requestInfo, String eventName, Object[] data)
        {
        }
        #endregion

        #region Methods

        /// <summary>
        /// Расчет максимального количества одновременно активных потоков
        /// </summary>
        /// <param name="max_threads">Максимальное количество активных потоков</param>
        public void SetMaxThreads(Int32 max_threads)
        {
            // Max number of threads must not be less then 1
            if (max_threads > 0)
            {
                // Number of threads must not be less then currently running ones
                if (max_threads >= _Threads.Count)
                {
                    // Only raises the limit for later thread creation. Threads that already exist
                    // are kept.
                    _MaxThreads = max_threads;
                }
                else
                {
                    // _Threads.Count includes idle workers, because threads are only removed after
                    // Stop.
                    throw new ArgumentException("Unable to set number of threads less then currently running");
                }
            }
            else
            {
                throw new ArgumentOutOfRangeException ( "max_threads", "Number of threads must be greater then zero" );
            }
        }

        /// <summary>
        /// Возвращает состояние загруженности пула потоков
        /// </summary>
        /// <returns>boolean</returns>
        public Boolean Busy()
        {
            // Busy means some worker's event is signalled or some call is still waiting. Waiting
            // with a zero timeout only reads the state.
            lock (((System.Collections.ICollection)_Threads).SyncRoot)
            {
                //смотрем, что нет активных потоков
                foreach (Thread t in _Threads.Keys)
                {
                    // A worker that has just been woken counts as busy here even before it
                    // dequeues.
                    ManualResetEvent e = _Threads[t].Active;
                    if (e.WaitOne(0))
                    {
                        return true;
                    }
                }
            }
            lock (((System.Collections.ICollection)_Parameters).SyncRoot)
            {
                //и что очередь обработки сообщений пуста
                if (_Parameters.Count > 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Возвращает состояние загруженности пула потоков c учетом внешних методов, для проверки: идет обработка внешних запросов?
        /// </summary>
        /// <param name="lastCallTimeLabel">Out параметр, в котором возвращается время последнего внешнего вызова
        /// Если внешних вызовов не было, возвращается null.</param>
        /// <returns>Идет обработка внешних запросов?</returns>
        public Boolean BusyExternal(out DateTime lastCallTimeLabel)
        {
            
            // The time label is read before the locks, so it is returned whether or not the method
            // reports busy.
            lastCallTimeLabel = TimeLabel.GetTimeLabel();
            lock (((System.Collections.ICollection)_Threads).SyncRoot)
            {
                //смотрем, что нет активных потоков
                foreach (Thread t in _Threads.Keys)
                {
                    ManualResetEvent e = _Threads[t].Active;
                    //берем первый попавшийся поток с параметрами не TORVOVIA
                    if (e.WaitOne(0) && _Threads[t].Parameters.Info.OwnerInfo.Type == ExtensionOwnerType.OwnerTypeSocket)
                    {
                        return true;
                    }
                }
            }
            lock (((System.Collections.ICollection)_Parameters).SyncRoot)
            {
                //и что очередь обработки сообщений пуста
                foreach (MethodParameters p in _Parameters)
                {
                    //берем первый попавшийся параметр с не TORVOVIA
                    if (p.Info.OwnerInfo.Type == ExtensionOwnerType.OwnerTypeSocket)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Отправляет сигнал останова всем активным потокам
        /// </summary>
        public void Stop()
        {
            try
            {
                if (!_Stopped)
                {
                    // Set before the queue is cleared, so StartMethod and the worker loops stop
                    // taking new work.
                    _Stopped = true;

                    //очищаем очередь методов к обработке
                    lock (((System.Collections.ICollection)_Parameters).SyncRoot)
                    {
                        _Parameters.Clear();
                    }

                    //перебираем все известные потоки
                    lock (((System.Collections.ICollection)_Threads).SyncRoot)
                    {
                        foreach (Thread t in _Threads.Keys)
                        {
                            try
                            {
                                //прерываем ожидание потока
                                t.Interrupt();
                            }
                            catch
                            {
                            }
                        }
                    }
                    // Polls until all worker threads have ended. Stopped is raised from the timer
                    // callback, not from this call.
                    _StoppingTimer.Change(STOPPING_TIMER_INTERVAL, STOPPING_TIMER_INTERVAL);
                }
            }
            catch (Exception e)
            {
                Log.WriteError("Exception " + e);
            }
        }

        /// <summary>
        /// Ставит метод в очередь на обработку
        /// </summary>
        /// <param name="parameters">Параметры метода</param>
        public void StartMethod(MethodParameters parameters)
        {
            try
            {
                // After Stop, calls are dropped without any answer.
                if (!_Stopped)
                {
                    lock (((System.Collections.ICollection)_Parameters).SyncRoot)
                    {
                        if (_Parameters.Count < MAX_MESSAGE_QUEUE_SIZE)
                        {
                            // Kept so that _TryStartMethod can name this call in its
                            // "messageEnqueued" event.
                            _LastParameters = parameters;
                            _Parameters.Enqueue(parameters);
                        }
                        else
                        {
                            throw new PluginException("Невозможно обработать сообщение. Очередь на обработку заполнена.",
                                "MAX_MESSAGE_QUEUE_SIZE_REACHED");
                        }
                    }
                    _TryStartMethod();
                }
            }
            catch (Exception e)
            {
                // Queue overflow and other errors go back to the caller as an error answer through
                // ProcessException.
                ProcessException(e, parameters.Info);
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Отслеживает процесс останова потоков
        /// </summary>
        private void _StoppingCallback(Object state)
        {
            // Runs on a timer thread, so Stopped handlers run there too.
            try
            {
                //блокируем Threads
                lock (((System.Collections.ICollection)_Threads).SyncRoot)
                {
                    // Материализуем перечень потоков
                    List<Thread> threads = new List<Thread>(_Threads.Keys);

                    //перебираем потоки и чистим завершившиеся
                    foreach (Thread thread in threads)
                    {
                        if (thread.ThreadState == System.Threading.ThreadState.Stopped)
                        {
                            _Threads.Remove(thread);
                        }
                    }

                    // _StoppedFired makes sure Stopped is raised only once, even if a later tick
                    // is already queued.
                    if (!_StoppedFired)
                    {
                        if (_Threads.Count == 0)
                        {
                            // Disarms the timer before raising Stopped, so no further ticks
                            // arrive.
                            _StoppingTimer.Change(Timeout.Infinite, Timeout.Infinite);
                            Stopped(this, new EventArgs());
                            _StoppedFired = true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteError("Exception " + e);
            }
        }

        /// <summary>
        /// Запускает метод на выполнение
        /// </summary>
        private void _TryStartMethod()
        {            
            //Если есть свободный поток, просто пробуждаем его
            lock (((System.Collections.ICollection)_Threads).SyncRoot)
            {
                foreach (Thread thread in _Threads.Keys)
                {
                    ManualResetEvent hActive = _Threads[thread].Active;
                    // An unsignalled event marks an idle worker. Setting it hands that worker the
                    // queue, and it dequeues on its own.
                    if (!hActive.WaitOne(0))
                    {
                        hActive.Set();
                        return;
                    }
                }

                lock (((System.Collections.ICollection)_Parameters).SyncRoot)
                {
                    // появились работы
                    if (_Parameters.Count > 0)
                    {
                        // Если бы можем добавить новый поток
                        if (_Threads.Count < _MaxThreads)
                        {
                            // Запускаем его!                                
                            _StartThread();
                            // The new thread's event starts signalled, so it begins dequeuing at
                            // once.
                            return;                                
                        }
                        // нет доступа к созданию потоков (достигнут лимит на количество потоков)
                        else
                        {
                            //выставляем флаг нехватки потоков
                            _Queued = true;
                        }
                    }
                }
                //если достигнут лимит на количество потоков - ставим сообщение в очередь
                if (_Queued)
                {
                    // Sent while _Queued stays set, so later calls also report "messageEnqueued"
                    // until a worker clears the flag.
                    RaiseEvent(_LastParameters.Info, "messageEnqueued", new Object[] { _LastParameters.Info.QueryID });
                }
            }
        }
        
        /// <summary>
        /// Must be called with _Threads locked and with at least one queued call, because the Peek
        /// below needs one.
        /// </summary>
        private void _StartThread()
        {
            //создаем объект ManualResetEvent для управления процессом ожидания завершения
            ManualResetEvent hActive = new ManualResetEvent(true);

            //создаем фоновый поток
            Thread thread = new Thread(new ThreadStart(delegate()
            {
                // Declared outside the loop so the catch block can report the last call taken.
                MethodParameters parameters=null;
                //главный цикл нового потока               
                while (!_Stopped)
                {
                    try
                    {
                        //блокируемся в ожидании команды на работу
                        hActive.WaitOne();
                        //блокируем объект синхронизации
                        Boolean sendEvent = false;lock (((System.Collections.ICollection)_Parameters).SyncRoot)
                        {
                            //извлекаем информацию о запросе из очереди
                            if (_Parameters.Count > 0)
                            {
                                // A worker keeps dequeuing while calls remain. It only resets its
                                // event when it finds the queue empty.
                                parameters = _Parameters.Dequeue();
                                // When the queue falls to zero, _Queued is cleared, and this last
                                // dequeue still sends "messageDequeued".
                                if (_Queued)
                                {
                                    if (_Parameters.Count == 0)
                                        _Queued = false;
                                    sendEvent = true;
                                }
                            }
                            else
                            {
                                //если все запросы уже обработаны - останавливаемся
                                hActive.Reset();
                                // Goes back to WaitOne, which now blocks until _TryStartMethod
                                // sets the event again.
                                continue;
                            }
                        }
                        // при необходимости - отсылаем сообщение об уменьшении длины очереди на выполнение запросов                            
                        if (sendEvent)
                        {
                            // Raised outside the queue lock so that event handlers do not run
                            // while it is held.
                            RaiseEvent(parameters.Info, "messageDequeued", new Object[] { parameters.Info.QueryID });
                        }

                        lock (((System.Collections.ICollection)_Threads).SyncRoot)
                        {
                            _Threads[Thread.CurrentThread].Parameters = parameters;
                        }

                        // Stores the owner in a named slot for this thread, so code in the
                        // callback can read it.
                        Thread.SetData(Thread.GetNamedDataSlot("RequestOwner"), parameters.Info.OwnerInfo.OwnerID);

                        //creating time label for this method execution
                        AntiSuspendBot.CreateTimeLabel(parameters);

                        //если все нормально, выполняем поставленную в очередь задачу
                        try
                        {
                            // Time labels let AntiSuspendBot measure how long this call has been
                            // running. The finally clears the label even when the callback throws.
                            _Callback ( parameters );
                        }
                        finally 
                        {
                            //reset time label to null
                            AntiSuspendBot.ClearTimeLabel();
                            if (parameters.Info.OwnerInfo.Type == ExtensionOwnerType.OwnerTypeSocket)
                            {
                                // Records when the last external call ended. BusyExternal returns
                                // this time.
                                TimeLabel.SetTimeLabel();
                            }
                        }
                        
                    }
                    // если нас вырвали из главного цикла (остановка потока) - выходим
                    catch (ThreadInterruptedException)
                    {
                    }
                    catch (Exception exception)
                    {
                        // parameters may still hold the previous call, or be null if this thread
                        // never dequeued one.
                        ProcessException(exception, parameters != null ? parameters.Info : null);
                    }
                }
            }));
            thread.IsBackground = true;
            // STA is needed by plugins that use COM or Windows Forms. It must be set before Start.
            thread.SetApartmentState(ApartmentState.STA);
			// start thread
			thread.Start();

            //заполняем структуру данных для потока
            ThreadParameters tp = new ThreadParameters();
            tp.Active = hActive;
            lock (((System.Collections.ICollection)_Parameters).SyncRoot)
            {
                // The new worker may have dequeued already. In that case Peek sees the next call
                // or throws on an empty queue.
                tp.Parameters = _Parameters.Peek();
            }
            //регистрируем новый поток в списке активных
            _Threads.Add(thread, tp);
        }

        #endregion
    }
}
