/*
 * Four transport kinds stored as bytes; WebSocket is zero, so it is the default value.
 */
namespace Stomp
{
    public enum SockJSSocketProtocol : byte
    {
        WebSocket,
        LongPolling,
        Streaming,
        EventSource,
    }
}
