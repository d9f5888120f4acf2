using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.Remoting;
using System.Security.Permissions;
using System.Threading;
using System.Windows.Forms;
using Json;
using Lib;
using Lib.IPC;
using Plugin;

namespace Launcher.Core
{
    /// <summary>
    /// Окружение для расширения
    /// </summary>
    public class WebEnvironment : MarshalByRefObject, IDisposable
    {
        /// <summary>
        /// Hosts one plugin instance. Derives from MarshalByRefObject so the service can call it
        /// through Remoting, and it relays the plugin's requests and events to the service over
        /// IPC.
        /// </summary>
        private MethodDispatcher _Dispatcher;
        private IPCClient _IPCClient;
        /// <summary>
        /// Minutes a single call may run before the watchdog restarts the program. ReloadSettings
        /// overwrites this value.
        /// </summary>
        private Int32 _HungupTimeout = 30; //время в минутах, в течение которого метод активности может выполняться

        public WebEnvironment()
        {
            _Dispatcher = new MethodDispatcher(_StartMethod);
            //делегат для обработки внешнего исключения
            _Dispatcher.ProcessException += (e, requestInfo) =>
            {
                _ProcessException(e, requestInfo);
            };
            
            _IPCClient = new IPCClient();
            //по умолчанию	 загружаем настройки
            ReloadSettings();

            //делегат, который получает из плагина экземпляр внутреннего объекта
            ISBISPlugin.Register += (torvoviaObj, owner) =>
            {
                //сохраняем его в глобально доступной области
                GlobalScopeOfVariables.Instance.SetMethodCaller(torvoviaObj, owner);
            };

            //делегат, который ждет ответа от сервера и возвращает результат
            ISBISPlugin.Request += (RequestInfo requestInfo, RequestSchema requestData) =>
            {
                // Blocks the plugin's worker thread for up to 60 seconds. ReceiveAnswer sets the
                // event when the service replies.
                AutoResetEvent evnt = new AutoResetEvent(false);
                //складываем евент в список ожидания ответов
                SyncRequestAssistant.PutEvent(requestInfo.QueryID, evnt);
                //отправляем запрос
                _IPCClient.Post("ExtensionRequest", Json.JsonConvert.Serialize(requestInfo, false), Json.JsonConvert.Serialize(requestData, false));
                // Из финализатора выгружаемого расширения (освобождение вложенных плагинов) ответ
                // прийти не может: расширения уже нет среди загруженных.
                if (AppDomain.CurrentDomain.IsFinalizingForUnload())
                {
                    SyncRequestAssistant.RemoveRecord(requestInfo.QueryID);
                    return null;
                }
                //ждем ответ
                if (evnt.WaitOne(60000))
                {
                    // A stored error text takes priority over any stored result.
                    if (SyncRequestAssistant.GetErrorText(requestInfo.QueryID) == null)
                    {
                        //если сервер ответил успешно, возвращаем результат
                        String queryResult = SyncRequestAssistant.GetResult(requestInfo.QueryID);
                        //удаляем информацию о запросе
                        SyncRequestAssistant.RemoveRecord(requestInfo.QueryID);
                        return queryResult;
                    }
                    else
                    {//если в ответе была ошибка - вылетаем с сообщением об ошибке
                        TorvoviaException ex = new TorvoviaException(SyncRequestAssistant.GetErrorText(requestInfo.QueryID),
                                                            SyncRequestAssistant.GetErrorType(requestInfo.QueryID));
                        //удаляем информацию о запросе
                        SyncRequestAssistant.RemoveRecord(requestInfo.QueryID);
                        throw ex;
                    }
                }
                //если сервер не ответил за 60 секунд, выплевываем ошибку
                else
                {
                    //удаляем информацию о запросе
                    SyncRequestAssistant.RemoveRecord(requestInfo.QueryID);
                    // The record is removed on timeout. A reply that arrives later creates a new
                    // record that is never removed, and GetEvent on it returns null.
                    throw new TorvoviaException("Не удалось получить ответ за разумное время (60 секунд)","NO_RESPONSE_TIMEOUT");
                }
            };

            //делегат, который передает запрос на выполнение активности
            ISBISPlugin.Raise += (objectId, eventType, eventInfo, targets) =>
            {
                List<String> args = new List<string>();
                args.Add(objectId);
                args.Add(eventType);
                args.Add(Json.JsonConvert.Serialize(eventInfo, false));
                args.AddRange(targets);                
                _IPCClient.Post("ExtensionRaiseEvent", args.ToArray());
            };

            //делегат, который передает запрос на подписку на систему обмена сообщениями
            ISBISPlugin.SubscribeEvent += (eventType, objId) =>
            {
                _IPCClient.Post("Subscribe", eventType, objId);
            };

            //делегат, который передает запрос на отписку от системы обмена
            ISBISPlugin.UnsubscribeEvent += (eventType, objId) =>
            {
                _IPCClient.Post("Unsubscribe", eventType, objId);
            };

            //делегат, который передает запрос на получение параметров
            ISBISPlugin.RequestSettings += name =>
            {
                return _IPCClient.Get("GetSettings", name);
            };

            //делегат, который передает запрос на отправку параметров
            ISBISPlugin.SendSettings += (name, settings) =>
            {
                _IPCClient.Post("SetSettings", name, settings);
            };
        }

