using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Windows.Forms;
using Fleck;
using Lib;

namespace Launcher
{
    public class WebSocketListener : IEntryPoint
    {        
        public const int WEB_SOCKET_PORT = 8181;
        public const int SECURE_WEB_SOCKET_PORT = 8484;
        private const string CERTIFICATE_FILENAME = @"certificate.p12";
        private const string PRIVATE_KEY_PASSWORD = @"<private-key-password>";
        private Guid _EntryPointId = Guid.NewGuid();

        private WebSocketServer _WebSocketServer;        
        /// <summary>
        /// Keyed by the Fleck connection id, which is also the socket id that Send,
        /// ConnectionInfoById and the events use.
        /// </summary>
        private Dictionary<Guid, Connection> _AllConnetions = new Dictionary<Guid, Connection>();
        private EntryPointType _EntryPointType;
        /// <summary>
        /// Returned by DefaultPort. It is set from the listener type, not from the port the server
        /// listens on.
        /// </summary>
        private int _Port = WEB_SOCKET_PORT;
        private string _Label = "WebSocketListener";

        public bool AbortRequests
        { get; private set; }
       
        #region EventHandler
        public event MessageHandler Message;
        public event CloseHandler Close;
        public event ErrorHandler Error;
        #endregion

        public WebSocketListener(EntryPointType type = EntryPointType.WEB_SOCKET, int port = WEB_SOCKET_PORT)
        {
            try
            {
                _EntryPointType = type;                
                switch (_EntryPointType)
                {
                    case EntryPointType.WEB_SOCKET:
                        _Port = WEB_SOCKET_PORT;
                        _Label = "WebSocketListener";
                        _WebSocketServer = new WebSocketServer("ws://127.0.0.1:" + port);
                        break;
                    case EntryPointType.SECURE_WEB_SOCKET:
                        _Port = SECURE_WEB_SOCKET_PORT;
                        _Label = "SecureWebSocketListener";
                        _WebSocketServer = new WebSocketServer("wss://127.0.0.1:" + port);
                        // A wss server needs this certificate. If the file is missing or
                        // unreadable, the constructor throws, and the exception is logged and
                        // rethrown.
                        _WebSocketServer.Certificate = new X509Certificate2(Path.Combine(Application.StartupPath, CERTIFICATE_FILENAME), PRIVATE_KEY_PASSWORD);
                        break;
                    // For an unknown type, no server is created or started and the constructor
                    // returns without throwing.
                    default:
                        {
                            Log.WriteError("Неизвестный тип слушателя websocket. Слушатель не создан.");
                            return;
                        }
                }
                Log.WriteDebug("Создан слушатель " + _Label + " " + _WebSocketServer.Location);
                // Fleck runs this callback once for each new client. It binds that socket's events
                // to the instance handlers, capturing the socket so each handler knows its
                // connection.
                _WebSocketServer.Start(socket =>
                {
                    socket.OnOpen = () => OnOpen(socket);
                    socket.OnMessage = message => OnMessage(socket, message);
                    socket.OnClose = () => OnClose(socket);
                    socket.OnError = ex => OnError(socket, ex);
                });
                AbortRequests = false;
            }
            catch (Exception ex)
            {
                Log.WriteError(_Label + " exception " + ex);
                throw ex;
            }
        }
        /// <summary>
        /// Abort runs first so callbacks that arrive late drop their work. The connections are
        /// copied under the lock and closed outside it, so close handlers that take the same lock
        /// are not blocked.
        /// </summary>
        ~WebSocketListener()
        {
            try
            {
                Log.WriteDebug("~" + _Label);
                Abort();
            }
            catch (Exception ex)
            {
                Log.WriteError(_Label + " exception" + ex);
            }
            List<Connection> allConnectionCopy;
            lock (((ICollection)_AllConnetions).SyncRoot)
            {
                allConnectionCopy = new List<Connection>(_AllConnetions.Values);
            }            
            foreach (Connection el in allConnectionCopy)
            {
                try
                {
                    el.Close();                    
                    Close = null;
                }
                catch (Exception ex)
                {
                    Log.WriteError(_Label + " exception" + ex.ToString());
                }
            }
            _WebSocketServer.Dispose();
        }

        #region Public methods 

