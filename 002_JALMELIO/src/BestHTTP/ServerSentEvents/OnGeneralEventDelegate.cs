namespace BestHTTP.ServerSentEvents
{
	/// <summary>
	/// Callback signature that carries just the event source and no payload.
	/// </summary>
	public delegate void OnGeneralEventDelegate(EventSource eventSource);
}
