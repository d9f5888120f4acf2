// Stand-in replacement for the Fleck library, written for this project: the connection interfaces
// that the launcher's WebSocketListener uses.
using System;

namespace Fleck
{
    /// <summary>One accepted WebSocket client; the handlers run on the connection's own thread.</summary>
    public interface IWebSocketConnection
    {
        Action OnOpen { get; set; }
        Action<string> OnMessage { get; set; }
        Action OnClose { get; set; }
        Action<Exception> OnError { get; set; }
        IWebSocketConnectionInfo ConnectionInfo { get; }
        /// <summary>True from the end of the handshake until the connection starts closing.</summary>
        bool IsAvailable { get; }
        /// <summary>Sends one text frame; does nothing once the connection is no longer available.</summary>
        void Send(string message);
        /// <summary>Starts the closing handshake (close frame 1000) and then drops the socket.</summary>
        void Close();
    }

    public interface IWebSocketConnectionInfo
    {
        Guid Id { get; }
        string ClientIpAddress { get; }
        int ClientPort { get; }
    }
}
