/*
 * Declares the handler signature for close events, taking the sender and the close arguments.
 */
namespace Stomp
{
    public delegate void StompCloseHandler(object sender, StompCloseEventArgs args);
}
