/*
 * Keeps one STOMP-over-SockJS client per account in a static registry and turns raw SockJS frames
 * into per-event callbacks. GetStompClient creates a client, or, when the sid of an existing one
 * changes, detaches and closes its socket and opens a new one; Open builds the socket on a
 * background thread and hooks its events. Incoming frames drive the protocol: an open frame sends
 * CONNECT, CONNECTED starts a thread that fetches a hash over HTTP and sends SUBSCRIBE, RECEIPT
 * raises Opened, and MESSAGE frames are parsed and passed to handlers keyed by lower-cased event
 * type. A nested reopen assistant runs a one-shot timer that either closes a silent socket or
 * reopens a closed one, and heartbeats, messages and close events keep rescheduling it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Lib;
using Json;
using Lib.Nets;
using System.Threading;
using WebSocket4Net;
using System.IO;

namespace Stomp {
	/// <summary>
	/// Payload handed to message handlers; Channel receives the decoded event type of the frame,
	/// not a destination header.
	/// </summary>
	public class StompMessageEventArgs : EventArgs {
		public AccountID AccountID { get; set; }
		public string Message { get; set; }
		public string Channel { get; set; }

		public StompMessageEventArgs(AccountID accountID, string message, string channel) {
			AccountID = accountID;
			Message = message;
			Channel = channel;
		}
	}

    public class StompOpenEventArgs : EventArgs {
        public StompClient Client { get; set; }
        public StompOpenEventArgs(StompClient client) {
            Client = client;
        }
    }

    /// <summary>
    /// IsUnauthorized401 is filled from the client's IsUnauthorized flag at the moment the socket
    /// reports a close.
    /// </summary>
    public class StompCloseEventArgs : EventArgs {
        public StompClient Client { get; set; }
        public Boolean IsUnauthorized401 { get; set; }
        public StompCloseEventArgs(StompClient client, Boolean isUnauthorized401 = false) {
            Client = client;
            IsUnauthorized401 = isUnauthorized401;
        }
    }

    public class StompClient : IDisposable {
        /// <summary>
        /// Registry of live clients, one per account; every read and write of it is done under
        /// lock(_Clients).
        /// </summary>
        private static Dictionary<AccountID, StompClient> _Clients = new Dictionary<AccountID, StompClient>();
        /// <summary>
        /// Shared by all clients: it is written only when a new client is created and read by
        /// _Subscribe, so the most recently created client's session id is used by every later
        /// subscription.
        /// </summary>
        private static string _SessionId = null;

        public event StompCloseHandler Closed;
        public event StompOpenHandler Opened;


        private AccountID _AccountID;
        private string _Sid;
        private SockJSSocket _Socket;
        private StompClientReopenAssistant _ReopenAssistant;

        private Boolean _isDisposed = false;

        /// <summary>
        /// Keys are lower-cased event types, so lookups are case-insensitive; guarded by
        /// lock(_Handlers) except in _Close, which swaps in a new dictionary.
        /// </summary>
        private Dictionary<string, List<StompMessageHandler>> _Handlers = new Dictionary<string, List<StompMessageHandler>>();
        private StompMessageHandler _AnyMessageHandler;

        /// <summary>
        /// Private so clients come only from GetStompClient; a null sid throws, and the connection
        /// attempt begins before the constructor returns.
        /// </summary>
        private StompClient(AccountID accountID, string sid) {
            if (sid == null) { throw new ArgumentNullException(); }
            _AccountID = accountID;
            _Sid = sid;
            _ReopenAssistant = new StompClientReopenAssistant(this);
            Opened += new StompOpenHandler(terminator);
            Closed += new StompCloseHandler(terminator);
            Open();
        }

        /// <summary>
        /// Empty subscriber attached to Opened and Closed so both events always have a handler and
        /// the direct invocations in _InitStompSocketConnection and _SockJSSocket_OnClosed do not
        /// hit a null delegate.
        /// </summary>
        private void terminator(object sender, EventArgs args) {
        }

        public string Sid {
            get { return _Sid; }
        }
        public AccountID AccountID {
            get { return _AccountID; }
        }
        /// <summary>
        /// Reports SocketClosed while no socket has been built yet or after _Abort cleared it.
        /// </summary>
        public SocketState State {
            get {
                if (_Socket == null) { return SocketState.SocketClosed; }
                return _Socket.State;
            }
        }
        public Boolean IsUnauthorized { get; private set; }

        /// <summary>
        /// Returns the registered client for the account or creates one. When the sid differs, the
        /// old socket's handlers are detached first so its close does not raise Closed or start the
        /// reopen timer, the timer is stopped, and IsUnauthorized is cleared because Open refuses
        /// to run while it is set. The sessionId argument is stored only on the creation path.
        /// </summary>
        public static StompClient GetStompClient(AccountID accountID, string sidValue, string sessionId) {
            lock (_Clients) {
                StompClient client = null;
                if (_Clients.ContainsKey(accountID)) {
                    client = _Clients[accountID];
                    if (client.Sid != sidValue) {
                        Log.WriteDebug(String.Format("Обновление SID для {0}", accountID));

                        client._Sid = sidValue;
                        if (client._Socket != null) {
                            Log.WriteDebug(String.Format("_Socket != null для {0}", accountID));
                            // Removal with a freshly built delegate works because delegates
                            // compare equal when target and method match.
                            client._Socket.Opened -= new EventHandler(client._SockJSSocket_OnOpened);
                            client._Socket.Closed -= new EventHandler(client._SockJSSocket_OnClosed);
                            client._Socket.ErrorOccurred -= new EventHandler<SockJSSocketErrorEventArgs>(client._SockJSSocket_OnError);
                            client._Socket.MessageReceived -= new EventHandler<SockJSSocketMessageReceivedEventArgs>(client._Socket_OnMessageReceived);

                            client._ReopenAssistant.Stop();
                            client._Socket.Close();
                        }
                        client.IsUnauthorized = false;
                        client.Open();
                    }
                    Log.WriteDebug(String.Format("Return existing client. AccountID = {0}", accountID));
                    return _Clients[accountID];
                }

                Log.WriteDebug("(" + accountID + ") Creating new client");
                StompClient._SessionId = sessionId;
                _Clients.Add(accountID, new StompClient(accountID, sidValue));

                return _Clients[accountID];
            }
        }
        /// <summary>
        /// Returns null both when the account has no client and when the lookup throws.
        /// </summary>
        public static StompClient FindStompClient(AccountID accountID) {
            try {

                lock (_Clients) {
                    if (_Clients.ContainsKey(accountID)) {
                        Log.WriteDebug(String.Format("Return existing client. AccountID = {0}", accountID));
                        return _Clients[accountID];
                    }
                }
                Log.WriteDebug(String.Format("Client not exist. AccountID = {0}", accountID));
                return null;
            } catch (Exception ex) {
                Log.WriteError(String.Format("Ошибка при попытке получить stomp client. AccountID = {0}. Exception {1}", accountID, ex));
                return null;
            }
        }
        /// <summary>
        /// Disposes the socket and clears the reference but leaves socket handlers and the registry
        /// entry untouched.
        /// </summary>
        public static void AbortStompClient(AccountID accountID) {
            lock (_Clients) {
                if (_Clients.ContainsKey(accountID)) {
                    _Clients[accountID]._Abort();
                }
            }
        }
        /// <summary>
        /// Unlike AbortStompClient, this also drops every handler and removes the client from the
        /// registry.
        /// </summary>
        public static void CloseStompClient(AccountID accountID) {
            lock (_Clients) {
                if (_Clients.ContainsKey(accountID)) {
                    _Clients[accountID]._Close();
                }
            }
        }
        public void SetAnyMessageHandler(StompMessageHandler handler) {
            _AnyMessageHandler = handler;
        }
        /// <summary>
        /// Null or empty event types are ignored; the same handler may be added twice and is then
        /// called twice per message.
        /// </summary>
        public void On(String eventType, StompMessageHandler handler) {
            if (String.IsNullOrEmpty(eventType)) { return; }

            Log.WriteDebug("(" + _AccountID + ") Register handler on event \"" + eventType + "\"");
            try {
                String key = eventType.ToLower();
                lock(_Handlers) {
                    if (!_Handlers.ContainsKey(key)) {
                        _Handlers.Add(key, new List<StompMessageHandler>());
                    }

                    _Handlers[key].Add(handler);
                }
            } catch (Exception ex) {
                Log.WriteError("(" + _AccountID + ") Register handler on event \"" + eventType + "\" error: " + ex);
            }
        }
        /// <summary>
        /// List.Remove drops only the first occurrence, so a handler added twice needs two calls.
        /// </summary>
        public void Un(String eventType, StompMessageHandler handler) {
            if (String.IsNullOrEmpty(eventType)) { return; }

            Log.WriteDebug("(" + _AccountID + ") Unregister handler from event \"" + eventType + "\"");
            try {
                String key = eventType.ToLower();
                lock(_Handlers) {
                    if (!_Handlers.ContainsKey(key)) { return; }

                    if (_Handlers[key].Contains(handler)) {
                        _Handlers[key].Remove(handler);
                    }
                }
            } catch (Exception ex) {
                Log.WriteError("(" + _AccountID + ") Unregister handler from event \"" + eventType + "\" error: " + ex);
            }
        }
        /// <summary>
        /// For a handler registered twice under "x", the copied list holds two matches, so the
        /// inner Un runs twice and both copies go.
        /// </summary>
        public void Un(StompMessageHandler handler) {
            if (handler == null) { return; }

            Log.WriteDebug("(" + _AccountID + ") Unregister all same handlers");
            try {
                lock(_Handlers) {
                    foreach (var handlers in _Handlers) {
                        foreach (StompMessageHandler h in handlers.Value.ToList()) {
                            if (h == handler) {
                                // Removes the handler from every event list that holds it; the list
                                // is copied so the nested Un call may change it, and that call takes
                                // the same lock again, which is allowed because the lock is reentrant.
                                Un(handlers.Key, handler);
                            }
                        }
                    }
                }
            } catch (Exception ex) {
                Log.WriteError("(" + _AccountID + ") Unregister all same handlers error: " + ex);
            }
        }
        /// <summary>
        /// Drops the whole list for the event, removing every handler registered under it.
        /// </summary>
        public void Un(String eventType) {
            if (String.IsNullOrEmpty(eventType)) { return; }

            Log.WriteDebug("(" + _AccountID + ") Unregister event \"" + eventType + "\"");
            try {
                String key = eventType.ToLower();
                lock(_Handlers) {
                    if (_Handlers.ContainsKey(key)) {
                        _Handlers.Remove(key);
                    }
                }
            } catch (Exception ex) {
                Log.WriteError("(" + _AccountID + ") Unregister event \"" + eventType + "\" error: " + ex);
            }
        }
        /// <summary>
        /// Does nothing while a socket exists in any state other than closed, or while the account
        /// is flagged unauthorized; the connect runs on a background thread so callers are not
        /// blocked by socket setup.
        /// </summary>
        public void Open() {
            if (_Socket != null && _Socket.State != SocketState.SocketClosed) { return; }
            if (IsUnauthorized) { return; }

            Thread thread = new Thread(new ThreadStart(_InitStompSocketConnection));
            thread.Name = "StompClient InitStompSocketConnection";
            thread.IsBackground = true;
            thread.Start();
        }
        /// <summary>
        /// Polls State once per second; the counter is decremented before the test, so 50 allows at
        /// most 49 sleeps, roughly 49 seconds, before giving up and returning false.
        /// </summary>
        public Boolean CheckConnection() {
            SocketState state;
            Int32 counterDelay = 50;

            while ((state = State) != SocketState.SocketOpened &&
                   (counterDelay = counterDelay - 1) > 0) {
                Thread.Sleep(1000);
            }

            if (state != SocketState.SocketOpened) {
                return false;
            }

            return true;
        }

    #region private methods

        /// <summary>
        /// Exceptions from disposal are logged and swallowed.
        /// </summary>
        private void _Abort() {
            try {
                if (_Socket != null) {
                    _Socket.Dispose();
                    _Socket = null;
                }
            } catch (Exception ex) {
                Log.WriteError(String.Format("Error: {0}",ex));
            }
        }
        /// <summary>
        /// Acts only when a socket exists, so a client whose socket is null stays registered.
        /// Handlers are detached before closing so the close raises no Closed event and schedules
        /// no reopen; an unauthorized socket is disposed rather than closed.
        /// </summary>
        private void _Close(){
            if (_Socket != null) {
                Log.WriteDebug("(" + _AccountID + ")");
                try {
                    _Socket.Opened -= new EventHandler(_SockJSSocket_OnOpened);
                    _Socket.Closed -= new EventHandler(_SockJSSocket_OnClosed);
                    _Socket.ErrorOccurred -= new EventHandler<SockJSSocketErrorEventArgs>(_SockJSSocket_OnError);
                    _Socket.MessageReceived -= new EventHandler<SockJSSocketMessageReceivedEventArgs>(_Socket_OnMessageReceived);

                    _ReopenAssistant.Stop();
                    if (IsUnauthorized) {
                        _Socket.Dispose();
                    } else {
                        _Socket.Close();
                    }
                } catch (Exception ex) {
                    Log.WriteError(ex.ToString());
                }

                Log.WriteDebug("(" + _AccountID + ") Cleaning _Handlers");
                // Replacing the dictionary drops every event registration; _AnyMessageHandler is
                // kept.
                _Handlers = new Dictionary<string, List<StompMessageHandler>>();

                lock (_Clients) {
                    if (_Clients.ContainsKey(_AccountID)) {
                        try {
                            _Clients.Remove(_AccountID);
                        } catch {
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Runs on the thread started by Open; handlers are attached before Open(true) so no socket
        /// event is missed.
        /// </summary>
        private void _InitStompSocketConnection() {
              try {
                Log.WriteDebug(String.Format("для {0}",_AccountID));
                _Socket = new SockJSSocket(_AccountID.UrlToString(), _Sid);
                _Socket.Opened += _SockJSSocket_OnOpened;
                _Socket.Closed += _SockJSSocket_OnClosed;
                _Socket.ErrorOccurred += _SockJSSocket_OnError;
                _Socket.MessageReceived += _Socket_OnMessageReceived;

                _Socket.Open(true);
            }
            catch {
                  // If socket setup fails, the client reports a close so listeners see the
                  // failure, and a reconnect timer is started unless the account is unauthorized.
                  if (_Socket != null) {
                      _Socket.Close();
                  }
                  Closed.Invoke(this, null);
                  if (!IsUnauthorized) {
                      _ReopenAssistant.Start(StompClientReopenReason.CloseEventReason);
                  }
            }
        }
        /// <summary>
        /// Runs on its own thread after CONNECTED because it performs a blocking HTTP request. It
        /// reads result.user from the hash endpoint using the sid cookie, strips an "xp-" prefix
        /// from the domain and builds the subscription id; e.g. session "s1", host "xp-abc" and
        /// hash "h" give id "s1-abc-h" and destination /exchange/abc:h. Any failure is logged and
        /// the socket closed, which leads to Closed and a reopen.
        /// </summary>
        private void _Subscribe() {
            try{
                if (_Socket.State != SocketState.SocketOpened) {
                    return;
                }

                var host = _AccountID.Domain;
                var userDomainURL = _AccountID.UrlToString();
                var response = "";
                using (TorvoviaWebClient wc = new TorvoviaWebClient()){
                    wc.Headers.Add("Cookie", String.Format("sid={0};", _Sid));
                    response = wc.DownloadString(userDomainURL + "/!hash/");
                }

                var jsonWsp = JsonConvert.Deserialize<JsonObject>(response);
                var jResult = (JsonObject)jsonWsp["result"];
                var userHashKey = "user";
                if (jResult.ContainsKey(userHashKey)) {
                    var userHashValue = (string)(JsonString)jResult[userHashKey];
                    if (host.StartsWith("xp-")) {
                        host = host.Remove(0, 3);
                        Log.WriteDebug("Remove \"xp-\" prefix from host: " + host);
                    }
                    if (_SessionId == null) {
                        throw new Exception("StompClient. Идентификатор сессии не может быть получен");
                    }
                    var subscribeId = _SessionId + "-" + host + "-" + userHashValue;
                    // The frame is a JSON array with one string whose newlines and NUL terminator
                    // are written as escape sequences; the receipt header equals the user hash,
                    // and the server's RECEIPT reply is what raises Opened.
                    var jsonMessageBody = "[\"SUBSCRIBE\\nreceipt:" + userHashValue + "\\npersistent:true\\nid:" + subscribeId + "\\ndestination:/exchange/" + host + ":" + userHashValue + "\\nauto-delete:false\\n\\n\\u0000\"]";
                    _Socket.Send(jsonMessageBody);
                }
                else {
                    throw new Exception("StompClient. Отсутствует hash-код для канала \"user\".");
                }
            }
            catch (Exception e) {
                Log.WriteError(e.ToString());
                _Socket.Close();
            }
        }
        private void _ProcessMessage(string originalMessage){
            try {
                string message = originalMessage.Substring("a[".Length, originalMessage.LastIndexOf("\\u0000") - "a[".Length);

                string[] lineDelimiter = new string[] { "\\u0000\",", "\\u0000\\n\"," };
                string[] messages = message.Split(lineDelimiter, StringSplitOptions.RemoveEmptyEntries);

                foreach (string msg in messages) {
                    // The start offset skips the opening quote, MESSAGE and the two-character
                    // escaped newline, ten characters in all; the headers end at the first escaped
                    // blank line.
                    int start = "\"MESSAGE\\n".Length, end = msg.IndexOf("\\n\\n");
                    string headers = msg.Substring(start, end - start);
                    string body = msg.Substring(end + "\\n\\n".Length, msg.Length - end - "\\n\\n".Length);

                    _ProcessOneMessage(headers, body);
                }
            } catch (Exception ex) {
                Log.WriteError(ex.ToString());
            }
        }
        /// <summary>
        /// Headers are split on the escaped newline text and each line on ':' keeping the first two
        /// parts; a repeated header name or a missing event-type header throws, which the caller
        /// logs.
        /// </summary>
        private void _ProcessOneMessage(string headers, string body) {
            var headerLines = headers.Split(new string[] { "\\n" }, StringSplitOptions.RemoveEmptyEntries);
            var headerDict = new Dictionary<string, string>();
            foreach (string headerLine in headerLines) {
                var headerValues = headerLine.Split(':');
                headerDict.Add(headerValues[0], headerValues[1]);
            }
            // The raw header value is wrapped in quotes and read as a JSON string literal, which
            // turns its escape sequences into real characters.
            string eventType = "\"" + headerDict["event-type"] + "\"";

            using (var stringReader = new System.IO.StringReader(eventType)) {
                using (var jsonParser = new JsonParser(stringReader, true)) {
                    eventType = jsonParser.ParseString().Value;
                }
            }

            List<StompMessageHandler> handlers = null;
            lock(_Handlers) {
                // On lower-cases keys, so the event type is lower-cased for the lookup as well; the
                // list is copied under the lock.
                _Handlers.TryGetValue(eventType.ToLower(), out handlers);
                if (handlers != null) { handlers = handlers.ToList(); }
            }

            // Nothing is built when neither an event-specific nor a catch-all handler exists.
            if (handlers == null && _AnyMessageHandler == null) { return; }

            string message = body;
            // A body starting with a quote loses its first and last characters, so "\"abc\""
            // becomes abc.
            if (message.Length >= 2 && message.StartsWith("\"")) {
                message = message.Substring(1, message.Length - 2);
            }
            var args = new StompMessageEventArgs(_AccountID, message, eventType);

            if (handlers != null) {
                Log.WriteDebug("(" + _AccountID + ") Fire event " + eventType + " for " + handlers.Count + " handlers");
                // A copy of the handler list is walked outside the lock, so adding or removing a
                // handler for this event during dispatch does not disturb the foreach.
                foreach (var handler in handlers) {
                    handler(this, args);
                }
            }
            // The catch-all handler runs after any event-specific handlers, and also when none are
            // registered for the event.
            if (_AnyMessageHandler != null) {
                _AnyMessageHandler(this, args);
            }
        }
    #endregion

    #region event handler methods
        /// <summary>
        /// A successful open clears the unauthorized flag so later Open calls and reopens are
        /// allowed again.
        /// </summary>
        private void _SockJSSocket_OnOpened(object sender, EventArgs e) {
            IsUnauthorized = false;
            Log.WriteDebug(String.Format("StompClient url: {0} (accountID: {1}) SockJsSocket opened",_AccountID.UrlToString(),_AccountID));
        }
        /// <summary>
        /// A CloseNotAuthorizedException sets the flag that later blocks Open, reopen timers and
        /// the socket reuse path in _Close.
        /// </summary>
        private void _SockJSSocket_OnError(object sender, SockJSSocketErrorEventArgs e) {
            if (e.Exception != null && e.Exception is CloseNotAuthorizedException) {
                IsUnauthorized = true;
            }
            Log.WriteError(String.Format("url: {0} SockJsSocket error {1}",_AccountID,e.Exception));
        }
        /// <summary>
        /// Listeners learn whether the close was unauthorized; otherwise the reopen timer calls
        /// Open after 60 seconds.
        /// </summary>
        private void _SockJSSocket_OnClosed(object sender, EventArgs e) {
            Log.WriteDebug(String.Format("url: {0} SockJsSocket closed",_AccountID));
            Closed(this, new StompCloseEventArgs(this, IsUnauthorized));
            if (!IsUnauthorized) {
                _ReopenAssistant.Start(StompClientReopenReason.CloseEventReason);
            }

        }
          
        /// <summary>
        /// Dispatches on the SockJS frame prefix: h heartbeat, o open, a[ data frames told apart by
        /// their STOMP command, c[ close; any other frame is ignored. Heartbeats and MESSAGE frames
        /// restart the 90-second silence timer.
        /// </summary>
        private void _Socket_OnMessageReceived(object sender, SockJSSocketMessageReceivedEventArgs e) {
            string receivedMessage = e.Message;
            if (receivedMessage.Length <= 0) {
                return;
            }
            char receivedChar = receivedMessage[0];

            if (receivedChar.Equals('h')){ // "h" heartbeat message
                _Socket.Send("[\"\\n\"]");
                _ReopenAssistant.Start(StompClientReopenReason.NoHeartbeatReason);
            }
            else if (receivedMessage[0].Equals('o')) { // "o" - Open frame. no data - server side just opened
                // The CONNECT frame offers STOMP versions 1.1 and 1.0 and a heart-beat header of
                // 60000,0; CONNECTED is expected in reply.
                _Socket.Send("[\"CONNECT\\naccept-version:1.1,1.0\\nheart-beat:60000,0\\nhost:/\\nlogin:stomp_user\\npasscode:STOMP_PASSCODE\\n\\n\\u0000\"]");
            }
            else if (receivedMessage.StartsWith("a[\"MESSAGE")) {
                _ProcessMessage(receivedMessage);
                _ReopenAssistant.Start(StompClientReopenReason.NoHeartbeatReason);
            }
            else if (receivedMessage.StartsWith("a[\"CONNECTED")) {
                Log.WriteDebug(String.Format("StompClient url: {0} STOMP Connected",_AccountID));
                // Subscription runs on a separate thread so its HTTP request does not block the
                // socket's message callback.
                Thread thread = new Thread(new ThreadStart(_Subscribe));
                thread.Name = "StompClient Subscribe";
                thread.IsBackground = true;
                thread.Start();
                _ReopenAssistant.Start(StompClientReopenReason.NoHeartbeatReason);	// в плановом режиме НЕ будет первым условием
            }
            else if (receivedMessage.StartsWith("a[\"RECEIPT")) {
                if (Opened != null) {
                    Opened(this, new StompOpenEventArgs(this));
                }
            }
            else if (receivedMessage.StartsWith("c[")) {
                // A server close frame is answered by closing the socket, which raises Closed and
                // may schedule a reopen.
                _Socket.Close();
            }
        }
    #endregion
        /// <summary>
        /// Disposes only the socket; the registry entry, handlers and reopen timer are left as they
        /// are.
        /// </summary>
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Repeated calls do nothing after the first; the finalizer path passes false and touches
        /// no managed objects.
        /// </summary>
        protected virtual void Dispose(Boolean disposing) {
            if (_isDisposed) { return; }
            if (disposing) {
                if (_Socket != null) {
                    _Socket.Dispose();
                }
            }
            _isDisposed = true;
        }
        ~StompClient() {
            Dispose(false);
        }

        /// <summary>
        /// UnspecifiedReason has no case in Start, so it never schedules the timer.
        /// </summary>
        private enum StompClientReopenReason {
            UnspecifiedReason,
            NoHeartbeatReason,
            CloseEventReason,
        }

        /// <summary>
        /// Wraps one System.Threading.Timer used as a one-shot: Start always stops it and sets a
        /// new due time, so the latest call wins, and each heartbeat pushes the deadline another 90
        /// seconds out.
        /// </summary>
        private class StompClientReopenAssistant {
            /// <summary>
            /// Due times in milliseconds: 90 seconds of silence before closing, 60 seconds after a
            /// close before reopening.
            /// </summary>
            private static int _NoHeartbeatReopenTimeout = 90000;
            private static int _CloseEventReopenTimeout = 60000;

            private StompClientReopenReason _Reason;
            private StompClient _Client;
            private System.Threading.Timer _ReopenTimer;

            public StompClientReopenAssistant(StompClient client) {
                _Reason = StompClientReopenReason.UnspecifiedReason;
                _Client = client;
                // Created without a due time, so the timer stays idle until Start sets one.
                _ReopenTimer = new System.Threading.Timer(_ReopenTimerCallback);
            }
            /// <summary>
            /// The timer is disposed only when the assistant itself is finalized.
            /// </summary>
            ~StompClientReopenAssistant() {
                _ReopenTimer.Dispose();
            }

            public void Start(StompClientReopenReason reason) {
                Stop();
                _Reason = reason;
                switch(_Reason) {
                    case StompClientReopenReason.NoHeartbeatReason: _ReopenTimer.Change(_NoHeartbeatReopenTimeout, Timeout.Infinite); break;
                    case StompClientReopenReason.CloseEventReason: _ReopenTimer.Change(_CloseEventReopenTimeout, Timeout.Infinite); break;
                }
            }

            public void Stop() {
                _ReopenTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }

            /// <summary>
            /// A missed heartbeat closes the socket, whose Closed handler then schedules a
            /// CloseEventReason reopen, so silence leads to a reconnect about 60 seconds later;
            /// errors, such as a null socket, are logged.
            /// </summary>
            private void _ReopenTimerCallback(Object state) {
                Stop();
                try {
                    switch(_Reason){
                        case StompClientReopenReason.NoHeartbeatReason: {
                            Log.WriteDebug("Нет heartbeat от " + _Client._AccountID.UrlToString() + ". Закрытие сокета");
                            _Client._Socket.Close();
                            break;
                        }
                        case StompClientReopenReason.CloseEventReason: {
                            Log.WriteDebug("Начало переподключения по таймеру для " + _Client._AccountID.UrlToString());
                            _Client.Open();
                            break;
                        }
                    }
                } catch (Exception ex) {
                    Log.WriteError(String.Format("Ошибка: {0}",ex));
                }
            }
        }
    }

	/// <summary>
	/// Carries the raw text of one SockJS frame to StompClient's dispatcher.
	/// </summary>
	public class SockJSSocketMessageReceivedEventArgs : EventArgs {
		public string Message { get; private set; }

		public SockJSSocketMessageReceivedEventArgs(string message) {
			Message = message;
		}
	}

	/// <summary>
	/// Carries the exception behind a socket error; StompClient checks it for
	/// CloseNotAuthorizedException.
	/// </summary>
	public class SockJSSocketErrorEventArgs : EventArgs {
		public Exception Exception { get; private set; }

		public SockJSSocketErrorEventArgs(Exception ex) {
			Exception = ex;
		}
	}



}
