using Lib;
using Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Reflection;
using System.Security.Permissions;

namespace Plugin
{
   /// <summary>
   /// Класс — абстракция для работы с плагином.
   /// </summary>
   public abstract class ISBISPlugin : ISBISObject
   {
      /// <summary>
      /// Делегат для регистрации вложенных объектов.
      /// </summary>
      /// <param name="obj">Вложенный объект.</param>
      /// <param name="owner">Владелец вложенного объекта.</param>
      public delegate void RegisterInnerISBISObjectHandler (ISBISObject obj, string owner = "");

      /// <summary>
      /// Делегат для обработки запросов на выполнение методов ядра 
      /// или расширений.
      /// </summary>
      /// <param name="requestInfo">Объект с данными о владельце запроса.</param>
      /// <param name="requestData">Объект запроса.</param>
      /// <returns>Ответ сервера.</returns>
      public delegate string RequestHandler (RequestInfo requestInfo, RequestSchema requestData);

      /// <summary>
      /// Делегат для генерации событий.
      /// </summary>
      /// <param name="objectId">Идентификатор объекта.</param>
      /// <param name="eventType">Тип события.</param>
      /// <param name="eventInfo">Информации события.</param>
      /// <param name="targets">Получатели события.</param>
      public delegate void RaiseEventHandler (string objectId, string eventType, JsonObject eventInfo,
         params string[] targets);

      /// <summary>
      /// Делегат для подписки на событие.
      /// </summary>
      /// <param name="objId">Идентификатор объекта.</param>
      /// <param name="eventType">Тип события.</param>
      public delegate void SubscribeEventHandler (string eventType, string objId);

      /// <summary>
      /// Asks the host for the stored settings string under a name; GetSettings deserializes
      /// whatever this returns.
      /// </summary>
      public delegate string RequestSettingsHandler (string name);

      /// <summary>
      /// Hands a named settings string, already serialized to JSON, to the host for storage.
      /// </summary>
      public delegate void SendSettingsHandler (string name, string settings);

      /// <summary>
      /// Обработчик события "регистрация вложенного объекта".
      /// </summary>
      public static event RegisterInnerISBISObjectHandler Register;

      /// <summary>
      /// Обработчик события "выполнение запроса".
      /// </summary>
      public static event RequestHandler Request;

      /// <summary>
      /// Обработчик события "генерация события".
      /// </summary>
      public static event RaiseEventHandler Raise;

      /// <summary>
      /// Обработчик события "подписка на событие".
      /// </summary>
      public static event SubscribeEventHandler SubscribeEvent;

      /// <summary>
      /// Обработчик события "отписка от события".
      /// </summary>
      public static event SubscribeEventHandler UnsubscribeEvent;

      /// <summary>
      /// Invoked directly by GetSettings without a null check, so a host must subscribe before any
      /// extension reads settings.
      /// </summary>
      public static event RequestSettingsHandler RequestSettings;

      /// <summary>
      /// Invoked directly by SetSettings without a null check; the host must attach a handler
      /// before settings are saved.
      /// </summary>
      public static event SendSettingsHandler SendSettings;

      /// <summary>
      /// Set by the finalizer before it calls Shutdown, so a finalizer that runs later skips its
      /// own Shutdown call.
      /// </summary>
      public bool ShutdownCompleted;

      /// <summary>
      /// One handler per event type; a second Subscribe for the same type keeps the first handler.
      /// Guarded by the dictionary's SyncRoot.
      /// </summary>
      private Dictionary<string, AcceptEventHandler> _EventHandlers =
         new Dictionary<string, AcceptEventHandler> ();

      /// <summary>
      /// Создать объект наследника класса ISBISPlugin.
      /// </summary>
      protected ISBISPlugin () { }

      /// <summary>
      /// Метод, возвращающий версию сборки объекта.
      /// </summary>
      /// <returns>Версия сборки.</returns>
      public virtual string getVersion ()
      {
         // Reports the version of the assembly that defines the concrete subclass, not of this
         // base assembly.
         return Assembly.GetAssembly (this.GetType ()).GetName ().Version.ToString ();
      }

