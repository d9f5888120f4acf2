using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Json;
using Lib;
using Plugin;
using Launcher.Services;

namespace Launcher.Core
{
    /// <summary>
    /// Ядро программы: принимает сообщения точек входа (WebSocket, named pipe, шлюз форм),
    /// загружает расширения в их AppDomain, передает им вызовы и возвращает ответы владельцам,
    /// рассылает события подписчикам.
    /// </summary>
    public class Dispatcher : IDisposable
    {
        /// <summary>
        /// Файл метаданных в каталоге расширения, который читает ExtensionMetaInfo.ParseFrom.
        /// </summary>
        private const string META_INFO_FILE_NAME = "info.json";

        /// <summary>
        /// Сколько ядро ждет ответа расширения на свой вызов.
        /// </summary>
        private const int CALL_TIMEOUT_MS = 60000;

        /// <summary>
        /// Владелец запросов самой программы (а не страницы или расширения).
        /// </summary>
        private readonly OwnerInfo _CoreOwner = new OwnerInfo(Guid.NewGuid().ToString(), ExtensionOwnerType.OwnerTypeExtension);

        private readonly List<IEntryPoint> _EntryPoints = new List<IEntryPoint>();
        /// <summary>
        /// Точка входа каждого подключения, от которого приходили сообщения.
        /// </summary>
        private readonly Dictionary<Guid, IEntryPoint> _Sockets = new Dictionary<Guid, IEntryPoint>();
        /// <summary>
        /// Форма шлюза каждого подключения шлюза.
        /// </summary>
        private readonly Dictionary<Guid, Guid> _GatewaySockets = new Dictionary<Guid, Guid>();
        private GuiGateway _GuiGateway;

        private readonly List<DispatcherExtension> _Extensions = new List<DispatcherExtension>();
        private readonly object _LoadSync = new object();
        private readonly CallerUnloader _Unloader = new CallerUnloader();

        private readonly Dictionary<string, List<AcceptEventHandler>> _Handlers = new Dictionary<string, List<AcceptEventHandler>>();
        private readonly Dictionary<string, List<Guid>> _Subscribers = new Dictionary<string, List<Guid>>();

        #region Каталог расширений

