/*
 * Download progress callback with the request, the amount downloaded and the total length, both as
 * long.
 */
namespace BestHTTP
{
	public delegate void OnDownloadProgressDelegate(HTTPRequest originalRequest, long downloaded, long downloadLength);
}
