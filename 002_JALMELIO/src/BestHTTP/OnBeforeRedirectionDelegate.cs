/*
 * Redirect hook that gets the request, the response and the target Uri, and returns a bool.
 */
using System;

namespace BestHTTP
{
	public delegate bool OnBeforeRedirectionDelegate(HTTPRequest originalRequest, HTTPResponse response, Uri redirectUri);
}
