/*
 * Upload progress callback with the request, the amount uploaded and the total upload length.
 */
namespace BestHTTP
{
	public delegate void OnUploadProgressDelegate(HTTPRequest originalRequest, long uploaded, long uploadLength);
}
