// Stand-in for BestHTTP's WebSocket.WebSocket: a client WebSocket over System.Net.WebSockets.ClientWebSocket;
// its events reach the game on the engine's main thread, as BestHTTP's do.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BestHTTP.WebSocket.Frames;
using UnityEngine.StandIn;

namespace BestHTTP.WebSocket
{
    public sealed class WebSocket
    {
        // How long Close waits for the server's close frame before dropping the connection.
        private static readonly TimeSpan CloseWait = TimeSpan.FromSeconds(5);

        private readonly object sendSync = new object();
        private readonly CancellationTokenSource connectAbort = new CancellationTokenSource();
        private ClientWebSocket client;
        private Task sending = Task.FromResult(0);
        private volatile bool open;
        private volatile bool closeRequested;
        private int reported;

        public OnWebSocketOpenDelegate OnOpen;
        public OnWebSocketMessageDelegate OnMessage;
        public OnWebSocketBinaryDelegate OnBinary;
        public OnWebSocketClosedDelegate OnClosed;
        public OnWebSocketErrorDelegate OnError;
        public OnWebSocketErrorDescriptionDelegate OnErrorDesc;
        public OnWebSocketIncompleteFrameDelegate OnIncompleteFrame;

        public WebSocket(Uri uri)
        {
            InternalRequest = new HTTPRequest(uri);
            PingFrequency = 1000;
        }

        // The handshake request: its headers go with the upgrade request.
        public HTTPRequest InternalRequest { get; private set; }

        public bool IsOpen
        {
            get { return open; }
        }

        // Keeps the connection alive with a heartbeat frame every PingFrequency milliseconds.
        public bool StartPingThread { get; set; }

        public int PingFrequency { get; set; }

        private int run;

        public void Open()
        {
            if (client != null)
            {
                throw new InvalidOperationException("Open already called! You can't reuse this WebSocket instance!");
            }

            client = new ClientWebSocket();
            foreach (KeyValuePair<string, List<string>> header in InternalRequest.Headers)
            {
                string value = string.Join(",", header.Value.FindAll(item => item != null).ToArray());
                try
                {
                    client.Options.SetRequestHeader(header.Key, value);
                }
                catch (ArgumentException)
                {
                    // A header the WebSocket handshake sets itself.
                }
            }
            // Heartbeats are left to ClientWebSocket's own KeepAliveInterval rather than to a
            // thread that sends Ping frames, as BestHTTP's ping thread does. PingFrequency only
            // sets that interval, and either StartPingThread false or a PingFrequency of 0 turns
            // keep-alive off.
            client.Options.KeepAliveInterval = StartPingThread && PingFrequency > 0
                ? TimeSpan.FromMilliseconds(PingFrequency)
                : TimeSpan.Zero;

            run = Engine.Run;
            Task.Run(() => RunAsync());
        }

        // Hands an event to the main thread, unless the run that opened the socket has ended (Engine.Reset).
        private void Report(Action action)
        {
            Engine.Post(action, run);
        }

        public void Send(string message)
        {
            if (!IsOpen || message == null)
            {
                return;
            }
            Enqueue(new WebSocketFrame(this, WebSocketFrameTypes.Text, Encoding.UTF8.GetBytes(message)));
        }

        public void Send(byte[] buffer)
        {
            if (!IsOpen || buffer == null)
            {
                return;
            }
            Enqueue(new WebSocketFrame(this, WebSocketFrameTypes.Binary, buffer));
        }

        public void Close()
        {
            if (closeRequested)
            {
                return;
            }
            closeRequested = true;

            if (!IsOpen)
            {
                // Still connecting: give up the handshake.
                connectAbort.Cancel();
                return;
            }

            Enqueue(new WebSocketFrame(this, WebSocketFrameTypes.ConnectionClose, Encoding.UTF8.GetBytes("Bye!")));
            ClientWebSocket socket = client;
            Task.Delay(CloseWait).ContinueWith(_ =>
            {
                if (socket.State != WebSocketState.Closed)
                {
                    socket.Abort();
                }
            });
        }

        private void Enqueue(WebSocketFrame frame)
        {
            lock (sendSync)
            {
                sending = sending.ContinueWith(_ => SendFrameAsync(frame), TaskScheduler.Default).Unwrap();
            }
        }

        private async Task SendFrameAsync(WebSocketFrame frame)
        {
            try
            {
                if (frame.Type == WebSocketFrameTypes.ConnectionClose)
                {
                    if (client.State == WebSocketState.Open || client.State == WebSocketState.CloseReceived)
                    {
                        await client.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, Encoding.UTF8.GetString(frame.Data), CancellationToken.None).ConfigureAwait(false);
                    }
                    return;
                }

                if (client.State == WebSocketState.Open)
                {
                    WebSocketMessageType type = frame.Type == WebSocketFrameTypes.Text ? WebSocketMessageType.Text : WebSocketMessageType.Binary;
                    await client.SendAsync(new ArraySegment<byte>(frame.Data), type, frame.IsFinal, CancellationToken.None).ConfigureAwait(false);
                }
            }
            catch (Exception e)
            {
                if (!closeRequested)
                {
                    ReportError(e, "Send failed! Exception: " + e.Message);
                    client.Abort();
                }
            }
        }

