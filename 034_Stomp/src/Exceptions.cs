using System;

namespace Stomp
{
    /// <summary>
    /// The server refused the connection as not authorized (HTTP 401).
    /// </summary>
    public class CloseNotAuthorizedException : Exception
    {
        public CloseNotAuthorizedException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// The server answered the WebSocket handshake with Bad Request.
    /// </summary>
    public class BadRequestException : Exception
    {
        public BadRequestException(string message)
            : base(message)
        {
        }
    }
}
