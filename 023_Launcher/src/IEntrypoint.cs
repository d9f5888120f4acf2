/*
 * Declares the contract each connection endpoint implements: an ID, a transport kind and default
 * port, sending text to a socket by ID, connection lookup, abort, and events.
 */
using System;

namespace Launcher
{
    public enum EntryPointType
    {
        WEB_SOCKET = 0,
        SECURE_WEB_SOCKET,
        GUI_GATEWAY,
        NAMED_PIPE
    }

    /// <summary>
    /// Carries the sending endpoint's ID alongside the socket ID.
    /// </summary>
    public delegate void MessageHandler(Guid socket_id, String message, Guid entry_point_id);
    public delegate void ErrorHandler(Guid socket_id, Exception ex);
    public delegate void CloseHandler(Guid socket_id);

    public interface IEntryPoint
    {
        event MessageHandler Message;
        event CloseHandler Close;
        event ErrorHandler Error;

        Guid Id();
        EntryPointType Type();
        int DefaultPort();
        bool Send(Guid socketID, String data);
        ConnectionInfo ConnectionInfoById(Guid socketID);
        void Abort();
    }
}
