/*
 * Contract for a WebSocket extension: it adds its negotiation to the upgrade request, parses the
 * server's reply, adjusts frame header flags and encodes or decodes frame payloads.
 */
using BestHTTP.WebSocket.Frames;

namespace BestHTTP.WebSocket.Extensions
{
	public interface IExtension
	{
		void AddNegotiation(HTTPRequest request);

		bool ParseNegotiation(WebSocketResponse resp);

		byte GetFrameHeader(WebSocketFrame writer, byte inFlag);

		byte[] Encode(WebSocketFrame writer);

		byte[] Decode(byte header, byte[] data);
	}
}
