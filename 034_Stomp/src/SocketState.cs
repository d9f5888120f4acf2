/*
 * Socket states as byte values, from closed (0) through connecting (1) to opened (2).
 */
namespace Stomp
{
    public enum SocketState : byte
    {
        SocketClosed = 0,
        SocketConnecting = 1,
        SocketOpened = 2
    }
}