        //Обнаруживает сообщение, разбирает его и кладет в SyncRequestAssistant
        public void ReceiveAnswer(String queryId, String answer)
        {
            try
            {
                // Replies without a query id are ignored.
                if (String.IsNullOrEmpty(queryId)) { return; }
                //если сервер вернул ошибку
                if (answer.Contains("\"type\":\"error\""))
                {
                    JsonObject response = Json.JsonConvert.Deserialize<JsonObject>(answer);
                    if (response.ContainsKey("answer"))
                    {
                        JsonObject ans = (JsonObject)response["answer"];
                        if (ans.ContainsKey("error") && ans.ContainsKey("errorType"))
                        {
                            //кладем текст ошибки
                            String errorText = ((JsonString)ans["error"]).Value;
                            String errorType = ((JsonString)ans["errorType"]).Value;
                            SyncRequestAssistant.PutError(queryId, errorText, errorType);
                            //извещаем клиента об успешном получении ответа
                            SyncRequestAssistant.GetEvent(queryId).Set();
                            return;
                        }
                    }
                }
                //в остальных случаях - просто складываем результат
                SyncRequestAssistant.PutResult(queryId, answer);
                //извещаем клиента об успешном получении ответа
                SyncRequestAssistant.GetEvent(queryId).Set();

            }
            catch (Exception e)
            {
                Log.WriteError("Exception " + e);                
            }
        }

        /// <summary>
        /// Создание модуля
        /// </summary>
        /// <param name="extensionPath">Путь к сборке модуля</param>
        /// <param name="extension">Метаданные модуля</param>
        /// <param name="parameters">Входные параметры модуля</param>
        /// <returns>PluginId</returns>
        public Guid GetExtension(String extensionPath, ExtensionInfo extension, JsonObject parameters)
        {            
            try
            {            
                //Конструируем модуль
                ISBISPlugin plugin = _GetPlugin(extensionPath, extension, parameters);

                //очищаем глобальный обработчик с привязкой к потоку
                GlobalScopeOfVariables.Instance.SetMethodCaller(plugin, "");

                //запускаем "сторожа"
                AntiSuspendBot.Start(_HungupTimeout);                                                
                // A hung call starts a new copy of this program. The handler itself does not end
                // the current process.
                AntiSuspendBot.OnWatchdogFire += delegate(object sender, AntiSuspendBotEventArgs e) {
                    MethodParameters mParams = e.Method as MethodParameters;
                    Log.WriteError(String.Format("Метод {0} (queryID {1}, сборка {2}, путь {3}, старт {4:yyyy-MM-dd HH:mm:ss.fff}) выполняется более {5} минут ({6}), программа будет перезапущена.", 
                        mParams.Method, String.IsNullOrEmpty(mParams.Info.QueryID)?"null":mParams.Info.QueryID,
                        plugin.GetType().Module.Assembly.FullName,
                        plugin.GetType().Module.Assembly.Location,
                        e.StartupTime, AntiSuspendBot.CallMethodTimeout.Minutes, e.ExecuteTime)
                       );                                                            
                    AntiSuspendBot.Stop();

                    Process.Start(Application.ExecutablePath);
                };

                //если расширение работает в мультипоточном режиме
                if (extension.MetaInfo.ThreadingMode == ExtensionThreadingMode.MultiThread)
                {
                    // Must run before any call is dispatched, because SetMaxThreads refuses a
                    // value below the current thread count.
                    _Dispatcher.SetMaxThreads(MethodDispatcher.MTA_MAX_THREADS);
                }
                // Queue events are sent as plugin events to the requesting owner only.
                _Dispatcher.RaiseEvent += (requestInfo, eventName, data) =>
                {
                    plugin.RaiseEvent("pluginsQueueEvents", eventName, data, new String[] { requestInfo.OwnerInfo.OwnerID });
                };
                Log.WriteDebug(String.Format("PluginManager: plugin {0} version {1} instance created {2}", extension.Name, extension.Version, plugin.objectID));
                //возвращаем идентификатор созданного плагина
                return new Guid(plugin.objectID);
            }
            catch (TargetInvocationException ex)
            {
                // Plugin constructor errors arrive wrapped by Activator. TorvoviaException is
                // passed on unwrapped, and any other error becomes a PluginException with no type.
                if (ex.InnerException is TorvoviaException)
                {
                    throw ex.InnerException as TorvoviaException;
                }
                Exception tE = ex.GetBaseException();
                Log.WriteWarning("Exception: " + tE);
                throw new PluginException(tE.Message, "");
            }
        }

