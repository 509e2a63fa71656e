/*
 * Callback given the request just before its headers are sent.
 */
namespace BestHTTP
{
	public delegate void OnBeforeHeaderSendDelegate(HTTPRequest req);
}
