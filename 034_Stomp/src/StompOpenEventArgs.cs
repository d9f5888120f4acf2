/*
 * Declares the handler signature for open events, taking the sender and the open arguments.
 */
namespace Stomp
{
    public delegate void StompOpenHandler(object sender, StompOpenEventArgs args);
}