        /// <summary>
        /// Возвращает метаданные по модулю
        /// </summary>
        /// <param name="objId">идентификатор модуля</param>
        /// <returns>метаданные</returns>
        public String GetExtensionDescription(Guid objId) 
        {
            //извлекаем объект-обертку	из зарегистрированного объекта
            MethodCaller caller = GlobalScopeOfVariables.Instance.GetMethodCaller(objId.ToString());
            
            //возвращаем метаданные модуля
            return JsonConvert.SerializeWithMetaInf(caller.obj, false);
        }

        /// <summary>
        /// Проверяет наличие инстанса расширения
        /// </summary>
        /// <param name="objId"></param>
        /// <returns></returns>
        public Boolean ContainsInnerISBISObject(Guid objId)
        {
            return GlobalScopeOfVariables.Instance.ContainsMethodCaller(objId.ToString());
        }

        /// <summary>
        /// Обрабатывает запросы из "Входящие" для модуля
        /// </summary>
        /// <param name="serialized_parameters">Сериализованные параметры</param>
        public void StartMethod(String serialized_parameters)
        {
            // Logs the full raw message, including any arguments it carries.
            Log.WriteDebug("Message \"" + serialized_parameters + "\" ");
            MethodParameters mParams = null;
            try
            {
                mParams = JsonConvert.Deserialize<MethodParameters>(serialized_parameters);
            }
            catch (Exception ex)
            {
                Log.WriteError("Не удалось разобрать входящее сообщение \"" + serialized_parameters + "\" " + ex);
                // A message that cannot be parsed is dropped without an answer, because its query
                // id is unknown.
                return;
            }
            //отправляем диспетчеру запрос на обработку
            _Dispatcher.StartMethod(mParams);
        }

        /// <summary>
        /// Проверяет занятость расширения
        /// </summary>
        /// <returns>используется/не используется</returns>
        public Boolean IsBusy() 
        {
            return _Dispatcher.Busy();
        }

        /// <summary>
        /// Проверяет занятость расширения внешиними запросами
        /// </summary>
        /// <param name="lastCallTimeLabel">Out параметр, время последнего вызова</param>
        /// <returns>используется/не используется</returns>
        public Boolean IsBusyExternal(out DateTime lastCallTimeLabel)
        {
            return _Dispatcher.BusyExternal(out lastCallTimeLabel);
        }

        /// <summary>
        /// закгрузить настройки
        /// </summary>
        public void ReloadSettings()
        {
            //получаем глобальные настройки ИПС 
            String gSettings = _IPCClient.Get("GetGlobalSettings");
            GlobalSettings settings = Json.JsonConvert.Deserialize<GlobalSettings>(gSettings);

            // Enum.Parse throws when PROXY_MODE is not a ProxyMode name.
            ProxyMode proxyMode = (ProxyMode)Enum.Parse(typeof(ProxyMode), settings.PROXY_MODE);

            Helpers.SetNetworkSettings(proxyMode, settings.PROXY_ADDRESS, settings.PROXY_PORT, settings.PROXY_LOGIN, settings.PROXY_PASSWORD);

            _HungupTimeout = settings.HUNGUP_METHOD_TIMEOUT;
        }

