/*
 * Binary data callback with the WebSocket plus a byte array.
 */
using BestHTTP.WebSocket.Frames;

namespace BestHTTP.WebSocket
{
	public delegate void OnWebSocketBinaryDelegate(WebSocket webSocket, byte[] data);
}
