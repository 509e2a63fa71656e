namespace BestHTTP.ServerSentEvents
{
	/// <summary>
	/// Message callback that receives the event source and a Message.
	/// </summary>
	public delegate void OnMessageDelegate(EventSource eventSource, Message message);
}
