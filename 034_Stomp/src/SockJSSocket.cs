/*
 * Keeps one SockJS connection to a STOMP endpoint open and hides which transport carries it. Open
 * starts a background thread that tries WebSocket first, up to five times one minute apart. If
 * those attempts fail or the server reports no WebSocket support, it falls back to HTTP streaming.
 * While on HTTP, a timer keeps retrying WebSocket and switches back when a handshake opens. State,
 * _Protocol, _connectionCycle and the opening stage are shared by the caller's thread, the HTTP
 * thread, the timer and the WebSocket library's event threads. Callers subscribe to the events,
 * call Open, and call Send only after Opened has fired.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Authentication;
using System.Threading;
using Json;
using Lib;
using Lib.Net;
using Lib.Nets;
using SuperSocket.ClientEngine;
using SuperSocket.ClientEngine.Proxy;
using WebSocket4Net;

namespace Stomp {


    /// <summary>
    /// A client socket that exposes one set of events whichever transport is active. Send is a
    /// no-op until State is SocketOpened, and Close can be followed by a new Open.
    /// </summary>
    public class SockJSSocket : IDisposable
    {

        // Если ошибка с таймаутом: The operation has timed out
        // Если ошибка с Null: Could not read data from remote server (значит реально ошибка соединения)

        public SocketState State{ get; private set; }

        /// <summary>
        /// _OpenThreadFunc loops while the attempt counter is below this value. That allows at most
        /// five WebSocket attempts in one cycle before falling back to xhr streaming.
        /// </summary>
        private const int _MAX_COUNT_ATTEMPTS_BEFORE_SWITCH_PROTOCOL = 5; // количество попыток, которые нужно сделать перед тем, как переключить протокол
        /// <summary>
        /// 60*1000 = 60000 ms, one minute. _OpenThreadFunc sleeps this long between attempts, and
        /// _WebSocket_Error waits this long before it reconnects an opened socket.
        /// </summary>
        private const int _CONNECT_RETRY_INTERVAL = 60*1000; // (милли) интервал переподключения после отвала
        /// <summary>
        /// 1200000 ms is 20 minutes. _SwitchToHttpProtocol uses it as the retry timer's due time
        /// and period. After three failed checks the timer moves to five times this value, 100
        /// minutes.
        /// </summary>
        private const int _RETRY_WEB_SOCKET_CONNECT_TIMEOUT = 1200000;  
        // Интервал между попытками подключиться к WebSocket после того, как установили соединение по HTTP Long Polling.
        // Имеет смысл выставлять такое значение, чтобы WebSocket пробовал переподключиться не дольше, чем STOMP ping. 
        // Пример: если STOMP ping отправляется каждые 20 минут, то можно ставить WebSocket timeout 20 минут + 
        // таймаут, необходимый для определения STOMP Ping (т.к. он 2 раза не отвечает на пинг).
        private const int _MAX_COUNT_FREQUENT_TIMER_CALLBACKS = 3; // максимальное число вызовов таймера _tryWebSocketConnectTimer c короткими интервалами
        
        /// <summary>
        /// Counts failed WebSocket attempts in the current cycle. Open resets it to zero and so
        /// does _WebSocket_Opened, so a later reconnect gets the full five tries again.
        /// </summary>
        private int _countOfReconnectAttempts = 0;
        // Увеличивается при каждом вызове Open и Close, чтобы отложенные попытки подключения видели смену цикла
        private volatile int _connectionCycle = 0;
        /// <summary>
        /// The endpoint with the "stomp-" host prefix. Only its Host is used to build request URLs;
        /// the whole Uri is used for proxy lookup and log lines.
        /// </summary>
        private System.Uri _Url;
        /// <summary>
        /// Sent as the cookie "sid=&lt;value&gt;" on every HTTP request and as the "sid" header on
        /// the WebSocket handshake.
        /// </summary>
        private String _Sid;
        private object _SendSync = new object(); // Для синхронизации отправки в SockJS Stomp

        // При использовании протокола web-сокетов возникает ситуация, когда сервер отвечает на попытки 
        // подключиться к нему 401-м унылым ответом, хотя по totalApplicationInfoEndpoint доступ в аккаунт предоставляется.
        // Этот флажок нужен для того, чтобы переключения с одного протокола на другой (в случае, например, той самой 401) 
        // не было фатальными, т.е. что бы была возможность закрывать подключения по одному протоколу и, тут же, открывать
        // по другому
        private SockJSSocketProtocol _Protocol;
        /// <summary>
        /// Lets the WebSocket Closed and Error handlers ignore events from a socket whose handshake
        /// was never started in the current sequence.
        /// </summary>
        private enum OpeningStage : byte { Initial, Connecting, Opened }
        /// <summary>
        /// Callers reset this to Initial before a fresh sequence. _InitWebSocket moves it to
        /// Connecting once a handshake is under way, and _WebSocket_Opened moves it to Opened.
        /// </summary>
        private OpeningStage _WebSocketOpeningStage = OpeningStage.Initial;

        /// <summary>
        /// Set only when Dispose(true) finishes its cleanup without an exception. After that,
        /// further Dispose calls return at once.
        /// </summary>
        private bool m_disposed;
        /// <summary>
        /// Replaced on every _InitWebSocket call; the previous instance is disposed there first.
        /// </summary>
        private WebSocket _WebSocket;
        /// <summary>
        /// The thread running the active HTTP receive loop. Dispose interrupts it and
        /// _SwitchToHttpProtocol aborts it before starting a new one.
        /// </summary>
        private Thread _HttpThread;
        /// <summary>
        /// Each HTTP thread rebuilds these URLs from one random server number and one new GUID. The
        /// xhr_send URL therefore posts into the same SockJS session that the receive loop reads.
        /// </summary>
        private string _Url_xhr;
        private string _Url_xhr_streaming;
        private string _Url_eventsource;
        /// <summary>
        /// Written by every HTTP transport thread and read by Send. It must hold a URL before Send
        /// is used in HTTP mode.
        /// </summary>
        private string _Url_xhr_send;
        /// <summary>
        /// Shared by Send and the long-polling loop. Both call it under _SendSync, so an upload and
        /// a poll never overlap on the same client.
        /// </summary>
        private TorvoviaWebClient _WebClient;

        /// <summary>
        /// Only the host changes. For example, host h becomes stomp-h, while the scheme, port and
        /// path stay as given.
        /// </summary>
        public SockJSSocket(String url, String sid)
        {
            // Необходимо перед урлом добавить stomp- для больше корректной работы на веб
            UriBuilder Url = new UriBuilder(url);
            Url.Host = "stomp-" + Url.Host;
            
            _Url = Url.Uri;
            _Sid = sid;

            State = SocketState.SocketClosed;

            // Указываем события, чтобы контроллировать случаи, когда нету обработчиков событий
            Opened += terminator;
            Closed += terminator;
            MessageReceived += terminator;
            ErrorOccurred += terminator;

            // The single-argument Timer constructor creates the timer disabled. It only starts
            // firing once _SwitchToHttpProtocol arms it.
            _tryWebSocketConnectTimer = new Timer(_TryWebSocketConnectionCallback);
        }

        /// <summary>
        /// Dispose(false) does nothing past the disposed check, because all cleanup sits in the
        /// disposing branch.
        /// </summary>
        ~SockJSSocket()
        {
            Dispose(false);
        }

        /// <summary>
        /// Empty handlers, one per event signature, subscribed in the constructor.
        /// </summary>
        private void terminator(Object sender, SockJSSocketMessageReceivedEventArgs e)
        {
        }

        private void terminator(Object sender, SockJSSocketErrorEventArgs e)
        {
        }

        private void terminator(Object sender, EventArgs e)
        {
        }


        #region Events

        /// <summary>
        /// Raised whenever a transport reaches SocketOpened. This can come from an HTTP thread or a
        /// WebSocket library thread, and it fires again after a switch back to WebSocket.
        /// </summary>
        public event EventHandler Opened;

        /// <summary>
        /// Raised when the connection ends: from Close in HTTP mode, from the WebSocket close and
        /// error handlers, and after a 401 on the info request.
        /// </summary>
        public event EventHandler Closed;

        /// <summary>
        /// A 401 is reported as a CloseNotAuthorizedException; other failures pass their original
        /// exception.
        /// </summary>
        public event EventHandler<SockJSSocketErrorEventArgs> ErrorOccurred;

        /// <summary>
        /// Carries raw SockJS frame text. No frame parsing happens here, except that the
        /// event-source loop strips a leading "data: ".
        /// </summary>
        public event EventHandler<SockJSSocketMessageReceivedEventArgs> MessageReceived;

        #endregion

        /// <summary>
        /// Does nothing unless State is SocketClosed, then returns right away while a background
        /// thread connects. Incrementing the cycle makes any loop still sleeping from an earlier
        /// cycle give up when it wakes.
        /// </summary>
        public void Open(bool keepAlive = true)
        {
            if (State != SocketState.SocketClosed)
                return;

            State = SocketState.SocketConnecting;

            _countOfReconnectAttempts = 0;
            _connectionCycle++;
            Thread ConnectThread = new Thread(_OpenThreadFunc);
            ConnectThread.Name = "SockJsSocket Open";
            ConnectThread.IsBackground = true;
            ConnectThread.Start();
        }

        /// <summary>
        /// Bumping the cycle first stops pending retries in _OpenThreadFunc and in
        /// _WebSocket_Error, and the retry timer is disabled. The state change and events depend on
        /// what is active, and exceptions are only logged.
        /// </summary>
        public void Close()
        {
            _connectionCycle++;
            try
            {
                _tryWebSocketConnectTimer.Change(Timeout.Infinite, Timeout.Infinite);

                if (_Protocol == SockJSSocketProtocol.WebSocket && _WebSocket != null)
                {
                    // State is set before the socket closes. The library's Closed event then
                    // reaches _WebSocket_Closed, which raises Closed if the opening stage is not
                    // Initial.
                    State = SocketState.SocketClosed;

                    _WebSocket.Close();
                }
                else if (_WebClient != null && State != SocketState.SocketClosed)
                {
                    // The HTTP loops check State on each pass, so setting SocketClosed ends them;
                    // Closed is raised here directly.
                    State = SocketState.SocketClosed;
                    Closed(this, new EventArgs());
                }
                else
                {
                    // Нет ни сокета, ни клиента (попытки подключения ещё идут): цикл остановлен, значит сокет закрыт и Open сможет начать заново
                    State = SocketState.SocketClosed;
                }
            }
            catch(Exception ex)
            {
                Log.WriteError( string.Format( "SockJSSocket   url: {0} ({1}) OnClose error {2}", _Url, _Protocol, ex) );
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Messages are dropped silently while the socket is not opened. Over WebSocket, send
        /// failures are only logged. Over HTTP, a failure raises ErrorOccurred and then closes the
        /// socket.
        /// </summary>
        public void Send(string message)
        {
            if ( State != SocketState.SocketOpened )
                return;

            // Протокол отправки через web-socket
            if ( _Protocol == SockJSSocketProtocol.WebSocket && _WebSocket != null)
            {
                try
                {
                    Log.WriteDebug(string.Format("{0} ({1}) {2}", _Url, _Protocol, message));

                    _WebSocket.Send(message);
                }
                catch(Exception ex)
                {
                    Log.WriteError( string.Format( "SockJSSocket url: {0} ({1}) Send error{2}", _Url, _Protocol, ex) );
                }
                return;
            }

            // Для не web-socket протоколов нужно отправлять пакеты руками
            try
            {
                Log.WriteDebug( string.Format( "Send: {0} ({1}) {2}", _Url, _Protocol, message ) );
                
                String response;
                lock (_SendSync)
                {
                    // On HTTP transports the message is POSTed to the session's xhr_send URL. The
                    // lock keeps it from running alongside a long-polling request on the same web
                    // client.
                    response = _WebClient.UploadString(_Url_xhr_send, "POST", message);
                }

                // Any non-empty body the server returns to the send is passed on as a received
                // message.
                if(!string.IsNullOrEmpty(response))
                {
                    Log.WriteDebug(string.Format("Receive: {0} ({1}) {2}", _Url, _Protocol, response));
                    MessageReceived( this, new SockJSSocketMessageReceivedEventArgs(response) );
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(string.Format("SockJSSocket url: {0} ({1}) Send error: {2}", _Url, _Protocol, ex));
                ErrorOccurred(this, new SockJSSocketErrorEventArgs(ex));
                Close();
            }
        }

        /// <summary>
        /// Disposes the WebSocket if the protocol is WebSocket, otherwise the web client. It then
        /// interrupts the HTTP thread and disposes the retry timer. Everything is skipped when
        /// disposing is false.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (m_disposed) return;

            if (disposing)
            {
                try
                {
                    State = SocketState.SocketClosed;
                    if(_Protocol == SockJSSocketProtocol.WebSocket && _WebSocket != null)
                    {
                        _WebSocket.Dispose();
                        _WebSocket = null;
                    }
                    else if (_WebClient != null)
                    {
                        _WebClient.Dispose();
                        _WebClient = null;
                    }

                    if(_HttpThread != null)
                    {
                        _HttpThread.Interrupt();
                    }

                    if(_tryWebSocketConnectTimer != null)
                    {
                        _tryWebSocketConnectTimer.Dispose();
                        _tryWebSocketConnectTimer = null;
                    }

                    m_disposed = true;
                }
                catch(Exception ex)
                {
                    Log.WriteError(string.Format( "url: {0} ({1}). Error {2}", _Url, _Protocol, ex) );
                }
            }
        }

        #region Работа напрямую

        /// <summary>
        /// Runs on the thread started by Open, and also synchronously from _WebSocket_Error after
        /// its one-minute wait. The loop makes up to five attempts with a one-minute sleep before
        /// every attempt but the first, so at most four minutes of waiting. Ok here only means the
        /// handshake has started, and Opened is raised later by _WebSocket_Opened.
        /// </summary>
        private void _OpenThreadFunc()
        {
            //Оставляем только по WebSocket. Причин для полноценного перебора протоколов нет. По WebSocket-у работает везде, где должно.
            Log.WriteDebug(string.Format("{0} ({1}) Connecting...", _Url, _Protocol));
            _WebSocketOpeningStage = OpeningStage.Initial;
            _Protocol = SockJSSocketProtocol.WebSocket;
            WebSocketInitResult initSocketRes = WebSocketInitResult.Fail;
            // The cycle captured at the start. Each wait is followed by a comparison, so a Close
            // or a new Open during the sleep ends this loop.
            int cycle = _connectionCycle;
            while (_countOfReconnectAttempts < _MAX_COUNT_ATTEMPTS_BEFORE_SWITCH_PROTOCOL)
            {
                if (_countOfReconnectAttempts > 0)
                    Thread.Sleep(_CONNECT_RETRY_INTERVAL);
                if (cycle != _connectionCycle)
                    return;

                Log.WriteDebug(string.Format("{0} ({1}) Попытка № {2} подключения через WebSocket", _Url, _Protocol, _countOfReconnectAttempts + 1));
                initSocketRes = _InitWebSocket();
                if (initSocketRes == WebSocketInitResult.Ok || initSocketRes == WebSocketInitResult.NotSupported)
                    break;
                // FailNotRetry comes from a 401 on the info request. _InitWebSocket has already
                // raised Closed, so nothing more is tried.
                if (initSocketRes == WebSocketInitResult.FailNotRetry)
                    return;

                _countOfReconnectAttempts++;
                if (cycle != _connectionCycle)
                    return;
                // Handlers of a failed socket can set SocketClosed. This puts State back to
                // Connecting before the next attempt.
                State = SocketState.SocketConnecting;
            }

            // Both exhausted attempts and a server without WebSocket support lead to xhr
            // streaming. Long polling and event source are never chosen from here.
            if (_countOfReconnectAttempts >= _MAX_COUNT_ATTEMPTS_BEFORE_SWITCH_PROTOCOL)
            {
                Log.WriteDebug(string.Format("{0} ({1}) Попытки подключения через WebSocket исчерпаны", _Url, _Protocol));
                //Как и все остальные — переключились и продолжили.
                _SwitchToHttpProtocol(SockJSSocketProtocol.Streaming);
            }
            else if (initSocketRes == WebSocketInitResult.NotSupported)
            {
                Log.WriteDebug(string.Format("{0} ({1}) Сервер не поддерживает подключения через WebSocket.", _Url, _Protocol));
                //Как и все остальные — переключились и продолжили.
                _SwitchToHttpProtocol(SockJSSocketProtocol.Streaming);
            }
            else
            {
                Log.WriteDebug(string.Format("{0} ({1}) Инициализировано подключение через WebSocket.", _Url, _Protocol));
            }
        }

        /// <summary>
        /// Fetches /stomp/info over https with the sid cookie and reads its "websocket" flag; a
        /// missing key counts as unsupported. It then starts a WebSocket handshake to a fresh
        /// session URL. A 401 is final, and any other exception returns Fail so the caller retries.
        /// </summary>
        private WebSocketInitResult _InitWebSocket()
        {
            try
            {
                string json;
                bool isSupportWebSocket = false;
                using (var webClient = new TorvoviaWebClient())
                {
                    webClient.Headers.Add("Cookie", "sid=" + this._Sid);
                    // Only the host of _Url is used, so any port or path in the URL given to the
                    // constructor is dropped for this request.
                    json = webClient.DownloadString("https://" + _Url.Host + "/stomp/info");
                }

                JsonObject jsonObject = JsonConvert.Deserialize<JsonObject>(json);
                if (jsonObject.ContainsKey("websocket"))
                {
                    // If "websocket" is not a JSON boolean, the cast throws and the attempt ends
                    // as Fail through the general catch.
                    isSupportWebSocket = ((JsonBoolean) jsonObject["websocket"]).Value;
                }

                if (!isSupportWebSocket)
                {
                    return WebSocketInitResult.NotSupported;
                }


                List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>();
                headers.Add(new KeyValuePair<string, string>("sid", _Sid));

                int randNum = new Random().Next(999);
                string serverId = randNum.ToString("D3");
                string url = "wss://" + _Url.Host + "/stomp/" + serverId + "/" + Guid.NewGuid().ToString() + "/websocket";
                if (_WebSocket != null)
                {
                    _WebSocket.Dispose();
                }

                this._WebSocket = new WebSocket(url, string.Empty, headers, null, Helpers.TorvoviaPluginUserAgent(), "",
                    WebSocketVersion.None);
                // A proxy is used only when the target is not bypassed and GetProxy returns a host
                // other than the target's. In that case the socket tunnels through HTTP CONNECT,
                // with the proxy's Kerberos credentials when credentials are set. A failure while
                // setting up the proxy is swallowed, and the socket connects without a proxy.
                if (WebRequest.DefaultWebProxy != null)
                {
                    var proxyObj = WebRequest.DefaultWebProxy;
                    Uri proxyUri = proxyObj.GetProxy(_Url);

                    try
                    {
                        if (!proxyObj.IsBypassed(_Url) && proxyUri.Host != _Url.Host)
                        {
                            if (proxyObj.Credentials != null)
                            {
                                NetworkCredential cred = proxyObj.Credentials.GetCredential(_Url, "Kerberos");
                                _WebSocket.Proxy = new HttpConnectProxy(
                                    new DnsEndPoint(proxyUri.Host, proxyUri.Port), cred);
                            }
                            else
                            {
                                _WebSocket.Proxy = new HttpConnectProxy(
                                    new DnsEndPoint(proxyUri.Host, proxyUri.Port));
                            }
                        }
                    }
                    catch
                    {
                    }
                }
                // Handlers are attached before Open so that no event from the handshake is missed.
                _WebSocket.Opened += new EventHandler(this._WebSocket_Opened);
                _WebSocket.Closed += new EventHandler(this._WebSocket_Closed);
                _WebSocket.MessageReceived += new EventHandler<MessageReceivedEventArgs>(this._WebSocket_MessageReceived);
                _WebSocket.Error += new EventHandler<SuperSocket.ClientEngine.ErrorEventArgs>(this._WebSocket_Error);
                // The library's automatic pings are turned off.
                _WebSocket.AutoSendPingInterval = 0;
                _WebSocket.EnableAutoSendPing = false;
                _WebSocket.Open();
                // Only an Initial stage moves to Connecting; an already Opened stage stays Opened.
                if (this._WebSocket.State == WebSocketState.Connecting ||
                    this._WebSocket.State == WebSocketState.Open)
                {
                    if (_WebSocketOpeningStage == OpeningStage.Initial)
                    {
                        _WebSocketOpeningStage = OpeningStage.Connecting;
                    }

                    return WebSocketInitResult.Ok;
                }
            }
            catch(WebException webEx)
            {
                // Only a 401 is treated as final. It is reported as CloseNotAuthorizedException,
                // State becomes closed and Closed fires; other web errors are logged and retried.
                HttpWebResponse response = webEx.Response as HttpWebResponse;
                if(response != null && (response.StatusCode == HttpStatusCode.Unauthorized))
                {
                    ErrorOccurred( this, new SockJSSocketErrorEventArgs(new CloseNotAuthorizedException(webEx.Message)) );
                    Log.WriteDebug(string.Format("{0} ({1}) Closed (by 401)", _Url, _Protocol));
                    State = SocketState.SocketClosed;
                    Closed( this, new EventArgs() );
                    return WebSocketInitResult.FailNotRetry;
                }
                Log.WriteWarning(string.Format("SockJSSocket url: {0} ({1}) {2}", _Url, _Protocol, "WebException: "+webEx));
            }
            catch (Exception ex)
            {
                Log.WriteWarning( string.Format( "SockJSSocket url: {0} ({1}) {2}", _Url, _Protocol, "Exception: " + ex) );
            }

            return WebSocketInitResult.Fail;
        }

        /// <summary>
        /// Disposes the WebSocket and sets the new protocol. Once _Protocol is no longer WebSocket,
        /// the socket's handlers return early. It then replaces any running HTTP thread, starts the
        /// thread for the chosen protocol, and arms the WebSocket retry timer.
        /// </summary>
        private void _SwitchToHttpProtocol(SockJSSocketProtocol protocol)
        {
            if (protocol == SockJSSocketProtocol.WebSocket)
                return;

            if (_WebSocket != null)
            {   
                _WebSocket.Dispose();
            }

            _Protocol = protocol;

            // The new HTTP thread moves State from Connecting to Opened and raises Opened once it
            // runs.
            State = SocketState.SocketConnecting;
            Log.WriteDebug(string.Format("{0} ({1}) Переключение с протокола WebSocket на {2}", _Url, _Protocol, _Protocol));

            if(_HttpThread != null)
            {
                try
                {
                    _HttpThread.Abort();
                }
                catch{}
            }

            switch(_Protocol)
            {
                case SockJSSocketProtocol.LongPolling:
                    _HttpThread = new Thread(_LongPollingThreadFunc);
                    break;
                case SockJSSocketProtocol.Streaming:
                    _HttpThread = new Thread(_XhrStreamingThreadFunc);
                    break;
                case SockJSSocketProtocol.EventSource:
                    _HttpThread = new Thread(_EventSourceThreadFunc);
                    break;
                case SockJSSocketProtocol.WebSocket:
                    return;
            }

            _HttpThread.Name = "SockJsSocket LongPollingThread";
            _HttpThread.IsBackground = true;
            _HttpThread.Start();

            // Resetting the counter gives three checks at the 20-minute period again before the
            // callback lengthens the period.
            _tryWebSocketConnectTimerCallbackCount = 0;
            _tryWebSocketConnectTimer.Change(_RETRY_WEB_SOCKET_CONNECT_TIMEOUT, _RETRY_WEB_SOCKET_CONNECT_TIMEOUT); // Пробуем переподключится через WebSocket
        }

        /// <summary>
        /// Each POST to /xhr with an empty body returns whatever frames the server buffered. The
        /// first completed poll moves State to Opened and raises Opened. Polling repeats every 100
        /// ms until the socket closes or the protocol changes. A web or other exception raises
        /// ErrorOccurred, with 401 wrapped as CloseNotAuthorizedException, and then closes the
        /// socket.
        /// </summary>
        private void _LongPollingThreadFunc()
        {
            _Protocol = SockJSSocketProtocol.LongPolling;
            State = SocketState.SocketConnecting;
            try
            {
                int randNum = new Random().Next(999);
                string serverId = randNum.ToString("D3");
                Guid guid = Guid.NewGuid();
                string sessionId = guid.ToString();
                _Url_xhr = "https://" + _Url.Host + "/stomp/" + serverId + "/" + sessionId + "/xhr";
                _Url_xhr_send = "https://" + _Url.Host + "/stomp/" + serverId + "/" + sessionId + "/xhr_send";

                if (_WebClient != null)
                {
                    _WebClient.Dispose();
                }

                _WebClient = new TorvoviaWebClient();
                _WebClient.Headers.Add("Cookie", "sid=" + _Sid);
                // Starts at 1. If the protocol changes during a poll, it drops to 0, so the
                // response already received is still delivered before the loop ends.
                int countOfIter = 1;

                while (State != SocketState.SocketClosed && countOfIter > 0)
                {
                    string response;
                    lock (_SendSync)
                    {
                        response = _WebClient.UploadString(_Url_xhr, "");
                    }

                    if (_Protocol != SockJSSocketProtocol.LongPolling)
                    {
                        // В этом месте переключились с LongPoll на другой метод. Не будем тратить трафик.
                        countOfIter--;
                    }

                    if (State == SocketState.SocketConnecting)
                    {
                        State = SocketState.SocketOpened;
                        Log.WriteDebug(string.Format("{0} ({1}) Opened", _Url, _Protocol));
                        Opened(this, new EventArgs());
                    }

                    if (!string.IsNullOrEmpty(response))
                    {
                        Log.WriteDebug(string.Format("{0} ({1}) Receive: {2}", _Url, _Protocol, response));
                        MessageReceived(this, new SockJSSocketMessageReceivedEventArgs(response));
                    }
                    Thread.Sleep(100);
                }
            }
            catch (WebException wex)
            {
                Log.WriteError(string.Format("SockJSSocket url: {0} ({1}) Exception: {2}", _Url, _Protocol, wex));
                // A 401 from the server is reported as CloseNotAuthorizedException so subscribers
                // can tell it from other failures.
                if (((HttpWebResponse) wex.Response) != null && ((HttpWebResponse)wex.Response).StatusCode == HttpStatusCode.Unauthorized)
                {
                    ErrorOccurred(this, new SockJSSocketErrorEventArgs(new CloseNotAuthorizedException("401 Unauthorized (Long polling)")));
                }
                else
                {
                    ErrorOccurred(this, new SockJSSocketErrorEventArgs(wex));
                }
                Close();
            }
            catch (Exception ex)
            {
                Log.WriteError(string.Format( "SockJSSocket url: {0} ({1}) Exception: {2}", _Url, _Protocol, ex) );
                ErrorOccurred(this, new SockJSSocketErrorEventArgs(ex));
                Close();
            }
        }


        /// <summary>
        /// Raises Opened before the first request, unlike long polling, which waits for a response.
        /// Each POST to /xhr_streaming stays open while the server writes lines, and every line is
        /// passed on as one message. When the stream ends, the loop waits one second and posts
        /// again with the same session URL. It stops when State is SocketClosed or the protocol
        /// changes.
        /// </summary>
        private void _XhrStreamingThreadFunc()
        {
            _Protocol = SockJSSocketProtocol.Streaming;
            State = SocketState.SocketConnecting;

            try
            {
                int randNum = new Random().Next(999);
                string serverId = randNum.ToString("D3");

                Guid guid = Guid.NewGuid();
                string sessionId = guid.ToString();


                _Url_xhr_streaming = "https://" + _Url.Host + "/stomp/" + serverId + "/" + sessionId + "/xhr_streaming";
                _Url_xhr_send = "https://" + _Url.Host + "/stomp/" + serverId + "/" + sessionId + "/xhr_send";

                if (_WebClient != null)
                {
                    _WebClient.Dispose();
                }

                _WebClient = new TorvoviaWebClient();
                _WebClient.Headers.Add("Cookie", "sid=" + _Sid);

                while (State != SocketState.SocketClosed && (_Protocol == SockJSSocketProtocol.Streaming))
                {
                    if (State == SocketState.SocketConnecting)
                    {
                        State = SocketState.SocketOpened;
                        Log.WriteDebug(string.Format("{0} ({1}) Opened", _Url, _Protocol));
                        Opened(this, new EventArgs());
                    }


                    var request = TorvoviaHttpRequest.Create(_Url_xhr_streaming);
                    request.AllowWriteStreamBuffering = true;
                    request.Headers.Add("Cookie", "sid=" + _Sid);
                    request.Method = "POST";

                    using (var response = request.GetResponse())
                    using (var stream = response.GetResponseStream())
                    using (var reader = new StreamReader(stream))
                    {
                        // Each line is forwarded unchanged, including any SockJS frame prefix,
                        // because parsing is left to subscribers.
                        while (!reader.EndOfStream && (State != SocketState.SocketClosed) && (_Protocol == SockJSSocketProtocol.Streaming))
                        {
                            string payload = reader.ReadLine();
                            Log.WriteDebug( string.Format( "{0} ({1}) Receive: {2}", _Url, _Protocol, payload ) );
                            MessageReceived(this, new SockJSSocketMessageReceivedEventArgs(payload));
                        }

                        // The loop can leave with data still unread because the socket closed or
                        // the protocol changed. Aborting the request then stops the server stream
                        // instead of draining it.
                        if (!reader.EndOfStream)
                            request.Abort();
                    }
                    System.Threading.Thread.Sleep(1000);
                }
            }
            catch(WebException wex)
            {
                Log.WriteError(string.Format("SockJSSocket url: {0} ({1}) Exception: {2}", _Url, _Protocol, wex));
                // Если пришел StatusCode 401 нужно закрыть сокет и вызвать ивент ошибки
                if (((HttpWebResponse) wex.Response) != null && ((HttpWebResponse)wex.Response).StatusCode == HttpStatusCode.Unauthorized)
                {
                    ErrorOccurred(this, new SockJSSocketErrorEventArgs(new CloseNotAuthorizedException("401 Unauthorized (EventSource)")));
                }
                else
                {
                    ErrorOccurred(this, new SockJSSocketErrorEventArgs(wex));
                }
                Close();
            }
            catch (Exception ex)
            {
                Log.WriteError(string.Format("SockJSSocket url: {0} ({1}) Exception: {2}", _Url, _Protocol, ex) );
                ErrorOccurred(this, new SockJSSocketErrorEventArgs(ex));
                Close();
            }
        }

        /// <summary>
        /// Same pattern as streaming, but the request is a GET to /eventsource. Only lines starting
        /// with "data: " are forwarded, with those six characters removed, so "data: abc" becomes
        /// "abc". Blank lines and other event fields are dropped. Reconnects wait one second, and
        /// exceptions are handled as in the other HTTP loops.
        /// </summary>
        private void _EventSourceThreadFunc()
        {
            _Protocol = SockJSSocketProtocol.EventSource;
            State = SocketState.SocketConnecting;

            try
            {
                int randNum = new Random().Next(999);
                string serverId = randNum.ToString("D3");

                Guid guid = Guid.NewGuid();
                string sessionId = guid.ToString();


                _Url_eventsource = "https://" + _Url.Host + "/stomp/" + serverId + "/" + sessionId + "/eventsource";
                _Url_xhr_send = "https://" + _Url.Host + "/stomp/" + serverId + "/" + sessionId + "/xhr_send";

                if (_WebClient != null)
                {
                    _WebClient.Dispose();
                }

                _WebClient = new TorvoviaWebClient();
                _WebClient.Headers.Add("Cookie", "sid=" + _Sid);

                while (State != SocketState.SocketClosed && (_Protocol == SockJSSocketProtocol.EventSource))
                {
                    if (State == SocketState.SocketConnecting)
                    {
                        State = SocketState.SocketOpened;
                        Log.WriteDebug(string.Format("{0} ({1}) Opened", _Url, _Protocol));
                        Opened(this, new EventArgs());
                    }


                    var request = TorvoviaHttpRequest.Create(_Url_eventsource);
                    request.Headers.Add("Cookie", "sid=" + _Sid);

                    using (var response = request.GetResponse())
                    using (var stream = response.GetResponseStream())
                    using (var reader = new StreamReader(stream))
                    {
                        while (!reader.EndOfStream && (State != SocketState.SocketClosed) && (_Protocol == SockJSSocketProtocol.EventSource))
                        {
                            string payload = reader.ReadLine();
                            if (payload.StartsWith("data: "))
                            {
                                payload = payload.Substring(6);
                                Log.WriteDebug(string.Format("{0} ({1}) Receive: {2}", _Url, _Protocol, payload));
                                MessageReceived(this, new SockJSSocketMessageReceivedEventArgs(payload));
                            }
                        }

                        if (!reader.EndOfStream)
                            request.Abort();
                    }
                    System.Threading.Thread.Sleep(1000);
                }
            }
            catch (WebException wex)
            {
                Log.WriteError(string.Format("SockJSSocket url: {0} ({1}) Exception: {2}", _Url, _Protocol, wex));
                // Если пришел StatusCode 401 нужно закрыть сокет и вызвать ивент ошибки
                if (((HttpWebResponse)wex.Response) != null && ((HttpWebResponse)wex.Response).StatusCode == HttpStatusCode.Unauthorized)
                {
                    ErrorOccurred(this, new SockJSSocketErrorEventArgs(new CloseNotAuthorizedException("401 Unauthorized (EventSource)")));
                }
                else
                {
                    ErrorOccurred(this, new SockJSSocketErrorEventArgs(wex));
                }
                Close();
            }
            catch (Exception ex)
            {
                Log.WriteError(string.Format("SockJSSocket url: {0} ({1}) Exception: {2}", _Url, _Protocol, ex));
                ErrorOccurred(this, new SockJSSocketErrorEventArgs(ex));
                Close();
            }
        }

        #endregion

        #region Пробуем подключится через WebSocket после Long Polling

        /// <summary>
        /// Counts failed WebSocket checks since the last switch to HTTP. Only the value 3 matters,
        /// and it is checked with ==, so the longer period is set once.
        /// </summary>
        private int _tryWebSocketConnectTimerCallbackCount = 0;
        /// <summary>
        /// Created disabled in the constructor and armed only by _SwitchToHttpProtocol. Close and a
        /// successful check disable it, and Dispose releases it.
        /// </summary>
        private Timer _tryWebSocketConnectTimer;

        /// <summary>
        /// If the socket is closed, it calls Open to start a fresh WebSocket cycle. If it is open
        /// over HTTP, it starts a WebSocket handshake. Ok only means the handshake began:
        /// _WebSocket_Opened later switches _Protocol, and the HTTP loops exit when they see that.
        /// In Connecting state nothing happens. For example, checks run at 20, 40 and 60 minutes,
        /// and the third failure moves the next check to 100 minutes later.
        /// </summary>
        private void _TryWebSocketConnectionCallback(object state)
        {
            if (State == SocketState.SocketClosed)
            {
                this.Open();
                return;
            }
            if (State == SocketState.SocketOpened)
            {
                // В основном потоке, похоже, удалось установить соединение.
                if (_Protocol == SockJSSocketProtocol.WebSocket)
                {
                    _tryWebSocketConnectTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    return;
                }

                // Проверяем возможность подключения через WebSocket
                Log.WriteDebug( string.Format( "{0} ({1}) Проверка возможности работы по протоколу WebSocket", _Url, _Protocol ) );
                // Resetting the stage makes the WebSocket close and error handlers ignore events
                // from a handshake that never got going.
                _WebSocketOpeningStage = OpeningStage.Initial;
                if (_InitWebSocket() == WebSocketInitResult.Ok)
                {
                    Log.WriteDebug(string.Format("{0} ({1}) Переключение с протокола {1} на WebSocket", _Url, _Protocol));
                    _tryWebSocketConnectTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    return;
                }

                _tryWebSocketConnectTimerCallbackCount++;
                if (_tryWebSocketConnectTimerCallbackCount == _MAX_COUNT_FREQUENT_TIMER_CALLBACKS)
                {
                    _tryWebSocketConnectTimer.Change(_RETRY_WEB_SOCKET_CONNECT_TIMEOUT*5, _RETRY_WEB_SOCKET_CONNECT_TIMEOUT*5);
                }
            }
        }

        #endregion

        #region Работа через WebSocket

        /// <summary>
        /// Fires on a library thread. If HTTP was active, switching _Protocol ends the HTTP loops.
        /// It then resets the attempt counter, marks the stage Opened and raises Opened again for
        /// subscribers.
        /// </summary>
        private void _WebSocket_Opened(object sender, EventArgs e)
        {
            try
            {
                if (_Protocol == SockJSSocketProtocol.WebSocket)
                {
                    Log.WriteDebug(string.Format("{0} ({1}) Подключен через WebSocket.", _Url, _Protocol));
                }
                else
                {
                    Log.WriteDebug(string.Format("{0} ({1}) WebSocket открыт во время работы по {1}", _Url, _Protocol));
                    _Protocol = SockJSSocketProtocol.WebSocket;
                }

                _countOfReconnectAttempts = 0;
                _WebSocketOpeningStage = OpeningStage.Opened;
                State = SocketState.SocketOpened;
                Opened(this, e);
            }
            catch (Exception ex)
            {
                Log.WriteError(string.Format( "SockJSSocket url: {0} ({1}) Web socket opened error: {2}", _Url, _Protocol, ex) );
            }
        }

        /// <summary>
        /// Ignored while an HTTP transport is active or while the stage is Initial. In both other
        /// stages it sets SocketClosed and raises Closed, and only the opened case is logged.
        /// </summary>
        void _WebSocket_Closed(object sender, EventArgs e)
        {
            if (_Protocol != SockJSSocketProtocol.WebSocket)
                return;
            try
            {
                if (_WebSocketOpeningStage == OpeningStage.Initial)
                    return;

                if (_WebSocketOpeningStage == OpeningStage.Connecting)
                {
                    State = SocketState.SocketClosed;
                    Closed(this, e);
                }
                else
                {
                    Log.WriteDebug(string.Format("{0} ({1}) Closed", _Url, _Protocol));
                    State = SocketState.SocketClosed;
                    Closed(this, e);
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(string.Format( "SockJSSocket url: {0} ({1}) Web socket closed error: {2}", _Url, _Protocol, ex) );
            }
        }

        /// <summary>
        /// Sets State to Connecting, then sorts the error. A CloseNotAuthorizedException closes the
        /// socket and raises ErrorOccurred and Closed. A BadRequestException falls back to
        /// streaming. Other errors are ignored in Initial stage, close the socket in Connecting
        /// stage, and on an opened socket trigger a reconnect.
        /// </summary>
        void _WebSocket_Error(object sender, SuperSocket.ClientEngine.ErrorEventArgs e)
        {
            if (_Protocol != SockJSSocketProtocol.WebSocket)
                return;

            State = SocketState.SocketConnecting;
            try
            {
                Log.WriteWarning(string.Format("SockJSSocket url: {0} ({1}) {2}", _Url, _Protocol,
                                               "Exception: " + e.Exception));

                if ((e.Exception) is CloseNotAuthorizedException)
                {
                    ErrorOccurred(this, new SockJSSocketErrorEventArgs(e.Exception));
                    Log.WriteDebug(string.Format("{0} ({1}) Closed (by web socket error handler)", _Url, _Protocol));
                    State = SocketState.SocketClosed;

                    Closed(this, e);
                }
                else if ((e.Exception) is BadRequestException)
                {
                    Log.WriteDebug(string.Format("{0} ({1}) Сервер ответил BadRequest.", _Url, _Protocol));
                    _SwitchToHttpProtocol(SockJSSocketProtocol.Streaming);
                }
                    
                else
                {
                    if (_WebSocketOpeningStage == OpeningStage.Initial)
                        return;

                    if (_WebSocketOpeningStage == OpeningStage.Connecting)
                    {
                        State = SocketState.SocketClosed;
                        Closed(this, e);
                    }
                    else
                    {
                        Log.WriteDebug(string.Format("{0} ({1}) Ошибка WebSocket. Начало переподключения будет через минуту.", _Url, _Protocol));
                        //Не надо спамить в контакт, лучше подождать минуту.
                        int cycle = _connectionCycle;
                        System.Threading.Thread.Sleep(_CONNECT_RETRY_INTERVAL);
                        if (cycle != _connectionCycle)
                            return;
                        _OpenThreadFunc();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(string.Format("SockJSSocket url: {0} ({1}) Web socket error: {2}", _Url, _Protocol, ex) );
            }
        }

        /// <summary>
        /// Messages are forwarded only while _Protocol is WebSocket. A socket opened during the
        /// timer check delivers nothing until _WebSocket_Opened has switched the protocol.
        /// </summary>
        void _WebSocket_MessageReceived(object sender, MessageReceivedEventArgs e)
        {
            if (_Protocol != SockJSSocketProtocol.WebSocket)
                return;

            try
            {
                Log.WriteDebug(string.Format("{0} ({1}) Receive: {2}", _Url, _Protocol, e.Message));
                MessageReceived(this, new SockJSSocketMessageReceivedEventArgs(e.Message));
            }
            catch(Exception ex)
            {
                Log.WriteError( string.Format("SockJSSocket url: {0} ({1}) Message received error: {2}", _Url, _Protocol, ex) );
            }
        }
        #endregion

    }
}
