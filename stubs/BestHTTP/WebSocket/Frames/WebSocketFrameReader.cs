// Stand-in for BestHTTP's WebSocket.Frames.WebSocketFrameReader: one received frame (or fragment) as
// System.Net.WebSockets delivers it.
namespace BestHTTP.WebSocket.Frames
{
    public sealed class WebSocketFrameReader
    {
        internal WebSocketFrameReader(WebSocketFrameTypes type, bool isFinal, byte[] data)
        {
            Type = type;
            IsFinal = isFinal;
            Data = data;
        }

        public WebSocketFrameTypes Type { get; private set; }

        public bool IsFinal { get; private set; }

        public byte[] Data { get; private set; }
    }
}
