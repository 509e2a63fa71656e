/*
 * Error callback with the WebSocket and the Exception that was raised.
 */
using System;

using BestHTTP.WebSocket.Frames;

namespace BestHTTP.WebSocket
{
	public delegate void OnWebSocketErrorDelegate(WebSocket webSocket, Exception ex);
}
