/*
 * Protocol contract: report whether the protocol is closed and handle its pending events.
 */
namespace BestHTTP
{
	public interface IProtocol
	{
		bool IsClosed
		{
			get;
		}

		void HandleEvents();
	}
}
