/*
 * Text message callback with the WebSocket and the message string.
 */
using BestHTTP.WebSocket.Frames;

namespace BestHTTP.WebSocket
{
	public delegate void OnWebSocketMessageDelegate(WebSocket webSocket, string message);
}
