namespace BestHTTP.ServerSentEvents
{
	/// <summary>
	/// Event source lifecycle states, from Initial (0) to Closed (5).
	/// </summary>
	public enum States
	{
		Initial = 0,
		Connecting = 1,
		Open = 2,
		Retrying = 3,
		Closing = 4,
		Closed = 5
	}
}
