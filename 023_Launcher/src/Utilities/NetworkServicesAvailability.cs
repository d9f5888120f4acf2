using System;
using System.Collections.Generic;
using System.Net;
using Json;
using Lib;
using Lib.Nets;

namespace Launcher.Utilities
{
    /// <summary>
    /// Проверка доступности серверов: сайтов учетных записей, их STOMP-серверов и сервера
    /// обновлений. Ход проверки сообщается событием OnStateChanged.
    /// </summary>
    public static class NetworkServicesAvailability
    {
        public enum ServiceType
        {
            Work,
            Stomp,
            Update
        }

        public enum StateType
        {
            Checking,
            Success,
            Failed
        }

        public class NetworkServicesAvailabilityEventArgs : EventArgs
        {
            public ServiceType Service;
            public StateType State;
            /// <summary>
            /// Текст ошибки; пусто, если ошибки нет.
            /// </summary>
            public string Message;

            public NetworkServicesAvailabilityEventArgs(ServiceType service, StateType state, string message)
            {
                Service = service;
                State = state;
                Message = message;
            }
        }

        public static event EventHandler<NetworkServicesAvailabilityEventArgs> OnStateChanged;

        /// <summary> Сайты учетных записей. </summary>
        public static void CheckWorkServers()
        {
            _Check(ServiceType.Work, () => _GetAccountUrls("https://{0}/"));
        }

        /// <summary> STOMP-серверы учетных записей (адрес, который опрашивает SockJSSocket). </summary>
        public static void CheckStompServers()
        {
            _Check(ServiceType.Stomp, () => _GetAccountUrls("https://stomp-{0}/stomp/info"));
        }

        /// <summary> Файл версии на сервере обновлений. </summary>
        public static void CheckUpdateServers()
        {
            _Check(ServiceType.Update, () =>
            {
                Settings settings = Settings.Instance;
                string updateUrl = settings.UPDATE_URL.EndsWith("/") ? settings.UPDATE_URL : settings.UPDATE_URL + "/";
                return new List<string> { "http://" + updateUrl + settings.VERSION_NAME };
            });
        }

        private static List<string> _GetAccountUrls(string format)
        {
            List<string> urls = new List<string>();
            foreach (JsonObject account in Program.AccountManager.GetAccounts())
            {
                urls.Add(String.Format(format, ((JsonString)account["Domain"]).Value));
            }
            return urls;
        }

        /// <summary>
        /// Сервер доступен, если ответил хоть что-то (любой код HTTP); ошибкой считается отсутствие
        /// ответа или сбой самой проверки. Проверки идут в отдельных потоках, поэтому исключения
        /// отсюда не выходят. Проверка останавливается на первом недоступном адресе.
        /// </summary>
        private static void _Check(ServiceType service, Func<List<string>> getUrls)
        {
            _Raise(service, StateType.Checking, String.Empty);
            try
            {
                foreach (string url in getUrls())
                {
                    try
                    {
                        using (TorvoviaWebClient webClient = new TorvoviaWebClient())
                        {
                            webClient.DownloadString(url);
                        }
                    }
                    catch (WebException ex) when (ex.Response != null)
                    {
                        Log.WriteDebug(url + " answered: " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteDebug(service + " servers are NOT available: " + ex);
                _Raise(service, StateType.Failed, ex.Message);
                return;
            }
            _Raise(service, StateType.Success, String.Empty);
        }

        private static void _Raise(ServiceType service, StateType state, string message)
        {
            EventHandler<NetworkServicesAvailabilityEventArgs> handler = OnStateChanged;
            if (handler != null)
            {
                handler(null, new NetworkServicesAvailabilityEventArgs(service, state, message));
            }
        }
    }
}