      /// <summary>
      /// Деструктор класса ISBISPlugin.
      /// </summary>
      ~ISBISPlugin ()
      {
         // Shutdown runs from the finalizer thread here, so overrides must not rely on the UI
         // thread or on other managed objects still being alive.
         if (!ShutdownCompleted)
         {
            // Выставленный флаг ShutdownCompleted обозначает, что пользователь
            // уже вызвал Shudown(), но объект еще не был удален сборщиком мусора.
            // Если в таком состоянии сработал деструктор очередного объекта,
            // значит пользователь не вызвал Shutdown() до момента уничтожения
            // таких объектов.
            ShutdownCompleted = true;
            // The flag is raised first so that a failing Shutdown is not retried by a later
            // finalization.
            Shutdown ();
         }
      }

      /// <summary>
      /// Обработчик событий.
      /// </summary>
      /// <param name="eventType">Тип события.</param>
      /// <param name="eventInfo">Информация о событии.</param>
      public void AcceptEvent (string eventType, JsonObject eventInfo)
      {
         // The handler is invoked while the lock is held, so a handler that calls Subscribe or
         // Unsubscribe on another thread and waits for it will deadlock; on the same thread the
         // lock is re-entrant.
         lock (((ICollection) _EventHandlers).SyncRoot)
         {
            if (_EventHandlers.ContainsKey (eventType))
            {
               _EventHandlers[eventType].Invoke (eventInfo);
            }
         }
      }

      /// <summary>
      /// Метод, вызываемый при удалении объекта плагина.
      /// </summary>
      public virtual void Shutdown ()
      {
      }

      /// <summary>
      /// Метод для генерации событий.
      /// </summary>
      /// <param name="channelName">Имя канала.</param>
      /// <param name="eventName">Имя события.</param>
      /// <param name="data">Данные, передаваемые в событие.</param>
      /// <param name="targets">Получатели события.</param>
      public void RaiseEvent (string channelName, string eventName, object[] data,
         params string[] targets)
      {
         // The channel and event name are packed into the event info, and eventName also becomes
         // the event type.
         RaiseEvent (eventName, Helpers.CreateCallEventInfo (channelName, eventName, data),
         targets);
      }

      /// <summary>
      /// Метод, для генерации событий.
      /// </summary>
      /// <param name="eventType">Тип события.</param>
      /// <param name="eventInfo">Информация события.</param>
      /// <param name="targets">Получатели события.</param>
      public void RaiseEvent (string eventType, JsonObject eventInfo,
         params string[] targets)
      {
         // Raise is invoked without a null check; raising an event before the host attaches a
         // handler throws NullReferenceException.
         Raise (objectID, eventType, eventInfo, targets);
      }

      /// <summary>
      /// Метод для подписки на события.
      /// </summary>
      /// <param name="eventType">Тип события, на который нужно подписаться.</param>
      /// <param name="method">Метод, на который нужно подписать объект.</param>
      protected void Subscribe (string eventType, AcceptEventHandler method)
      {
         lock (((ICollection) _EventHandlers).SyncRoot)
         {
            if (!_EventHandlers.ContainsKey (eventType))
            {
               // Duplicate subscriptions are silently ignored, yet the host is still notified
               // below.
               _EventHandlers.Add (eventType, method);
            }
         }
         // уведомляем пользователей о новой подписке
         if (SubscribeEvent != null) SubscribeEvent (eventType, objectID);
      }

      /// <summary>
      /// Метод для отписки от события.
      /// </summary>
      /// <param name="eventType">Тип события.</param>
      protected void Unsubscribe (string eventType)
      {
         lock (((ICollection) _EventHandlers).SyncRoot)
         {
            if (_EventHandlers.ContainsKey (eventType))
            {
               _EventHandlers.Remove (eventType);
            }
         }
         // The host is notified even when no handler was registered for this type.
         if (UnsubscribeEvent != null) UnsubscribeEvent (eventType, objectID);
      }

      /// <summary>
      /// Делегат вызовов для вызова в JavaScript.
      /// </summary>
      /// <param name="channelName">Канал.</param>
      /// <param name="eventName">Имя события.</param>
      /// <param name="data">Передаваемые данные.</param>
      protected void callJS (string channelName, string eventName, object[] data)
      {
         // Broadcast with no targets, the same as RaiseEvent with an empty targets array.
         RaiseEvent (channelName, eventName, data);
      }

      /// <summary>
      /// Метод, для регистрации вложенных объектов.
      /// </summary>
      /// <param name="torvoviaObj">Вложенный объект.</param>
      protected void RegisterInnerISBISObject (ISBISObject torvoviaObj)
      {
         // The inner object is registered with an empty owner, so it is not removed together with
         // this extension.
         RegisterInnerISBISObject (torvoviaObj, false);
      }

