namespace BestHTTP.ServerSentEvents
{
	/// <summary>
	/// Retry hook that receives the event source and answers with a bool.
	/// </summary>
	public delegate bool OnRetryDelegate(EventSource eventSource);
}
