/*
 * Wraps a private WebClient subclass that sets a User-Agent on each request it creates and
 * remembers the last HttpWebRequest, so the host that served it can be read back. The synchronous
 * DownloadFile, DownloadString and DownloadData calls go through private helpers. Each helper
 * makes up to three attempts with a one-second pause after each failure. It gives up early on a
 * 401 when a sid cookie was sent and throws the last WebException. The other members, including
 * all uploads and async downloads, pass straight to the inner client with no retry. Events from
 * the inner client are re-raised through the wrapper's own events, and Dispose releases the inner
 * client.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Cache;
using System.Text;
using System.Threading;

namespace Lib.Nets
{
    #region Documentation

    /// <summary>
    /// Надстройка (прокси-класс) над WebClient: подставляет User-Agent
    /// и повторяет неудачные загрузки.
    /// </summary>

    #endregion Documentation
    public class TorvoviaWebClient : IDisposable
    {
        /// <summary>
        /// Created only in the constructor and used by every member, so settings made through the
        /// wrapper persist across calls.
        /// </summary>
        private UAWebClient _WebClient;
        /// <summary>
        /// Set by the first Dispose(bool) call so that any later call returns at once.
        /// </summary>
        private bool _isDisposed = false;

        // Явная подстветка, что можно вызвать Dispose() без проблем
        [SuppressMessage("ReSharper", "UnusedParameter.Local")]
        protected virtual void Dispose(bool disposing)
        {
            // Dispose calls this with disposing true. The finalizer passes false, and then only
            // the flag is set, because the inner client is managed and may already be finalized.
            if (_isDisposed)
            {
                return;
            }

            #region Освобождаем управляемые ресурсы

            // Освобождаем только когда вызвали Dispose() внутри using,
            // иначе ничего не делаем.
            if (disposing)
            {
                if (_WebClient != null)
                {
                    _WebClient.Dispose();
                }
            }

            #endregion

            _isDisposed = true;
        }

        /// <summary>
        /// Runs only if Dispose was never called, since Dispose suppresses finalization; it
        /// releases nothing.
        /// </summary>
        ~TorvoviaWebClient()
        {
            Dispose(false);
        }

        /// <summary>
        /// Hooks request creation to set the User-Agent header and keep the created request for
        /// ResponseServerAddress.
        /// </summary>
        class UAWebClient : System.Net.WebClient
        {
            protected override WebRequest GetWebRequest(Uri address)
            {
                try
                {
                    // Applied on every request rather than once, so the header returns even if a
                    // caller replaced or cleared Headers between calls. A failure is logged as a
                    // warning and the request still goes ahead.
                    Headers[HttpRequestHeader.UserAgent] = _UserAgent;
                }
                catch (Exception exc)
                {
                    Log.WriteWarning("Set UserAgent error: " + exc);
                }

                // The as cast yields null for a request that is not an HttpWebRequest.
                _LastRequest = base.GetWebRequest(address) as HttpWebRequest;
                return _LastRequest;
            }

            public string ResponseServerAddress()
            {
                var responseServerAddress = string.Empty;
                try
                {
                    // Before any request _LastRequest is null, so this access throws, the warning
                    // is logged and the empty string is returned. Any other failure reading the
                    // host ends the same way.
                    responseServerAddress = _LastRequest.ServicePoint.Address.Host;
                }
                catch (Exception exc)
                {
                    Log.WriteWarning("Error: " + exc);
                }

                return responseServerAddress;
            }

            /// <summary>
            /// Overwritten by each request, async ones included, so it reflects only the most
            /// recent.
            /// </summary>
            private HttpWebRequest _LastRequest;
            /// <summary>
            /// A static initializer, so the User-Agent is computed once and shared by every
            /// instance.
            /// </summary>
            private static string _UserAgent = Helpers.TorvoviaPluginUserAgent();
        }

        public event DownloadProgressChangedEventHandler DownloadProgressChanged;

        public event AsyncCompletedEventHandler DownloadFileCompleted;

        public event DownloadStringCompletedEventHandler DownloadStringCompleted;

        public event DownloadDataCompletedEventHandler DownloadDataCompleted;

        public event UploadProgressChangedEventHandler UploadProgressChanged;

        public event UploadFileCompletedEventHandler UploadFileCompleted;

        public event UploadStringCompletedEventHandler UploadStringCompleted;

        public event UploadDataCompletedEventHandler UploadDataCompleted;

        public TorvoviaWebClient()
        {
            // The system default proxy is assigned explicitly when the inner client is built.
            _WebClient = new UAWebClient
            {
                Proxy = WebRequest.DefaultWebProxy
            };
            // Each inner event is forwarded only when the wrapper has subscribers. The sender
            // passed on is the inner UAWebClient, not this wrapper, so handlers receive that
            // object as sender.
            _WebClient.DownloadProgressChanged += (sender, e) =>
            {
                if (DownloadProgressChanged != null)
                {
                    DownloadProgressChanged(sender, e);
                }
            };
            _WebClient.DownloadFileCompleted += (sender, e) =>
            {
                if (DownloadFileCompleted != null)
                {
                    DownloadFileCompleted(sender, e);
                }
            };
            _WebClient.DownloadStringCompleted += (sender, e) =>
            {
                if (DownloadStringCompleted != null)
                {
                    DownloadStringCompleted(sender, e);
                }
            };
            _WebClient.DownloadDataCompleted += (sender, e) =>
            {
                if (DownloadDataCompleted != null)
                {
                    DownloadDataCompleted(sender, e);
                }
            };
            _WebClient.UploadProgressChanged += (sender, e) =>
            {
                if (UploadProgressChanged != null)
                {
                    UploadProgressChanged(sender, e);
                }
            };
            _WebClient.UploadFileCompleted += (sender, e) =>
            {
                if (UploadFileCompleted != null)
                {
                    UploadFileCompleted(sender, e);
                }
            };
            _WebClient.UploadStringCompleted += (sender, e) =>
            {
                if (UploadStringCompleted != null)
                {
                    UploadStringCompleted(sender, e);
                }
            };
            _WebClient.UploadDataCompleted += (sender, e) =>
            {
                if (UploadDataCompleted != null)
                {
                    UploadDataCompleted(sender, e);
                }
            };
        }

        #region Passthrough for mandatory properties

        /// <summary>
        /// These properties read and write the inner client directly, so a value set once applies
        /// to every later request, including retried attempts.
        /// </summary>
        public string BaseAddress
        {
            get
            {
                return _WebClient.BaseAddress;
            }

            set
            {
                _WebClient.BaseAddress = value;
            }
        }

        public RequestCachePolicy CachePolicy
        {
            get
            {
                return _WebClient.CachePolicy;
            }

            set
            {
                _WebClient.CachePolicy = value;
            }
        }

        public System.ComponentModel.IContainer Container
        {
            get
            {
                return _WebClient.Container;
            }
        }

        public ICredentials Credentials
        {
            get
            {
                return _WebClient.Credentials;
            }

            set
            {
                _WebClient.Credentials = value;
            }
        }

        public Encoding Encoding
        {
            get
            {
                return _WebClient.Encoding;
            }

            set
            {
                _WebClient.Encoding = value;
            }
        }

        public WebHeaderCollection Headers
        {
            get
            {
                return _WebClient.Headers;
            }

            // Replacing the collection drops any Cookie header that the retry helpers inspect. A
            // User-Agent is dropped too, but it is re-applied on the next request.
            set
            {
                _WebClient.Headers = value;
            }
        }


        public bool IsBusy
        {
            get
            {
                return _WebClient.IsBusy;
            }
        }

        public NameValueCollection QueryString
        {
            get
            {
                return _WebClient.QueryString;
            }

            set
            {
                _WebClient.QueryString = value;
            }
        }

        public WebHeaderCollection ResponseHeaders
        {
            get
            {
                return _WebClient.ResponseHeaders;
            }
        }

        public ISite Site
        {
            get
            {
                return _WebClient.Site;
            }

            set
            {
                _WebClient.Site = value;
            }
        }

        public bool UseDefaultCredentials
        {
            get
            {
                return _WebClient.UseDefaultCredentials;
            }

            set
            {
                _WebClient.UseDefaultCredentials = value;
            }
        }

        #endregion

        #region Добавлены обработчики состояния сессии

        /// <summary>
        /// The Uri overloads convert to a string first, so a null Uri throws NullReferenceException
        /// before any attempt.
        /// </summary>
        public void DownloadFile(string uri, string fileName)
        {
            _DoDownloadFile(uri, fileName);
        }

        public void DownloadFile(Uri uri, string fileName)
        {
            _DoDownloadFile(uri.ToString(), fileName);
        }

        /// <summary>
        /// The async variants call the inner client directly with no retries; completion and errors
        /// arrive through the forwarded events.
        /// </summary>
        public void DownloadFileAsync(Uri address, string fileName)
        {
            _WebClient.DownloadFileAsync(address, fileName);
        }

        public void DownloadFileAsync(Uri address, string fileName, object userToken)
        {
            _WebClient.DownloadFileAsync(address, fileName, userToken);
        }

        public string DownloadString(string uri)
        {
            return _DoDownloadString(uri);
        }

        public string DownloadString(Uri uri)
        {
            return _DoDownloadString(uri.ToString());
        }

        public void DownloadStringAsync(Uri address)
        {
            _WebClient.DownloadStringAsync(address);
        }

        public void DownloadStringAsync(Uri address, object userToken)
        {
            _WebClient.DownloadStringAsync(address, userToken);
        }

        public byte[] DownloadData(string uri)
        {
            return _DoDownloadData(uri);
        }

        public byte[] DownloadData(Uri uri)
        {
            return _DoDownloadData(uri.ToString());
        }

        public void DownloadDataAsync(Uri address)
        {
            _WebClient.DownloadDataAsync(address);
        }

        public void DownloadDataAsync(Uri address, object userToken)
        {
            _WebClient.DownloadDataAsync(address, userToken);
        }

        /// <summary>
        /// Uploads pass through unchanged: one attempt, and any exception from the inner client
        /// reaches the caller.
        /// </summary>
        public string UploadString(string uri, string data)
        {
            return _WebClient.UploadString(uri, data);
        }

        public string UploadString(Uri uri, string data)
        {
            return _WebClient.UploadString(uri, data);
        }

        public string UploadString(string uri, string method, string data)
        {
            return _WebClient.UploadString(uri, method, data);
        }

        public string UploadString(Uri uri, string method, string data)
        {
            return _WebClient.UploadString(uri, method, data);
        }

        public void UploadStringAsync(Uri address, string data)
        {
            _WebClient.UploadStringAsync(address, data);
        }

        public void UploadStringAsync(Uri address, string method, string data)
        {
            _WebClient.UploadStringAsync(address, method, data);
        }

        public void UploadStringAsync(Uri address, string method, string data, object userToken)
        {
            _WebClient.UploadStringAsync(address, method, data, userToken);
        }

        public byte[] UploadData(string uri, byte[] data)
        {
            return _WebClient.UploadData(uri, data);
        }

        public byte[] UploadData(Uri uri, byte[] data)
        {
            return _WebClient.UploadData(uri, data);
        }

        public byte[] UploadData(string uri, string method, byte[] data)
        {
            return _WebClient.UploadData(uri, method, data);
        }

        public byte[] UploadData(Uri uri, string method, byte[] data)
        {
            return _WebClient.UploadData(uri, method, data);
        }

        public void UploadDataAsync(Uri address, byte[] data)
        {
            _WebClient.UploadDataAsync(address, data);
        }

        public void UploadDataAsync(Uri address, string method, byte[] data)
        {
            _WebClient.UploadDataAsync(address, method, data);
        }

        public void UploadDataAsync(Uri address, string method, byte[] data, object userToken)
        {
            _WebClient.UploadDataAsync(address, method, data, userToken);
        }

        public byte[] UploadFile(string uri, string fileName)
        {
            return _WebClient.UploadFile(uri, fileName);
        }

        public byte[] UploadFile(Uri uri, string fileName)
        {
            return _WebClient.UploadFile(uri, fileName);
        }

        public byte[] UploadFile(string uri, string method, string filename)
        {
            return _WebClient.UploadFile(uri, method, filename);
        }

        public byte[] UploadFile(Uri uri, string method, string filename)
        {
            return _WebClient.UploadFile(uri, method, filename);
        }

        public void UploadFileAsync(Uri address, string fileName)
        {
            _WebClient.UploadFileAsync(address, fileName);
        }

        public void UploadFileAsync(Uri address, string method, string fileName)
        {
            _WebClient.UploadFileAsync(address, method, fileName);
        }

        public void UploadFileAsync(Uri address, string method, string fileName, object userToken)
        {
            _WebClient.UploadFileAsync(address, method, fileName, userToken);
        }

        #endregion

        /// <summary>
        /// Освобождает ресурсы объекта класса
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Отменяем вызов деструктора, т.к. выше мы уже выполнили очистку
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Возвращает адрес сервера который последним обработал (последний) запрос
        /// </summary>
        /// <returns>Адрес сервера</returns>
        public string ResponseServerAddress()
        {
            // Returns the host of the last request's service point, or an empty string if it
            // cannot be read.
            return _WebClient.ResponseServerAddress();
        }

        private void _DoDownloadFile(string uri, string filename)
        {
            // This is replaced only when an attempt fails with a WebException. If all three
            // attempts fail with other exception types, this new WebException with no response is
            // what gets thrown.
            WebException lastWebException = new WebException();
            // Trace: attempt 1 times out, is logged and sleeps 1 s. Attempt 2 gets a 500 and
            // sleeps 1 s. Attempt 3 gets a 500, sleeps again and the loop ends, so that last 500
            // is thrown. A full failure costs about 3 s of sleeping plus request time.
            for (int tryDownload = 0; tryDownload < 3; tryDownload++)
            {
                try
                {
                    _WebClient.DownloadFile(uri, filename);
                    return;
                }
                catch (WebException webExc)
                {
                    // Attempt numbers are logged one-based, so three failures appear as try 1, 2
                    // and 3.
                    Log.WriteError(string.Format("({0}, {1}) try {2} download file error {3}", uri, filename, tryDownload + 1, webExc.ToString()));
                    lastWebException = webExc;
                    // Response is null when no reply arrived, such as after a failed name lookup
                    // or connection, and then only the retry follows.
                    var response = (HttpWebResponse)webExc.Response;
                    if (response != null)
                    {
                        if (response.Headers != null)
                            Log.WriteError($"Try {tryDownload + 1} response headers {response.Headers.ToString()}");

                        // A 401 after sending a Cookie header with the text sid anywhere in it
                        // ends the loop at once without sleeping, and this exception is thrown. A
                        // 401 without such a cookie is retried like any other error.
                        if(response.StatusCode == HttpStatusCode.Unauthorized && 
                            _WebClient.Headers[HttpRequestHeader.Cookie] != null &&
                            _WebClient.Headers[HttpRequestHeader.Cookie].Contains("sid"))
                            break; // Сессия потеряна и cookie sid отправили
                    }
                    // Просто пытаемся спровоцировать запрос заново
                }
                catch (Exception exc)
                {
                    // Other failures are logged and retried but leave lastWebException as it was.
                    Log.WriteError(string.Format("({0}) try {1} download file error {2}", uri, tryDownload + 1, exc.ToString()));
                }

                // The pause follows every failed attempt, including the third. The 401 break skips
                // it.
                Thread.Sleep(1000);
            }
            // Если всеже все попытки неудачные - поднимаем исключение
            throw lastWebException;
        }

        private string _DoDownloadString(string uri)
        {
            // Same policy as _DoDownloadFile: three attempts, a 1 s pause after each failure, an
            // early stop on a 401 with a sid cookie, and the last WebException thrown.
            WebException lastWebException = new WebException();
            for (int tryDownload = 0; tryDownload < 3; tryDownload++)
            {
                try
                {
                    // Returning from inside try exits on the first success without any pause.
                    return _WebClient.DownloadString(uri);
                }
                catch (WebException webExc)
                {
                    Log.WriteError(string.Format("({0}) try {1} download string error {2}", uri, tryDownload + 1, webExc));
                    lastWebException = webExc;
                    var response = (HttpWebResponse)webExc.Response;
                    if (response != null)
                    {
                        if (response.Headers != null)
                            Log.WriteError("Try " + (tryDownload + 1) + " response headers " + response.Headers);

                        if (response.StatusCode == HttpStatusCode.Unauthorized && 
                            _WebClient.Headers[HttpRequestHeader.Cookie] != null &&
                            _WebClient.Headers[HttpRequestHeader.Cookie].Contains("sid"))
                            break; // Сессия потеряна и cookie sid отправили
                    }
                    // Просто пытаемся спровоцировать запрос заново
                }
                catch (Exception exc)
                {
                    // Logged with the uri only; lastWebException keeps any earlier WebException.
                    Log.WriteError(string.Format("({0}) try {1} download string error {2}", uri, tryDownload + 1, exc));
                }

                Thread.Sleep(1000);
            }
            // Если всеже все попытки неудачные - поднимаем исключение
            throw lastWebException;
        }


        private byte[] _DoDownloadData(string uri)
        {
            // The same three-attempt policy again, returning the raw bytes of the first successful
            // download.
            WebException lastWebException = new WebException();
            for (int tryDownload = 0; tryDownload < 3; tryDownload++)
            {
                try
                {
                    return _WebClient.DownloadData(uri);
                }
                catch (WebException webExc)
                {
                    Log.WriteError(string.Format("({0}) try {1} download data error {2}", uri, tryDownload + 1, webExc));
                    lastWebException = webExc;
                    var response = (HttpWebResponse)webExc.Response;
                    if (response != null)
                    {
                        if (response.Headers != null)
                            Log.WriteError("Try " + (tryDownload + 1) + " response headers " + response.Headers);

                        // This session check repeats the other two helpers' checks, so a change
                        // here should be made in all three.
                        if (response.StatusCode == HttpStatusCode.Unauthorized && 
                            _WebClient.Headers[HttpRequestHeader.Cookie] != null &&
                            _WebClient.Headers[HttpRequestHeader.Cookie].Contains("sid"))
                            break; // Сессия потеряна и cookie sid отправили
                    }
                    // Просто пытаемся спровоцировать запрос заново
                }
                catch (Exception exc)
                {
                    Log.WriteError(string.Format("({0}) try {1} download data error {2}", uri, tryDownload + 1, exc));
                }

                Thread.Sleep(1000);
            }
            // Если всеже все попытки неудачные - поднимаем исключение
            throw lastWebException;
        }
    }
}
