/*
 * Four possible results of a WebSocket initialization; Ok is zero and therefore the default value.
 */
namespace Stomp
{
    public enum WebSocketInitResult
    {
        Ok,
        Fail,
        FailNotRetry,
        NotSupported
    }
}
