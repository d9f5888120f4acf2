/*
 * Declares the handler signature for message events, taking the sender and the message arguments.
 */
namespace Stomp
{
	public delegate void StompMessageHandler(object sender, StompMessageEventArgs args);
}
