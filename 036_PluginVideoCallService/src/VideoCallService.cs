/*
 * Runs as a service plugin that keeps one MeetingServerListener per account and passes video call
 * requests from script to the Informer. account_updated creates a listener, or replaces it when
 * the session id, uuid or browser changed; account_removed closes it. Each listener is built on a
 * background thread that registers it, subscribes it to push topics through the StompService
 * extension and stores it. A listener that closes with InternalError is rebuilt from its own
 * account data. The lock on _Listeners guards both the listener and thread dictionaries. StartCall
 * and EndCall go through the JavaScriptListener, whose events are passed to callJS.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Json;
using Lib;

using System.Threading;

namespace Plugin.VideoCallService
{
    public class VideoCallService : ISBISService
    {
        /// <summary>
        /// At most one listener per account; every read and write of this map and of _Threads
        /// happens under lock(_Listeners).
        /// </summary>
        private Dictionary<AccountID, MeetingServerListener> _Listeners = new Dictionary<AccountID, MeetingServerListener>();
        // Список потоков в которых запускается обнаружение аккаунтов
        private Dictionary<AccountID, Thread> _Threads = new Dictionary<AccountID, Thread>();

        private JavaScriptListener _JSListener = new JavaScriptListener();

        public VideoCallService(JsonObject Parameters)
        {
            try { Log.WriteDebug(Json.JsonConvert.Serialize(Parameters)); }
            catch (Exception e) { Log.WriteError(e.ToString()); }
        }

        public override void Init()
        {
            Log.WriteDebug("Подписываемся на account_updated и account_removed");
            //Подписываемся на отправку сообщений на сервер
            Subscribe("account_updated", new AcceptEventHandler(OnAccountUpdated));
            Subscribe("account_removed", new AcceptEventHandler(OnAccountRemoved));

            Log.WriteDebug("Подписываемся на сообщения от JavaScriptListener-a");
            // Form results raised by the JavaScriptListener reach script through
            // OnJSListenerEvent.
            _JSListener.OnEvent += new EventHandler<JavaScriptListenerEventArgs>(OnJSListenerEvent);
        }

        public override void Shutdown()
        {
            Log.WriteDebug("Отписываемся от событий account_updated и account_removed");
            Unsubscribe("account_updated");
            Unsubscribe("account_removed");
        }

        public JsonObject StartCall(JsonObject data)
        {
            // A logging failure is ignored so the call itself still runs.
            try { Log.WriteDebug(Json.JsonConvert.Serialize(data)); }
            catch { }
            return _JSListener.StartCall(data);
        }

        public void EndCall(JsonObject data)
        {
            try { Log.WriteDebug(Json.JsonConvert.Serialize(data)); }
            catch { }
            _JSListener.EndCall(data);
        }

        /// <summary>
        /// События от JS
        /// </summary>
        private void OnJSListenerEvent(object sender, JavaScriptListenerEventArgs args)
        {
            try
            {
                Log.WriteDebug("callJS(Channel=" + args.ChannelName + ", Event=" + args.EventName + ")");
                // Passes the channel name, event name and argument array unchanged to the script
                // side.
                this.callJS(args.ChannelName, args.EventName, args.Data);
            }
            catch (Exception e) { Lib.Log.WriteError(e.ToString()); };
        }

        /// <summary>
        /// Обработчик события account_updated
        /// </summary>
        private void OnAccountUpdated(JsonObject data)
        {
            try
            {
                Log.WriteDebug(Json.JsonConvert.Serialize(data));
                // The payload must hold AccountID, Sid, Uuid and Options.BrowserType; a missing
                // key or wrong type throws and is only logged, and the account is left as it was.
                AccountID AccountId = AccountID.Parse(((JsonString)data["AccountID"]).Value);

                string Sid = (string)(JsonString)data["Sid"];
                string Uuid = (string)(JsonString)data["Uuid"];
                string Browser = (string)(JsonString)((JsonObject)data["Options"])["BrowserType"];

                // Any account whose domain contains this fixed substring is skipped before a
                // listener is created.
                if (AccountId.Domain.IndexOf("online.vendor.example") >= 0)
                {
                    Log.WriteDebug("Domain=" + AccountId.Domain + ". Не обрабатываем данный домен");
                    return; // На этом домене фоновый обмен высылает запросы без авторизации
                }

                UpdateAccount(AccountId, Sid, Uuid, Browser);
            }
            catch (Exception e) { Lib.Log.WriteError(e.ToString()); }
        }

        /// <summary>
        /// Обработчик события account_removed
        /// </summary>
        private void OnAccountRemoved(JsonObject data)
        {
            try
            {
                Log.WriteDebug(Json.JsonConvert.Serialize(data));
                AccountID AccountId = Lib.AccountID.Parse(((Json.JsonString)data["AccountID"]).Value);
                Log.WriteDebug("AccountId=" + AccountId);

                RemoveListener(AccountId);
            }
            catch (Exception e) { Lib.Log.WriteError(e.ToString()); }
        }

        /// <summary>
        /// Удалить слушатель из списка слушателей
        /// </summary>
        private void RemoveListener(AccountID AccountId)
        {
            // Closes and forgets the account's listener, then stops its creation thread, all under
            // the lock. A creation thread still blocked waiting for this lock is woken by
            // Interrupt with ThreadInterruptedException, caught inside AddListener's thread. Join
            // waits at most five seconds; a thread that already finished returns at once.
            Log.WriteDebug("AccountId=" + AccountId);
            lock (_Listeners)
            {
                try
                {              
                    //Останавливаем старый listener
                    if (_Listeners.ContainsKey(AccountId))
                    {
                        Log.WriteDebug("Удаляем слушатель с AccountId=" + AccountId);
                        _Listeners[AccountId].Close();
                        _Listeners.Remove(AccountId);
                    }
                    //Останавливаем старый поток, если он создавался
                    if (_Threads.ContainsKey(AccountId))
                    {
                        Log.WriteDebug("Удаляем поток слушателя с AccountId=" + AccountId);
                        _Threads[AccountId].Interrupt();
                        _Threads[AccountId].Join(5 * 1000);
                        _Threads.Remove(AccountId);
                    }
                }
                catch (Exception e) { Log.WriteError(e.ToString()); }
            }
        }

        /// <summary>
        /// Удалить слушатель из списка слушателей
        /// </summary>
        private void RemoveListener(MeetingServerListener listener)
        {
            try
            {
                // Removes by AccountId, so it removes whatever listener is stored for that account
                // at the time.
                RemoveListener(listener.AccountId);
            }
            catch (Exception e) { Log.WriteError(e.ToString()); }
        }

        /// <summary>
        /// Обработчик события account_updated или account_new
        /// </summary>
        private void UpdateAccount(AccountID AccountId, string Sid, string Uuid, string Browser)
        {
            try
            {
                Log.WriteDebug("AccountId=" + AccountId + ", Sid=" + (Sid == null ? "null" : "***") + ", Uuid=" + Uuid + ", Browser=" + Browser);
                // An invalid account id or an empty Sid or Uuid ends the update without touching
                // any existing listener.
                if (!AccountId.IsValid() || Sid == null || Uuid == null || Sid.Length <= 0 || Uuid.Length <= 0)
                {
                    Log.WriteDebug("VideoCallService UpdateAccount. Неверные аргументы. Return");
                    return;
                }

                // Если уже есть listner для такого аккаунта
                MeetingServerListener oldListener;
                // The lock is released after this lookup, so two updates that arrive close together can
                // both reach AddListener for the same account.
                bool found;
                lock (_Listeners)
                {
                    found = _Listeners.TryGetValue(AccountId, out oldListener);
                }
                if (found)
                {
                    // И поменялся Sid или Гуид или браузер
                    if (!oldListener.Sid.Equals(Sid) || !oldListener.Uuid.Equals(Uuid) || !oldListener.Browser.Equals(Browser))
                    {
                        //Останавливаем старый listener
                        Log.WriteDebug("У слушателя с AccountId=" + AccountId + " изменились данные. Закрываем подключение");
                        RemoveListener(oldListener);
                        //Перезапускаем обновление аккаунта
                        UpdateAccount(AccountId, Sid, Uuid, Browser);
                    }
                    Log.WriteDebug("Слушатель с AccountId=" + AccountId + " уже существует");
                }
                else
                {
                    Log.WriteDebug("AccountId=" + AccountId + ". Создаем новый MeetingServerListener");
                    AddListener(AccountId, Sid, Uuid, Browser);
                }
            }
            catch (Exception e) { Log.WriteError("AccountId=" + AccountId + "\n" + e); }
        }

        /// <summary>
        /// Обработчик срабатывания события закрытия листнера
        /// </summary>
        private void OnListenerClose(object sender, WebRtcListenerCloseEventArgs args)
        {
            try
            {
                Log.WriteDebug(args.reason.ToString());
                MeetingServerListener listener = (MeetingServerListener)sender;
                AccountID AccountId = listener.AccountId;
                string Sid = listener.Sid;
                string Uuid = listener.Uuid;
                string Browser = listener.Browser;
                //Удаляем закрывшийся слушатель
                Log.WriteDebug("Удаляем упавший слушатель");
                RemoveListener(listener);

                // Only InternalError brings the listener back; for other reasons the account stays
                // without one until the next account_updated. The values read above keep the
                // rebuild independent of the removed instance.
                if (args.reason == MeetingServerListener.CloseReason.InternalError)
                {
                    Log.WriteDebug("Поднимаем упавший слушатель");
                    UpdateAccount(AccountId, Sid, Uuid, Browser);
                }
            }
            catch (Exception e) { Log.WriteError(e.ToString());};
        }

        /// <summary>
        /// Добавить уведомлятель о встречах
        /// </summary>
        private void AddListener(AccountID AccountId, string Sid, string Uuid, string Browser)
        {
            try { Log.WriteDebug("AccountId=" + AccountId + ", Sid=" + (Sid == null ? "null" : "***") + ", Uuid=" + Uuid + ", Browser=" + Browser); }
            catch {}

            // The whole creation runs under lock(_Listeners), including the StompService call, so
            // RemoveListener and other creations wait for it to finish.
            Thread thread = new Thread(() =>
            {
                    MeetingServerListener listener;
                    try
                    {
                    lock (_Listeners)
                    {
                        try
                        {
                            
                             Log.WriteDebug("Создаем MeetingServerListener");
                             listener = new MeetingServerListener(AccountId, Sid, Uuid, Browser);

                             Log.WriteDebug("Регистрируем слушатель как InnerTORVOVIAObject");
                             this.RegisterInnerISBISObject(listener);

                             // Добавляем подписку на push от аккаунта
                             TORVOVIAObject thread_socket = null;
                             try
                             {
                                 Log.WriteDebug("Запрашиваем расширение StompService версии 1.0.0.0");
                                 thread_socket = this.GetExtension("StompService", "1.0.0.0", new JsonObject());
                                 Log.WriteDebug("Расширение StompService получено. Подписываемся на события videocall.common и notificatorvideoconf");
                                 // Subscribes the account and Sid to three push topics and passes
                                 // the listener's objectID with them.
                                 CallExtensionMethod(thread_socket, "MultipleSubscribe", new object[] { AccountId, Sid, new string[] { "videocall.common", "notificatorvideoconf", "notificationcenter.new" }, listener.objectID });
                             }
                             catch (Exception e) { Log.WriteError(e.ToString()); }
                             finally
                             {
                                 // The extension is released in finally whether or not the
                                 // subscribe call succeeded; the listener is stored even when
                                 // subscribing failed.
                                 if (thread_socket != null)
                                 {
                                    Log.WriteDebug("Освобождаем расширение StompService");
                                    this.ReleaseExtension(thread_socket);
                                }
                             }

                            Log.WriteDebug("Сохраняем созданного слушателя в массив слушателей");   
                            // Dictionary.Add throws if the account already has a listener; the
                            // error is logged, and this new listener is not stored and gets no
                            // Closed handler.
                            _Listeners.Add(AccountId, listener);
                            // The Closed handler is attached only after the listener is stored, so
                            // OnListenerClose can find it by account.
                            listener.Closed += new EventHandler<WebRtcListenerCloseEventArgs>(OnListenerClose);
                           
                        }
                        catch (Exception e) { Log.WriteError(e.ToString()); }
                    }
                    }
                    catch (ThreadInterruptedException) { Log.WriteDebug("Поток создания MeetingServerListener-a прерван"); }
                });
                
                // A background thread does not keep the process alive at exit.
                thread.IsBackground = true;
                thread.Name = "MeetingServerListener";
                // This write to _Threads happens under the lock and replaces any creation
                // thread already recorded for this account.
                lock (_Listeners)
                {
                    _Threads[AccountId] = thread;
                }
                Log.WriteDebug("Стартуем поток создания MeetingServerListener-a");
                // The thread starts only after it is recorded, so RemoveListener can find and
                // interrupt it from this point on.
                thread.Start();
        }
    }
}
