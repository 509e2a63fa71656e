/*
 * Reasons a request may be retried: none, reconnect, authenticate or proxy authenticate.
 */
namespace BestHTTP
{
	internal enum RetryCauses
	{
		None = 0,
		Reconnect = 1,
		Authenticate = 2,
		ProxyAuthenticate = 3,
	}
}
