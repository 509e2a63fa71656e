/*
 * Error callback that receives the event source and an error string.
 */
namespace BestHTTP.ServerSentEvents
{
	public delegate void OnErrorDelegate(EventSource eventSource, string error);
}
