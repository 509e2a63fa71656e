/*
 * Event callback that receives the event source and a Message.
 */
namespace BestHTTP.ServerSentEvents
{
	public delegate void OnEventDelegate(EventSource eventSource, Message message);
}
