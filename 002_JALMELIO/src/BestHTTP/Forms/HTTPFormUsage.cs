/*
 * Chooses how a form is encoded: automatic, URL-encoded, multipart, raw JSON or Unity.
 */
namespace BestHTTP.Forms
{
	public enum HTTPFormUsage
	{
		Automatic,
		UrlEncoded,
		Multipart,
		RawJSon,
		Unity,
	}
}
