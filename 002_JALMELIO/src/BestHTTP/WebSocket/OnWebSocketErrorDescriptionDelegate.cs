/*
 * Error callback that carries the WebSocket and a text reason.
 */
using BestHTTP.WebSocket.Frames;

namespace BestHTTP.WebSocket
{
	public delegate void OnWebSocketErrorDescriptionDelegate(WebSocket webSocket, string reason);
}