        /// <summary>
        /// Остановка расширения
        /// </summary>
        /// <param name="obj_id"></param>
        public void Shutdown(Guid obj_id)
        {
            try
            {
               // The Shutdown call into the plugin is made from the Stopped handler, so it only
               // runs after every worker thread has ended. ShutdownCompleted guards against a
               // second call.
               _Dispatcher.Stopped += (sender, e) =>
                   {
                       try
                       {
                           //посылаем сообщение об окончании его работы
                           MethodCaller caller = GlobalScopeOfVariables.Instance.GetMethodCaller(obj_id.ToString());
                           if (typeof(ISBISPlugin).IsAssignableFrom(caller.obj.GetType()))
                           {
                               ISBISPlugin p = (ISBISPlugin)caller.obj;
                               if (!p.ShutdownCompleted)
                               {
                                   p.ShutdownCompleted = true;
                                   caller.StartMethod("Shutdown", null, null);
                               }
                           }
                       }
                       catch (Exception sbEx)
                       {
                           Log.WriteError("(caller) exception " + sbEx);
                       }
                       // The service is told the plugin stopped even when calling Shutdown on it
                       // failed.
                       _IPCClient.Post("ExtensionStopped", obj_id.ToString());
                   };
               _Dispatcher.Stop();
            }
            catch (Exception e)
            {
                Log.WriteError("Exception " + e);
            }
        }

        /// <summary>
        /// Освобождаем объекты, относящиеся к объекту (ownerId)
        /// </summary>
        /// <param name="ownerId"></param>
        public void ReleasedByOwner(string ownerId)
        {
            try
            {
                GlobalScopeOfVariables.Instance.RemoveAllReleasedByOwner(ownerId);
            }
            catch (Exception e)
            {
                Log.WriteError("Exception " + e);
            }
        }

        #region ===========private methods============

        /// <summary>
        /// метод получения экземпляра плагина
        /// </summary>
        /// <param name="extensionPath"></param>
        /// <param name="extension"></param>
        /// <param name="Params"></param>
        /// <returns></returns>
        private ISBISPlugin _GetPlugin(String extensionPath, ExtensionInfo extension, JsonObject Params)
        {            
            // Loading failures throw PluginException with the PLUGIN_NOT_FOUND type.
            Type type = _Load(extensionPath, ref extension);

            try
            {
                Log.WriteDebug(String.Format("Plugin {0} version {1} loaded", extension.Name, extension.Version));
                //создаем экземпляр реализующего класса IPlugin
                ISBISPlugin _Instance = (ISBISPlugin)Activator.CreateInstance(type, Params);
                Log.WriteDebug(String.Format("Plugin {0} version {1} instance created", extension.Name, extension.Version));
                return _Instance;
            }
            catch (TargetInvocationException e)
            {
                Log.WriteDebug("Exception " + (e.InnerException != null ? e.InnerException.ToString() : "is null"));
                // Rethrowing with "throw e" resets the stack trace. GetExtension unwraps the inner
                // exception.
                throw e;
            }
        }

        /// <summary>
        /// Метод загрузки плагина
        /// </summary>
        /// <param name="extensionPath"></param>
        /// <param name="pi"></param>
        /// <returns></returns>
        private Type _Load(String extensionPath, ref ExtensionInfo pi)
        {            
            Assembly assembly;
            try
            {
                Log.WriteDebug("Start loading assembly");
                // LoadFile needs an absolute path, and it loads the file even if an assembly with
                // the same identity is already loaded.
                assembly = Assembly.LoadFile(extensionPath);
    
            }
            catch (Exception e)
            {
                
                string errorMessage = String.Format("Не удалось загрузить плагин {0} v{1} по адресу {2}", pi.Name, pi.Version, extensionPath);
                Log.WriteError(errorMessage + ". "+e.ToString());
                throw new PluginException(errorMessage, e, "PLUGIN_NOT_FOUND");
            }
            Log.WriteDebug("Searching for plugin type");
            //начинаем перебирать типы объявленные в сборке                
            Type type = null;
            // Looks for a type whose name matches the plugin name first, then falls back to the
            // first plugin type found.
            foreach (Type t in assembly.GetExportedTypes())
            {                 
                //находим тип, реализующий интерфейс IPlugin и имеющий имя равное имени файла
                if (typeof(ISBISPlugin).IsAssignableFrom(t) && t.Name.Equals(pi.Name))
                {
                    type = t;
                    break;
                }
            }
            if (type == null)
            {
                //во второй проход по классам плагина мы выкинем условие 
                //по имени, т.к. из-за обфускации имя класса и имя плагина 
                //могут отличаться, важно чтобы в плагине был хотя бы один 
                //класс, наследующий ISBISPlugin, иначе что мы вообще отсюда
                //запускаем?
                foreach (Type t in assembly.GetExportedTypes())
                {
                    if (typeof(ISBISPlugin).IsAssignableFrom(t))
                    {
                        type = t;
                        break;
                    }
                }
                if (type != null)
                {
                    Log.WriteWarning(String.Format("Имя плагина {0} отличается от имени типа {1}", pi.Name, type.Name));
                }
            }
            if (type == null)
            {
                string errorMessage = String.Format("Не удалось обнаружить класс плагина {0} в {1}", pi.Name, extensionPath);
                Log.WriteError(errorMessage);
                throw new PluginException(errorMessage, "PLUGIN_NOT_FOUND");
            }
            return type;
        }