      /// <summary>
      /// Метод, для регистрации вложенных объектов.
      /// </summary>
      /// <param name="torvoviaObj">Вложенный объект.</param>
      /// <param name="removeWithOwner">Если true, то при уничтожении объекта-владельца,
      /// данный объект будет тоже уничтожен. Если значение false, то вложенный
      /// объект не будет связан с объектом-владельцем.
      /// Значение по умолчанию — false.</param>
      protected void RegisterInnerISBISObject (ISBISObject torvoviaObj, bool removeWithOwner)
      {
         if (removeWithOwner)
         {
            // если объект регистрируется в отдельном потоке, его нужно сделать
            // собственником текущего RequestOwner
            string request_owner = (string)Thread.GetData
               (Thread.GetNamedDataSlot ("RequestOwner"));
            // The slot is filled per thread by the host while it dispatches a request; on a thread
            // the extension started itself it is empty and this throws.
            if (!String.IsNullOrEmpty (request_owner))
            {
               Register (torvoviaObj, request_owner);
            }
            else
            {
               // Without an owner the object could not be removed with its owner, so registration
               // fails rather than silently detaching it.
               throw new TorvoviaException ("Не удалось узнать информацию о вызывающем объекте у потока",
                  "THREAD_REQUEST_INFO_ERROR");
            }
         }
         else
         {
            // объект регистрируется без привязки к RequestOwner
            Register (torvoviaObj, "");
         }
      }

      /// <summary>
      /// Метод, для получения ссылки на расширение.
      /// </summary>
      /// <param name="name">Имя расширения.</param>
      /// <param name="version">Версия расширения.</param>
      /// <param name="parameters">Параметры инициализации расширения.</param>
      /// <returns>Объект расширения.</returns>
      protected TORVOVIAObject GetExtension (string name, string version, JsonObject parameters)
      {
         // The host's getPlugin call takes no parameter types, unlike calls made through
         // _CallMethod.
         string response = _ExecuteRequest ("getPlugin",
            "", new object[] { name, version, parameters }, new object[0]);
         // декодируем ответ
         JsonObject data = JsonConvert.Deserialize<JsonObject> (response);
         // если есть answer, то позвращается сам объект
         if (data.ContainsKey ("answer"))
         {
            JsonObject answer = (JsonObject)data["answer"];
            if (answer.ContainsKey ("objectID"))
            {
               // Only the id is kept; the handle does not track the extension's lifetime, so
               // ReleaseExtension must be called explicitly.
               return new TORVOVIAObject (((JsonString)answer["objectID"]).Value);
            }
         }
         // если ошибка разбора ответа, кидаем исключение
         throw new TorvoviaException ("Не удалось разобрать полученный ответ", "RESPONSE_FORMAT_ERROR");
      }

      /// <summary>
      /// Метод, для вызова публичного метода дочернего расширения.
      /// </summary>
      /// <param name="extension">Объект расширения.</param>
      /// <param name="method">Имя метода.</param>
      /// <param name="parameters">Параметры для передачи в функцию.</param>
      /// <returns>Результат работы функции.</returns>
      protected T CallExtensionMethod<T> (TORVOVIAObject extension, string method,
                              params object[] parameters)
      {
         // extension must not be null; its objectID addresses the call to that extension.
         return _CallMethod<T> (extension.objectID, method, parameters);
      }

      /// <summary>
      /// Метод, для вызова публичного метода дочернего расширения.
      /// </summary>
      /// <param name="extension">Объект расширения.</param>
      /// <param name="method">Имя метода.</param>
      /// <param name="parameters">Параметры для передачи в функцию.</param>
      protected void CallExtensionMethod (TORVOVIAObject extension, string method,
                               params object[] parameters)
      {
         // The answer is still required and parsed; a response without "answer" throws even though
         // the result is discarded.
         _CallMethod<Object> (extension.objectID, method, parameters);
         return;
      }

      /// <summary>
      /// Метод, для освобождения расширения.
      /// </summary>
      /// <param name="extension">Объект расширения.</param>
      protected void ReleaseExtension (TORVOVIAObject extension)
      {
         _ExecuteRequest ("releasePlugin", "",
            new object[] { extension.objectID }, new object[0]);
      }

      /// <summary>
      /// Метод, для вызова функций ядра.
      /// </summary>
      /// <param name="method">Имя метода.</param>
      /// <param name="parameters">Параметры для передачи в функцию.</param>
      /// <returns>Результат работы функции.</returns>
      protected T CallCoreMethod<T> (string method,
                              params object[] parameters)
      {
         // An empty object id addresses the core rather than an extension.
         return _CallMethod<T> ("", method, parameters);
      }

