/*
 * Close callback with the WebSocket, a ushort close code and a message.
 */
using BestHTTP.WebSocket.Frames;

namespace BestHTTP.WebSocket
{
	public delegate void OnWebSocketClosedDelegate(WebSocket webSocket, ushort code, string message);
}