        public Guid Id()
        {
            return _EntryPointId;
        }

        public EntryPointType Type()
        {   
            return _EntryPointType;
        }

        public int DefaultPort()
        { 
            return _Port;
        }

        /// <summary>
        /// Returns true only when the id is registered and the underlying Send did not throw. An
        /// unknown id logs a warning and returns false. The send itself happens while the lock is
        /// held.
        /// </summary>
        public bool Send(Guid socketID, string data)
        {
            bool sendResult = false;
            try
            {
                lock (((ICollection)_AllConnetions).SyncRoot)
                {
                    if (_AllConnetions.ContainsKey(socketID))
                    {
                        Log.WriteDebug("onSend " + socketID + ": " + data);
                        _AllConnetions[socketID].Send(data);
                        sendResult = true;
                    }
                    else
                        Log.WriteWarning("Не удается ответить клиенту " + socketID + ". Соединение разорвано.");
                }
            }
            catch (Exception ex)
            {
                Log.WriteError("Exception " + ex);
            }
            return sendResult;         
        }

        /// <summary>
        /// Returns the snapshot of id, client address and port taken when the connection was
        /// registered, or null for an unknown id.
        /// </summary>
        public ConnectionInfo ConnectionInfoById(Guid socketID)
        {
            lock (((ICollection)_AllConnetions).SyncRoot)
            {
                if (_AllConnetions.ContainsKey(socketID))
                    return _AllConnetions[socketID].Info;
            }
            return null;
        }

        /// <summary>
        /// One-way: only the constructor sets AbortRequests to false, so repeated calls return
        /// early and log nothing.
        /// </summary>
        public void Abort()
        {
            if (AbortRequests)
                return;

            Log.WriteDebug(_Label);
            AbortRequests = true;
        }

        #endregion

        #region Private methods
        /// <summary>
        /// Tolerates an id that is already gone, so both OnClose and OnError may call it for the
        /// same socket. The socket is closed only if Fleck still reports it available.
        /// </summary>
        private void _RemoveConnection(IWebSocketConnection socket)
        {
            Log.WriteDebug(_Label);
            try
            {
                lock (((ICollection)_AllConnetions).SyncRoot)
                {
                    if (_AllConnetions.ContainsKey(socket.ConnectionInfo.Id))
                        _AllConnetions.Remove(socket.ConnectionInfo.Id);
                }
                if (socket.IsAvailable)
                    socket.Close();

                Log.WriteDebug(_Label + ": still opened " + _AllConnetions.Count + " connections");

                Log.WriteMemoryProfile(socket.ConnectionInfo.Id.ToString(), LauncherEventType.LauncherOnClose, _AllConnetions.Count, "Подключение закрыто...");
            }
            catch (Exception ex)
            {
                Log.WriteError("Exception " + ex);
            }
        }
        #endregion

        #region Protected methods
        protected void OnOpen(IWebSocketConnection socket)
        {
            Log.WriteDebug(_Label + " " + socket.ConnectionInfo.Id);
            // While aborting, the socket is closed without being registered.
            if (AbortRequests)
            {
                Log.WriteInfo("Соединение отброшено");
                socket.Close();
                return;
            }
            try
            {
                lock (((ICollection)_AllConnetions).SyncRoot)
                {
                    // The entry may already exist because OnMessage registers connections whose
                    // open has not run yet; that entry is kept, so its pending waiter sees the
                    // signal below.
                    if (!_AllConnetions.ContainsKey(socket.ConnectionInfo.Id))
                        _AllConnetions.Add(socket.ConnectionInfo.Id, new Connection(socket));
                }
                Log.WriteDebug(_Label + " now opened " + _AllConnetions.Count + " connections");

                Log.WriteMemoryProfile(socket.ConnectionInfo.Id.ToString(), LauncherEventType.LauncherOnOpen, _AllConnetions.Count, "Добавлено подключение...");

                // Released only after the entry exists. Because the handle is manual-reset, every
                // later message on this connection passes its wait at once.
                _AllConnetions[socket.ConnectionInfo.Id].IsOpenSocket.Set();
            }
            catch (Exception ex)
            {
                Log.WriteError(_Label + " Exception" + ex);
            }
        }