      /// <summary>
      /// Метод, для вызова функций ядра.
      /// </summary>
      /// <param name="method">Имя метода.</param>
      /// <param name="parameters">Параметры для передачи в функцию.</param>
      protected void CallCoreMethod (string method,
                              params object[] parameters)
      {
         _CallMethod<Object> ("", method, parameters);
         return;
      }

      // получить глобальные настройки
      protected GlobalSettings GetGlobalSettings ()
      {
         return CallCoreMethod<GlobalSettings> ("getGlobalSettings");
      }

      // получить глобальные настройки в виде JsonObject
      protected JsonObject GetGlobalSettingsAsJson ()
      {
         return CallCoreMethod<JsonObject> ("getGlobalSettings");
      }

      // установить настройки, переданные в качестве аргумента
      protected void SetGlobalSettings (JsonObject fieldsToUpdate)
      {
         CallCoreMethod ("setGlobalSettings",
            fieldsToUpdate);
      }

      // сбросить глобальные настройки
      protected void ResetGlobalSettings ()
      {
         CallCoreMethod ("resetGlobalSettings");
      }

      protected T GetSettings<T> (string name)
      {
         string settingsStr = RequestSettings (name);
         // A null or malformed settings string from the host surfaces as a parse exception here.
         return JsonConvert.Deserialize<T> (settingsStr);
      }

      protected void SetSettings (string name, object settings)
      {
         // The second argument is passed to the serializer unchanged; the host receives the
         // resulting JSON text.
         string settingsStr = JsonConvert.Serialize (settings, true);
         SendSettings (name, settingsStr);
      }

      /// <summary>
      /// Метод, для вызова функций.
      /// </summary>
      /// <typeparam name="T">Тип возвращаемых данных</typeparam>
      /// <param name="extensionId">Идентификатор расширения.</param>
      /// <param name="method">Имя метода.</param>
      /// <param name="parameters">Параметры для передачи в функцию.</param>
      /// <returns>Результат работы функции.</returns>
      private T _CallMethod<T> (string extensionId,
                           string method, params object[] parameters)
      {
         // формирование массива типов аргументов
         List<object> paramTypes = new List<object> ();
         foreach (object item in parameters)
         {
            // Types are collected in the same order as parameters, so index i of both arrays
            // describes the same argument.
            paramTypes.Add (Helpers.GetParameterType (item));
         }
         // отправляем запрос на сервер
         string response = _ExecuteRequest (method, extensionId, parameters, paramTypes.ToArray ());
         // декодируем ответ
         JsonObject data = JsonConvert.Deserialize<JsonObject> (response);
         // если есть answer, то позвращается результат вызова функции
         if (data.ContainsKey ("answer"))
         {
            // The answer node is converted directly to T; a T the deserializer cannot build throws
            // TorvoviaException.
            return JsonConvert.Deserialize<T> (data["answer"]);
         }
         // если ошибка разбора ответа, кидаем исключение
         throw new TorvoviaException ("Не удалось разобрать полученный ответ", "RESPONSE_FORMAT_ERROR");
      }

      /// <summary>
      /// Метод, для выполнения запросов ядру.
      /// </summary>
      /// <param name="method">Имя метода, вызываемого на стороне ядра.</param>
      /// <param name="objectId">Идентификатор расширения, на стороне которого нужно выполнить метод.</param>
      /// <param name="parameters">Массив параметров.</param>
      /// <param name="parametersTypes">Массив типов параметров.</param>
      /// <returns>Ответ ядра в виде строки.</returns>
      private string _ExecuteRequest (string method, string objectId, object[] parameters,
                                      object[] parametersTypes)
      {
         RequestSchema request = new RequestSchema ();
         request.method = method;
         request.objectID = objectId;
         request.type = "call";
         // A fresh GUID per call lets the host match this response to its request.
         request.queryID = Guid.NewGuid ().ToString ();
         request.Params = parameters;
         request.ParamsType = parametersTypes;
         // формирование данных о владельце запроса
         RequestInfo requestInfo = new RequestInfo (objectID,
            request.queryID, ExtensionOwnerType.OwnerTypeExtension);

         // Request is invoked without a null check and blocks until the host returns the response
         // string.
         return Request (requestInfo, request);
      }
   }
}