        private async Task RunAsync()
        {
            using (CancellationTokenSource connect = CancellationTokenSource.CreateLinkedTokenSource(connectAbort.Token))
            {
                connect.CancelAfter(InternalRequest.ConnectTimeout);
                try
                {
                    await client.ConnectAsync(InternalRequest.Uri, connect.Token).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    if (connectAbort.IsCancellationRequested)
                    {
                        ReportError(null, "Request Aborted!");
                    }
                    else if (connect.IsCancellationRequested)
                    {
                        ReportError(null, "Connection Timed Out!");
                    }
                    else
                    {
                        Exception cause = HTTPRequest.FindCause(e);
                        ReportError(cause, "Request Finished with Error! Exception: " + cause.Message);
                    }
                    client.Dispose();
                    return;
                }
            }

            open = true;
            Report(() =>
            {
                OnWebSocketOpenDelegate onOpen = OnOpen;
                if (onOpen != null)
                {
                    onOpen(this);
                }
            });

            byte[] buffer = new byte[16 * 1024];
            MemoryStream message = new MemoryStream();
            bool fragmented = false;
            try
            {
                while (true)
                {
                    WebSocketReceiveResult result = await client.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        if (client.State == WebSocketState.CloseReceived)
                        {
                            await client.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None).ConfigureAwait(false);
                        }
                        ReportClosed((ushort)(client.CloseStatus ?? WebSocketCloseStatus.Empty), client.CloseStatusDescription ?? string.Empty);
                        return;
                    }

                    WebSocketFrameTypes type = result.MessageType == WebSocketMessageType.Text ? WebSocketFrameTypes.Text : WebSocketFrameTypes.Binary;
                    // ClientWebSocket ends a ReceiveAsync early whenever the 16 KB buffer fills,
                    // so the pieces passed to OnIncompleteFrame here are buffer-sized parts of a
                    // message rather than the wire frames BestHTTP reports.
                    if (!result.EndOfMessage && OnIncompleteFrame != null)
                    {
                        // As BestHTTP: with an incomplete-frame handler the fragments go to it, not assembled.
                        byte[] part = new byte[result.Count];
                        Buffer.BlockCopy(buffer, 0, part, 0, result.Count);
                        WebSocketFrameReader frame = new WebSocketFrameReader(fragmented ? WebSocketFrameTypes.Continuation : type, false, part);
                        fragmented = true;
                        Report(() =>
                        {
                            OnWebSocketIncompleteFrameDelegate onIncompleteFrame = OnIncompleteFrame;
                            if (onIncompleteFrame != null)
                            {
                                onIncompleteFrame(this, frame);
                            }
                        });
                        continue;
                    }

                    fragmented = fragmented && !result.EndOfMessage;
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage)
                    {
                        continue;
                    }

                    byte[] data = message.ToArray();
                    message.SetLength(0);
                    if (type == WebSocketFrameTypes.Text)
                    {
                        string text = Encoding.UTF8.GetString(data, 0, data.Length);
                        Report(() =>
                        {
                            OnWebSocketMessageDelegate onMessage = OnMessage;
                            if (onMessage != null)
                            {
                                onMessage(this, text);
                            }
                        });
                    }
                    else
                    {
                        Report(() =>
                        {
                            OnWebSocketBinaryDelegate onBinary = OnBinary;
                            if (onBinary != null)
                            {
                                onBinary(this, data);
                            }
                        });
                    }
                }
            }
            catch (Exception e)
            {
                if (closeRequested)
                {
                    // Our close was not answered in time: the connection is dropped.
                    ReportClosed((ushort)WebSocketCloseStatus.NormalClosure, "Bye!");
                }
                else
                {
                    Exception cause = HTTPRequest.FindCause(e);
                    ReportError(cause, "Connection lost! Exception: " + cause.Message);
                }
            }
            finally
            {
                client.Dispose();
            }
        }

        private void ReportClosed(ushort code, string reason)
        {
            open = false;
            if (Interlocked.Exchange(ref reported, 1) != 0)
            {
                return;
            }
            Report(() =>
            {
                OnWebSocketClosedDelegate onClosed = OnClosed;
                if (onClosed != null)
                {
                    onClosed(this, code, reason);
                }
            });
        }

        // As BestHTTP: the exception goes to OnError, the description to OnErrorDesc.
        private void ReportError(Exception error, string reason)
        {
            open = false;
            if (Interlocked.Exchange(ref reported, 1) != 0)
            {
                return;
            }
            Report(() =>
            {
                OnWebSocketErrorDelegate onError = OnError;
                if (onError != null)
                {
                    onError(this, error);
                }
                OnWebSocketErrorDescriptionDelegate onErrorDesc = OnErrorDesc;
                if (onErrorDesc != null)
                {
                    onErrorDesc(this, reason);
                }
            });
        }
    }
}