        protected void OnMessage(IWebSocketConnection socket, string message)
        {
            Log.WriteDebug(_Label + " " + socket.ConnectionInfo.Id + ": " + message);
            if (AbortRequests)
            {
                Log.WriteInfo("Сообщение отброшено");
                return;
            }
            try
            {
                lock (((ICollection)_AllConnetions).SyncRoot)
                {
                    // This entry is created with its open signal unset, so the wait below blocks
                    // until OnOpen sets it.
                    if (!_AllConnetions.ContainsKey(socket.ConnectionInfo.Id))
                    {
                        Log.WriteDebug(_Label + ", OnMessage сработал раньше onOpen");
                        _AllConnetions.Add(socket.ConnectionInfo.Id, new Connection(socket));
                    }
                }
                Log.WriteMemoryProfile(socket.ConnectionInfo.Id.ToString(), LauncherEventType.LauncherOnMsg, _AllConnetions.Count, "Принято \"" + message + "\"...");
                // Waits up to PLUGIN_LOADING_TIMEOUT_MS, which is 10 seconds. If OnOpen has not
                // run by then, the message is logged as an error and dropped. The Message
                // subscriber receives the connection id, the text and this listener's id, and can
                // use them to reply through Send.
                if (_AllConnetions[socket.ConnectionInfo.Id].IsOpenSocket.WaitOne(PLUGIN_LOADING_TIMEOUT_MS, false))
                {
                    if (Message != null)
                        Message(socket.ConnectionInfo.Id, message, Id());
                    Log.WriteMemoryProfile(socket.ConnectionInfo.Id.ToString(), LauncherEventType.LauncherOnMsg, _AllConnetions.Count, "Передано на обработку \"" + message + "\".");
                }
                else
                    Log.WriteError(_Label + ": сокет " + socket.ConnectionInfo.Id + " не был открыт за время ожидания");
            }
            catch (Exception ex)
            {
                Log.WriteError(_Label + " exception " + ex);
            }
        }

        /// <summary>
        /// The finally removes the connection even when a Close subscriber throws. That exception
        /// then continues to Fleck after the removal.
        /// </summary>
        protected void OnClose(IWebSocketConnection socket)
        {
            Log.WriteDebug("onClose " + socket.ConnectionInfo.Id);
            try
            {
                if (Close != null)
                    Close(socket.ConnectionInfo.Id);
            }
            finally
            {
                _RemoveConnection(socket);
            }            
        }

        /// <summary>
        /// Like OnClose: the Error subscribers run first, and the connection is removed whatever
        /// they do.
        /// </summary>
        protected void OnError(IWebSocketConnection socket, Exception ex)
        {
            Log.WriteError(socket.ConnectionInfo.Id + " " + ex);
            Log.WriteMemoryProfile(socket.ConnectionInfo.Id.ToString(), LauncherEventType.LauncherOnError, _AllConnetions.Count, "Исключение \"" + ex.ToString() + "\"...");
            try
            {
                if (Error != null)
                    Error(socket.ConnectionInfo.Id, ex);
            }
            finally
            {
                _RemoveConnection(socket);
            }            
        }

        /// <summary>
        /// Static, so the wait limit is shared by every listener instance.
        /// </summary>
        private static int PLUGIN_LOADING_TIMEOUT_MS = 10000;
        /// <summary>
        /// Wraps one Fleck connection. Its Info is copied once when the wrapper is built.
        /// </summary>
        class Connection
        {
            public ConnectionInfo Info
            { get; private set; }

            public EventWaitHandle IsOpenSocket
            { get; private set; }

            private IWebSocketConnection WebSocketConnection;
            public Connection(IWebSocketConnection connection)
            {
                WebSocketConnection = connection;
                var info = WebSocketConnection.ConnectionInfo;
                Info = new ConnectionInfo(info.Id, info.ClientIpAddress, info.ClientPort);
                // Created unset and set by OnOpen, so messages on this connection are gated until
                // the socket has opened.
                IsOpenSocket = new EventWaitHandle(false, EventResetMode.ManualReset); //Идентификатор делегата для ожидания открытия сокета
            }

            public void Send(string message)
            {
                WebSocketConnection.Send(message);
            }

            public void Close()
            {
                WebSocketConnection.Close();
            }
        }
        #endregion
    }
}
