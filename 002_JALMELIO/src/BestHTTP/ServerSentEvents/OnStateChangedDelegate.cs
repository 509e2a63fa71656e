namespace BestHTTP.ServerSentEvents
{
	/// <summary>
	/// State change callback with the event source plus its old and new States.
	/// </summary>
	public delegate void OnStateChangedDelegate(EventSource eventSource, States oldState, States newState);
}