        public static string GetExtensionsDir()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "extensions");
        }

        public static string GetExtensionDir(ExtensionInfo extension)
        {
            return Path.Combine(GetExtensionsDir(), extension.ToString());
        }

        public static string GetExtensionPath(ExtensionInfo extension)
        {
            return Path.Combine(GetExtensionDir(extension), extension.Name + ".dll");
        }

        /// <summary>
        /// Установленные расширения: каталоги "Имя-a.b.c.d" со сборкой и файлом метаданных.
        /// </summary>
        public static List<ExtensionInfo> GetExtensionsList()
        {
            var result = new List<ExtensionInfo>();
            if (!Directory.Exists(GetExtensionsDir()))
                return result;
            foreach (string dir in Directory.GetDirectories(GetExtensionsDir()))
            {
                string metaFile = Path.Combine(dir, META_INFO_FILE_NAME);
                if (!File.Exists(metaFile))
                    continue;
                try
                {
                    var extension = new ExtensionInfo(Path.GetFileName(dir), ExtensionMetaInfo.ParseFrom(metaFile));
                    if (File.Exists(GetExtensionPath(extension)))
                        result.Add(extension);
                }
                catch (Exception ex)
                {
                    Log.WriteWarning("Каталог " + dir + " не является расширением: " + ex.Message);
                }
            }
            return result;
        }

        public static bool CheckExtension(ExtensionInfo extension)
        {
            return File.Exists(GetExtensionPath(extension)) && File.Exists(Path.Combine(GetExtensionDir(extension), META_INFO_FILE_NAME));
        }

        #endregion

        #region Точки входа

        public void AddEntryPoint(EntryPointType type, int port)
        {
            _AddEntryPoint(new WebSocketListener(type, port));
        }

        public void AddNamedPipeEntryPoint()
        {
            _AddEntryPoint(new NamedPipeListener());
        }

        public void AddGuiGatewayEntryPoint(GuiGateway gateway)
        {
            _GuiGateway = gateway;
            gateway.MessageHandler = (formId, socketId, message) =>
            {
                lock (((ICollection)_GatewaySockets).SyncRoot)
                {
                    _GatewaySockets[socketId] = formId;
                }
                _ProcessMessage(socketId, message);
            };
        }

        public void RemoveEntryPointFromList(EntryPointType type)
        {
            lock (((ICollection)_EntryPoints).SyncRoot)
            {
                foreach (IEntryPoint entryPoint in _EntryPoints.Where(e => e.Type() == type).ToList())
                {
                    entryPoint.Abort();
                    _EntryPoints.Remove(entryPoint);
                }
            }
        }

        private void _AddEntryPoint(IEntryPoint entryPoint)
        {
            entryPoint.Message += _OnMessage;
            entryPoint.Close += _OnClose;
            entryPoint.Error += (socketId, ex) => _OnClose(socketId);
            lock (((ICollection)_EntryPoints).SyncRoot)
            {
                _EntryPoints.Add(entryPoint);
            }
        }

        private void _OnMessage(Guid socketId, string message, Guid entryPointId)
        {
            lock (((ICollection)_EntryPoints).SyncRoot)
            {
                IEntryPoint entryPoint = _EntryPoints.Find(e => e.Id() == entryPointId);
                lock (((ICollection)_Sockets).SyncRoot)
                {
                    _Sockets[socketId] = entryPoint;
                }
            }
            _ProcessMessage(socketId, message);
        }

        /// <summary>
        /// Подключение закрыто: его расширения освобождаются.
        /// </summary>
        private void _OnClose(Guid socketId)
        {
            lock (((ICollection)_Sockets).SyncRoot)
            {
                _Sockets.Remove(socketId);
            }
            foreach (DispatcherExtension extension in _GetExtensions().Where(e => e.HasRequestOwner(socketId.ToString())))
            {
                extension.RemoveRequest(socketId.ToString());
                _UnloadIfReleased(extension);
            }
        }

        /// <summary>
        /// Отправляет сообщение подключению страницы или формы шлюза.
        /// </summary>
        private bool _SendToSocket(Guid socketId, string message)
        {
            Guid formId;
            bool isGateway;
            lock (((ICollection)_GatewaySockets).SyncRoot)
            {
                isGateway = _GatewaySockets.TryGetValue(socketId, out formId);
            }
            if (isGateway)
            {
                _GuiGateway.ProcessAnswer(formId, socketId, message);
                return true;
            }
            IEntryPoint entryPoint;
            lock (((ICollection)_Sockets).SyncRoot)
            {
                _Sockets.TryGetValue(socketId, out entryPoint);
            }
            if (entryPoint == null)
            {
                Log.WriteWarning("Не удается ответить клиенту " + socketId + ". Соединение разорвано.");
                return false;
            }
            return entryPoint.Send(socketId, message);
        }

        #endregion

        #region Запросы и ответы

        /// <summary>
        /// Сообщение страницы: вызов RequestSchema от имени подключения.
        /// </summary>
        private void _ProcessMessage(Guid socketId, string message)
        {
            RequestSchema request;
            try
            {
                request = JsonConvert.Deserialize<RequestSchema>(message);
            }
            catch (Exception ex)
            {
                Log.WriteError("Не удалось разобрать входящее сообщение \"" + message + "\" " + ex);
                return;
            }
            _ProcessRequest(new RequestInfo(socketId.ToString(), request.queryID, ExtensionOwnerType.OwnerTypeSocket), request);
        }

        /// <summary>
        /// Запрос расширения, пришедший через IPC.
        /// </summary>
        public void ProcessRequest(string requestInfoJson, string requestSchemaJson)
        {
            _ProcessRequest(JsonConvert.Deserialize<RequestInfo>(requestInfoJson), JsonConvert.Deserialize<RequestSchema>(requestSchemaJson));
        }

        /// <summary>
        /// Ответ расширения, пришедший через IPC, для владельца запроса.
        /// </summary>
        public void ProcessSend(string requestInfoJson, string msg)
        {
            _Send(JsonConvert.Deserialize<RequestInfo>(requestInfoJson), msg);
        }

        /// <summary>
        /// Расширение остановилось и может быть выгружено.
        /// </summary>
        public void ProcessStopped(string guid)
        {
            _Unloader.Stopped(new Guid(guid));
        }

        /// <summary>
        /// Объект пустой objectID - само ядро; остальные вызовы уходят расширению, которое держит объект.
        /// Вызов выполняется в пуле потоков, ответ приходит владельцу через _Send.
        /// </summary>
        private void _ProcessRequest(RequestInfo requestInfo, RequestSchema request)
        {
            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    object[] parameters = request.Params ?? new object[0];
                    if (string.IsNullOrEmpty(request.objectID))
                    {
                        _SendAnswer(requestInfo, _CallCore(requestInfo, request.method, parameters));
                    }
                    else
                    {
                        _FindExtension(request.objectID).Caller.StartMethod(requestInfo, new Guid(request.objectID), request.method, parameters, request.ParamsType);
                    }
                }
                catch (Exception ex)
                {
                    try
                    {
                        _SendError(requestInfo, ex);
                    }
                    catch (Exception sendEx)
                    {
                        // Владелец запроса уже выгружен: ответ отдать некому.
                        Log.WriteError(sendEx.ToString());
                    }
                }
            });
        }

        private object _CallCore(RequestInfo requestInfo, string method, object[] parameters)
        {
            switch (method)
            {
                case "getPlugin":
                    return new TORVOVIAObject(_GetExtension(parameters[0].ToString(), parameters[1].ToString(),
                        parameters.Length > 2 ? parameters[2] as JsonObject : null, requestInfo.OwnerInfo));
                case "releasePlugin":
                    _ReleaseExtension(parameters[0].ToString(), requestInfo.OwnerInfo.OwnerID);
                    return null;
                case "getGlobalSettings":
                    return Settings.Instance.ToGlobalSettings();
                case "setGlobalSettings":
                    Settings.Instance.UpdateFields((JsonObject)parameters[0]);
                    Program.SetNetworkSettings();
                    return null;
                case "resetGlobalSettings":
                    Settings.Instance.ResetSettings();
                    Program.SetNetworkSettings();
                    return null;
                case "getInstallId":
                    return Program.InstallID;
                case "isFirstCheckUpdateCompleted":
                    return Program.UpdateService.IsFirstCheckCompleted;
                case "invokeTORVOVIADiskMethod":
                    return NormeVio.DomainModel.TORVOVIAPluginGlobalContext.Instance.InvokeMethod(parameters[0].ToString(), (JsonObject)parameters[1]);
                default:
                    throw new TorvoviaException("Обращение к несуществующему методу ядра " + method, "METHOD_NOT_FOUND");
            }
        }

        /// <summary>
        /// Ответ в том виде, в каком его отправляет WebEnvironment: страницам - с метаинформацией.
        /// </summary>
        private void _SendAnswer(RequestInfo requestInfo, object answer)
        {
            if (requestInfo.OwnerInfo.Type == ExtensionOwnerType.OwnerTypeSocket)
            {
                _Send(requestInfo, JsonConvert.SerializeWithMetaInf(new { type = "answer", queryId = requestInfo.QueryID, answer = answer }, false));
            }
            else
            {
                _Send(requestInfo, JsonConvert.Serialize(new { type = "answer", queryId = requestInfo.QueryID, answer = answer }, false));
            }
        }

        private void _SendError(RequestInfo requestInfo, Exception e)
        {
            Log.WriteDebug(e.ToString());
            string errorType = "COMMUNICATION_ERROR";
            var torvoviaException = e as TorvoviaException;
            if (torvoviaException != null && !string.IsNullOrEmpty(torvoviaException.errorType))
            {
                errorType = torvoviaException.errorType;
            }
            _SendAnswer(requestInfo, new { type = "error", error = e.ToString(), errorType = errorType });
        }

        /// <summary>
        /// Доставляет ответ владельцу запроса: подключению, самому ядру или расширению.
        /// </summary>
        private void _Send(RequestInfo requestInfo, string msg)
        {
            if (requestInfo.OwnerInfo.Type == ExtensionOwnerType.OwnerTypeSocket)
            {
                _SendToSocket(new Guid(requestInfo.OwnerInfo.OwnerID), msg);
            }
            else if (requestInfo.OwnerInfo.OwnerID == _CoreOwner.OwnerID)
            {
                lock (typeof(SyncRequestAssistant))
                {
                    AutoResetEvent waiting = SyncRequestAssistant.GetEvent(requestInfo.QueryID);
                    if (waiting != null)
                    {
                        SyncRequestAssistant.PutResult(requestInfo.QueryID, msg);
                        waiting.Set();
                    }
                }
            }
            else
            {
                _FindExtension(requestInfo.OwnerInfo.OwnerID).Caller.ReceiveAnswer(requestInfo, msg);
            }
        }

        #endregion

        #region Расширения

        private List<DispatcherExtension> _GetExtensions()
        {
            lock (((ICollection)_Extensions).SyncRoot)
            {
                return new List<DispatcherExtension>(_Extensions);
            }
        }

        /// <summary>
        /// Расширение, которое является объектом или держит его внутри себя.
        /// </summary>
        private DispatcherExtension _FindExtension(string objectId)
        {
            var extensions = _GetExtensions();
            Guid id = new Guid(objectId);
            DispatcherExtension extension = extensions.Find(e => e.Caller.Id == id)
                ?? extensions.Find(e => e.Caller.ContainsInnerExtension(id));
            if (extension == null)
            {
                throw new TorvoviaException("Объект " + objectId + " не найден среди загруженных расширений", "EXTENSION_MISSED_ERROR");
            }
            return extension;
        }

        /// <summary>
        /// Находит лучшую установленную версию (или получает ее с сервера обновлений) и загружает
        /// расширение; модули одного экземпляра и сервисы загружаются один раз на всех владельцев.
        /// </summary>
        private string _GetExtension(string name, string version, JsonObject parameters, OwnerInfo owner)
        {
            if (!Program.AdminLimits.IsExtensionAllowed(name))
            {
                throw new PluginException(string.Format("Расширение {0} запрещено администратором", name), "PLUGIN_NOT_ALLOWED");
            }
            var extension = new ExtensionInfo(name, version);
            if (!UpdateService.UpdatePlugin(ref extension))
            {
                throw new PluginException(string.Format("Расширение {0} не найдено", extension), "PLUGIN_NOT_FOUND");
            }
            lock (_LoadSync)
            {
                if (extension.MetaInfo.Mode != ExtensionExecuteMode.MultiInstanceModule)
                {
                    DispatcherExtension loaded = _GetExtensions().Find(e => e.Info.Equals(extension));
                    if (loaded != null)
                    {
                        loaded.AddRequest(new RequestInfo(owner));
                        return loaded.Caller.Id.ToString();
                    }
                }
                var caller = new ExtensionCaller(extension, parameters ?? new JsonObject(), owner.OwnerID);
                lock (((ICollection)_Extensions).SyncRoot)
                {
                    _Extensions.Add(new DispatcherExtension(extension, caller, new RequestInfo(owner)));
                }
                Log.WriteInfo((extension.MetaInfo.Mode == ExtensionExecuteMode.Service ? "Service " : "Module ") + extension + "|" + caller.Id.ToString().Substring(0, 8) + " loaded");
                // Сервис инициализируется (ISBISService.Init), когда он уже в списке и может звать ядро.
                if (extension.MetaInfo.Mode == ExtensionExecuteMode.Service)
                    caller.StartMethod(new RequestInfo(_CoreOwner, Guid.NewGuid().ToString()), caller.Id, "Init", new object[0], null);
                return caller.Id.ToString();
            }
        }

        private void _ReleaseExtension(string objectId, string ownerId)
        {
            DispatcherExtension extension = _FindExtension(objectId);
            extension.RemoveRequest(ownerId);
            _UnloadIfReleased(extension);
        }

        /// <summary>
        /// Модуль без владельцев выгружается; сервисы живут до выхода из программы.
        /// </summary>
        private void _UnloadIfReleased(DispatcherExtension extension)
        {
            if (extension.Owners.Count > 0 || extension.Info.MetaInfo.Mode == ExtensionExecuteMode.Service)
                return;
            lock (((ICollection)_Extensions).SyncRoot)
            {
                if (!_Extensions.Remove(extension))
                    return;
            }
            _Unloader.Unload(extension);
        }

        /// <summary>
        /// Загружает установленные сервисы.
        /// </summary>
        public void InitServices()
        {
            foreach (ExtensionInfo service in GetExtensionsList().Where(e => e.MetaInfo.Mode == ExtensionExecuteMode.Service))
            {
                try
                {
                    _GetExtension(service.Name, service.Version, null, _CoreOwner);
                }
                catch (Exception ex)
                {
                    Log.WriteError("Не удалось загрузить сервис " + service + ": " + ex);
                }
            }
        }

        public TORVOVIAObject GetExtension(string name, string version, JsonObject Params)
        {
            return new TORVOVIAObject(_GetExtension(name, version, Params, _CoreOwner));
        }

        public void ReleaseExtension(TORVOVIAObject extension)
        {
            _ReleaseExtension(extension.objectID, _CoreOwner.OwnerID);
        }

        public void CallExtensionMethod(TORVOVIAObject extension, string method, params object[] args)
        {
            CallExtensionMethod<object>(extension, method, args);
        }

        /// <summary>
        /// Вызывает метод объекта расширения и ждет ответа; ошибка расширения приходит исключением.
        /// </summary>
        public T CallExtensionMethod<T>(TORVOVIAObject extension, string method, params object[] args)
        {
            var requestInfo = new RequestInfo(_CoreOwner, Guid.NewGuid().ToString());
            var answered = new AutoResetEvent(false);
            string answer;
            lock (typeof(SyncRequestAssistant))
            {
                SyncRequestAssistant.PutEvent(requestInfo.QueryID, answered);
            }
            try
            {
                _FindExtension(extension.objectID).Caller.StartMethod(requestInfo, new Guid(extension.objectID), method, args,
                    args.Select(a => (object)Helpers.GetParameterType(a)).ToArray());
                if (!answered.WaitOne(CALL_TIMEOUT_MS))
                {
                    throw new TorvoviaException(string.Format("Не удалось получить ответ за разумное время ({0} секунд)", CALL_TIMEOUT_MS / 1000), "NO_RESPONSE_TIMEOUT");
                }
            }
            finally
            {
                lock (typeof(SyncRequestAssistant))
                {
                    answer = SyncRequestAssistant.GetResult(requestInfo.QueryID);
                    SyncRequestAssistant.RemoveRecord(requestInfo.QueryID);
                }
            }
            IJsonType result = JsonConvert.Deserialize<JsonObject>(answer)["answer"];
            var error = result as JsonObject;
            if (error != null && error.ContainsKey("type") && error["type"].ToString() == "error")
            {
                throw new TorvoviaException(error["error"].ToString(), error["errorType"].ToString());
            }
            return JsonConvert.Deserialize<T>(result);
        }

        /// <summary>
        /// Есть ли внешние вызовы, которые сейчас выполняются; время последнего из них.
        /// </summary>
        public bool IsBusyExternal(out DateTime lastCallTimeLabel)
        {
            bool busy = false;
            lastCallTimeLabel = DateTime.MinValue;
            foreach (DispatcherExtension extension in _GetExtensions())
            {
                DateTime extensionLastCall;
                busy |= extension.Caller.IsBusyExternal(out extensionLastCall);
                if (extensionLastCall > lastCallTimeLabel)
                    lastCallTimeLabel = extensionLastCall;
            }
            return busy;
        }

        /// <summary>
        /// Перед установкой обновления: если ни одно расширение не занято, точки входа перестают
        /// принимать запросы.
        /// </summary>
        public bool TrySuppressRequests()
        {
            if (_GetExtensions().Any(e => e.Caller.IsBusy()))
                return false;
            lock (((ICollection)_EntryPoints).SyncRoot)
            {
                foreach (IEntryPoint entryPoint in _EntryPoints)
                    entryPoint.Abort();
            }
            return true;
        }

        public void ReloadSettings()
        {
            foreach (DispatcherExtension extension in _GetExtensions())
                extension.Caller.ReloadSettings();
        }

        #endregion

        #region События

        public void Subscribe(string eventType, AcceptEventHandler acceptEventHandler)
        {
            lock (((ICollection)_Handlers).SyncRoot)
            {
                if (!_Handlers.ContainsKey(eventType))
                    _Handlers[eventType] = new List<AcceptEventHandler>();
                _Handlers[eventType].Add(acceptEventHandler);
            }
        }

        public void Subscribe(string eventType, Guid objId)
        {
            lock (((ICollection)_Subscribers).SyncRoot)
            {
                if (!_Subscribers.ContainsKey(eventType))
                    _Subscribers[eventType] = new List<Guid>();
                if (!_Subscribers[eventType].Contains(objId))
                    _Subscribers[eventType].Add(objId);
            }
        }

        public void Unsubscribe(string eventType, Guid objId)
        {
            lock (((ICollection)_Subscribers).SyncRoot)
            {
                if (_Subscribers.ContainsKey(eventType))
                    _Subscribers[eventType].Remove(objId);
            }
        }

        /// <summary>
        /// Событие объекта objId получают обработчики программы и подписанные расширения (методом
        /// AcceptEvent), а страницы - указанные в targets или держащие указанные там объекты
        /// (подписчики StompService), без targets - все владельцы объекта.
        /// </summary>
        public void RaiseEvent(string objId, string eventType, JsonObject eventInfo, List<string> targets)
        {
            List<AcceptEventHandler> handlers;
            lock (((ICollection)_Handlers).SyncRoot)
            {
                handlers = _Handlers.ContainsKey(eventType) ? new List<AcceptEventHandler>(_Handlers[eventType]) : new List<AcceptEventHandler>();
            }
            foreach (AcceptEventHandler handler in handlers)
            {
                try
                {
                    handler(eventInfo);
                }
                catch (Exception ex)
                {
                    Log.WriteError("Ошибка обработки события " + eventType + ": " + ex);
                }
            }

            List<Guid> subscribers;
            lock (((ICollection)_Subscribers).SyncRoot)
            {
                subscribers = _Subscribers.ContainsKey(eventType) ? new List<Guid>(_Subscribers[eventType]) : new List<Guid>();
            }
            foreach (Guid subscriber in subscribers)
            {
                try
                {
                    _FindExtension(subscriber.ToString()).Caller.StartMethod(new RequestInfo(_CoreOwner, Guid.NewGuid().ToString()),
                        subscriber, "AcceptEvent", new object[] { eventType, eventInfo }, null);
                }
                catch (Exception ex)
                {
                    Log.WriteError("Не удалось передать событие " + eventType + " подписчику " + subscriber + ": " + ex);
                }
            }

            if (targets == null || targets.Count == 0)
            {
                DispatcherExtension source = _GetExtensions().Find(e => e.Caller.Id.ToString() == objId || e.Caller.ContainsInnerExtension(new Guid(objId)));
                targets = source == null ? new List<string>()
                    : _GetSocketOwners(source);
            }
            targets = targets.SelectMany(t => _GetExtensions().Where(e => e.Caller.Id.ToString() == t)
                .Select(e => _GetSocketOwners(e))
                .DefaultIfEmpty(new List<string> { t }).First()).Distinct().ToList();
            if (targets.Count == 0)
                return;
            // Сериализация с метаинформацией дописывает поля в объект, поэтому пишется копия.
            string message = JsonConvert.SerializeWithMetaInf(new { type = "event", objectID = objId, eventType = eventType, eventInfo = JsonConvert.Deserialize<JsonObject>(JsonConvert.Serialize(eventInfo)) }, false);
            foreach (string target in targets)
            {
                Guid socketId;
                if (Guid.TryParse(target, out socketId))
                    _SendToSocket(socketId, message);
            }
        }

        /// <summary>
        /// Страницы-владельцы расширения; владельцы добавляются и уходят из других потоков, поэтому
        /// список читается под той же блокировкой.
        /// </summary>
        private static List<string> _GetSocketOwners(DispatcherExtension extension)
        {
            lock (((ICollection)extension.Owners).SyncRoot)
            {
                return extension.Owners.Values.Where(o => o.Type == ExtensionOwnerType.OwnerTypeSocket).Select(o => o.OwnerID).ToList();
            }
        }

        #endregion

        /// <summary>
        /// Выход из программы: точки входа закрываются, расширения выгружаются.
        /// </summary>
        public void Dispose()
        {
            lock (((ICollection)_EntryPoints).SyncRoot)
            {
                foreach (IEntryPoint entryPoint in _EntryPoints)
                    entryPoint.Abort();
                _EntryPoints.Clear();
            }
            var unloaded = new List<WaitHandle>();
            foreach (DispatcherExtension extension in _GetExtensions())
            {
                extension.Owners.Clear();
                var unloadComplete = new ManualResetEvent(false);
                lock (((ICollection)_Extensions).SyncRoot)
                {
                    _Extensions.Remove(extension);
                }
                _Unloader.Unload(extension, unloadComplete);
                unloaded.Add(unloadComplete);
            }
            foreach (WaitHandle handle in unloaded)
                handle.WaitOne(5000);
        }
    }
}