        /// <summary>
        /// Запуск метода в пуле потоков. Метод вызывается из диспетчера методов.
        /// </summary>
        /// <param name="parameters"></param>
        private void _StartMethod(MethodParameters parameters)
        {    
            try
            {
                Log.WriteDebug(String.Format("Started {0}", parameters.Method));
                object result = GlobalScopeOfVariables.Instance.GetMethodCaller(parameters.ObjId).StartMethod(parameters.Method, parameters.Args, parameters.ArgTypes);
                Log.WriteDebug(String.Format("{0} finished", parameters.Method));
                _SendAnswer(parameters.Info, result);
            }
            catch (ThreadInterruptedException)
            { }
            catch (Exception e)
            {
                _ProcessException(e, parameters.Info);
            }
        }

        /// <summary>
        /// Cоздание сообщения, формата JSON, отсылаемого в сторону сервера ИПС
        /// </summary>
        /// <param name="requestInfo">Метаданные события</param>
        /// <param name="answer"></param>
        private void _SendAnswer(RequestInfo requestInfo, Object answer)
        {
            // Only external owners get answers serialized with type metadata.
            if (requestInfo.OwnerInfo.Type == ExtensionOwnerType.OwnerTypeSocket)
            {
                _Send(requestInfo, JsonConvert.SerializeWithMetaInf(new { type = "answer", queryId = requestInfo.QueryID, answer = answer }, false));
            }
            else
            {
                _Send(requestInfo, JsonConvert.Serialize(new { type = "answer", queryId = requestInfo.QueryID, answer = answer }, false));
            }
        }

        /// <summary>
        /// Отправка сообщения в сторону сервера ИПС
        /// </summary>
        /// <param name="requestInfo"></param>
        /// <param name="msg"></param>
        private void _Send(RequestInfo requestInfo, String msg)
        {
            _IPCClient.Post("ExtensionSend", Json.JsonConvert.Serialize(requestInfo, false), msg);                
        }

        /// <summary>
        /// Перехватывает внутренние ошибки
        /// </summary>
        /// <param name="e"></param>
        /// <param name="requestInfo"></param>
        private void _ProcessException(Exception e, RequestInfo requestInfo)
        {
            //обработаем ошибку и отправим информацию назад
            Log.WriteDebug(String.Format("{0}", e));
            //default
            string errorType = "COMMUNICATION_ERROR";
            //если есть данные об ошибке - используем при формировании ответа 
            if (e is TorvoviaException || e is PluginException)
            {
				// This cast assumes PluginException derives from TorvoviaException. An empty
				// errorType falls back to COMMUNICATION_ERROR.
				TorvoviaException sbe = (TorvoviaException) e;
                //если тип ошибки не задекларирован - default
                if (!sbe.errorType.Equals(""))
                { errorType = sbe.errorType; }
            }
            //отправляем сообщение в систему обмена
            _SendAnswer(requestInfo, new
                    {
                        type = "error",
                        error = e.ToString(),
                        errorType = errorType
                    });
        }

        /// <summary>
        /// Чтобы мы не уходили в тайм-аут, т.к. у нас есть сообщения, 
        /// которые долго ожидают ответа (сервер ИПС) и нам надо обновлять лицензию, 
        /// которая через этот тайм-аут перестает работать и нам надо 
        /// переопределить InitializeLifetimeService и возвращать там нулл
        /// </summary>
        /// <returns></returns>
        [SecurityPermissionAttribute(SecurityAction.Demand, Flags = SecurityPermissionFlag.Infrastructure)]
        public override object InitializeLifetimeService() 
        {
            // A null lease keeps the remoted object alive for as long as the process runs, so long
            // waits never end its lifetime.
            return null;
        }

        #endregion

        public void Dispose()
        {
            GlobalScopeOfVariables.Instance.RemoveAll();
        }
    }
}
