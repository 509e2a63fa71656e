// Stand-in for BestHTTP's WebSocket.WebSocketResponse: the handshake answer that BestHTTP's
// IExtension (002_JALMELIO/src/BestHTTP) receives; the WebSocket stream itself is System.Net.WebSockets' here.
using System.Collections.Generic;

namespace BestHTTP.WebSocket
{
    public sealed class WebSocketResponse : HTTPResponse
    {
        internal WebSocketResponse(int statusCode, string message, Dictionary<string, List<string>> headers)
            : base(statusCode, message, headers, null)
        {
        }
    }
}
