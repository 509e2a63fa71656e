// Stand-in for BestHTTP's WebSocket.Frames.WebSocketFrame: one outgoing frame; WebSocket queues these
// and hands them to System.Net.WebSockets.
namespace BestHTTP.WebSocket.Frames
{
    public sealed class WebSocketFrame
    {
        public WebSocketFrame(WebSocket webSocket, WebSocketFrameTypes type, byte[] data)
        {
            Type = type;
            Data = data;
            IsFinal = true;
        }

        public WebSocketFrameTypes Type { get; private set; }

        public bool IsFinal { get; private set; }

        public byte[] Data { get; private set; }
    }
}
