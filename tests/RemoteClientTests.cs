/*
 * Runs the game's remote client against a local HttpListener on a free loopback port, where each
 * test decides the server's reply by setting the handle delegate before it creates a client.
 * ServeAsync hands each accepted request to that delegate. The client only makes progress while
 * TickUntil calls Engine.Tick, so every test ticks until its callbacks set a flag or a time limit
 * passes. The constructor and Dispose both reset the engine, so nothing carries over from one test
 * to the next. The TLS test bypasses the listener and reads the first raw byte from its own
 * TcpListener.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

/// <summary>
/// The game's own remote client (KrakenRemoteClient over BestHttpRemoteClient) against a small
/// server on 127.0.0.1: form-encoded POSTs, their failures, and the subscription WebSocket.
/// </summary>
[Collection("Engine")]
public class RemoteClientTests : IDisposable
{
    /// <summary>
    /// CreateClient attaches one of these to a new GameObject, so the application component returns
    /// the same configuration object that is passed to the client.
    /// </summary>
    private class TestApplication : BaseApplication
    {
        public RemoteClientConfiguration configuration;

        public override RemoteClientConfiguration serverConfiguration
        {
            get { return configuration; }
        }
    }

    private readonly HttpListener listener = new HttpListener();
    private readonly int port;
    /// <summary>
    /// If this is still null when a request arrives, calling it throws, and ServeAsync aborts that
    /// response.
    /// </summary>
    private Func<HttpListenerContext, Task> handle;

    /// <summary>
    /// The engine is reset before the listener starts. ServeAsync is started without being awaited,
    /// so the accept loop runs alongside the test until Dispose closes the listener.
    /// </summary>
    public RemoteClientTests()
    {
        Engine.Reset();
        port = FreePort();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Task.Run(ServeAsync);
    }

    public void Dispose()
    {
        // Closing the listener makes the pending GetContextAsync throw, which ends the ServeAsync
        // loop.
        listener.Close();
        Engine.Reset();
    }

    [Fact]
    public void PerformRemoteCall_PostsFormWithHeaders_AndGivesTheJsonToSuccess()
    {
        // These are set by the handler on the listener's thread and read only after TickUntil has
        // seen a callback fire.
        string method = null, path = null, contentType = null, userAgent = null, accept = null, custom = null;
        NameValueCollection form = null;
        handle = async context =>
        {
            HttpListenerRequest request = context.Request;
            method = request.HttpMethod;
            path = request.Url.AbsolutePath;
            contentType = request.ContentType;
            userAgent = request.UserAgent;
            accept = request.Headers["Accept"];
            custom = request.Headers["X-Test"];
            // The body is parsed as a query string, so a URL-encoded value such as "a+b" or
            // "a%20b" decodes back to "a b".
            form = HttpUtility.ParseQueryString(new StreamReader(request.InputStream).ReadToEnd());
            await Answer(context, 200, "{\"city\": {\"id\": 7, \"name\": \"a b\"}}");
        };
        KrakenRemoteClient client = CreateClient(port);
        // The header is added to the client before the call, so the X-Test check shows that
        // per-client headers reach the request.
        client.CustomHeaders["X-Test"] = "yes";

        JObject received = null;
        string failed = null;
        client.PerformRemoteCall("game/city/rename/", new Dictionary<string, object> { { "city_id", 7 }, { "name", "a b" } },
            data => received = data, (data, message) => failed = message);
        TickUntil(() => received != null || failed != null);

        Assert.Null(failed);
        Assert.Equal("POST", method);
        Assert.Equal("/game/city/rename/", path);
        Assert.StartsWith("application/x-www-form-urlencoded", contentType);
        Assert.Equal("7", form["city_id"]);
        Assert.Equal("a b", form["name"]);
        Assert.StartsWith("jalmelio bundle_id=", userAgent);
        Assert.Equal("application/json", accept);
        Assert.Equal("yes", custom);
        Assert.Equal("a b", (string)received["city"]["name"]);
    }

    [Fact]
    public void PerformRemoteCall_RefusedConnectionWithRetry_GivesUpAfterThreeRetries()
    {
        // FreePort releases its port, so nothing listens there and every connection attempt is
        // refused.
        KrakenRemoteClient client = CreateClient(FreePort());

        string failed = null;
        DateTime start = DateTime.UtcNow;
        client.PerformRemoteCall("game/ping/", null, data => { }, (data, message) => failed = message, retry: true);
        TickUntil(() => failed != null, 30);

        // Attempts 1, 2 and 3 wait 2, 4 and 8 seconds before the failure is given up.
        Assert.NotNull(failed);
        // The waits add up to 2 + 4 + 8 = 14 seconds. The lower bound of 13 leaves a second for
        // timer slack, and the upper bound equals the TickUntil limit.
        Assert.InRange((DateTime.UtcNow - start).TotalSeconds, 13, 30);
    }

    [Fact]
    public void PerformRemoteCall_RefusedConnection_GoesToFailure()
    {
        KrakenRemoteClient client = CreateClient(FreePort());

        bool succeeded = false;
        string failed = null;
        client.PerformRemoteCall("game/ping/", null, data => succeeded = true, (data, message) => failed = message);
        TickUntil(() => succeeded || failed != null);

        Assert.False(succeeded);
        Assert.False(string.IsNullOrEmpty(failed));
    }

    [Fact]
    public void PerformRemoteCall_ErrorStatus_GoesToFailureWithTheServersException()
    {
        // A 400 status with a JSON body should reach the failure callback with the body's
        // exception text as its message and the parsed body as its data.
        handle = context => Answer(context, 400, "{\"exception\": \"Not enough gold\"}");
        KrakenRemoteClient client = CreateClient(port);

        bool succeeded = false;
        string failed = null;
        JObject failureData = null;
        client.PerformRemoteCall("game/troop/train/", null, data => succeeded = true, (data, message) =>
        {
            failed = message;
            failureData = data;
        });
        TickUntil(() => succeeded || failed != null);

        Assert.False(succeeded);
        Assert.Equal("Not enough gold", failed);
        Assert.NotNull(failureData);
    }

    [Fact]
    public void PerformRemoteCall_ServerTooSlow_GoesToFailureAsATimeOut()
    {
        handle = async context =>
        {
            // The 3-second delay outlasts the limit given by the call's last argument of 1, so the
            // failure callback is expected to fire before any answer arrives.
            await Task.Delay(3000);
            await Answer(context, 200, "{}");
        };
        KrakenRemoteClient client = CreateClient(port);

        bool succeeded = false;
        string failed = null;
        client.PerformRemoteCall("game/ping/", null, data => succeeded = true, (data, message) => failed = message, false, false, 1);
        TickUntil(() => succeeded || failed != null);

        Assert.False(succeeded);
        Assert.Equal("Processing the request timed out", failed);
    }

    [Fact]
    public void Subscription_ReceivesWhatTheServerPushes()
    {
        string gameId = null;
        handle = async context =>
        {
            gameId = context.Request.Headers["game_id"];
            // The handler accepts the WebSocket upgrade, pushes one PUSHED message whose payload
            // is keyed "march", then waits on a receive so the socket stays open until the client
            // disconnects.
            WebSocket socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
            JObject update = new JObject
            {
                { "type", (int)SubscriptionDataType.PUSHED },
                { "payload", new JObject { { "march", new JObject { { "id", 12 } } } } }
            };
            byte[] bytes = Encoding.UTF8.GetBytes(update.ToString());
            await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
            await socket.ReceiveAsync(new ArraySegment<byte>(new byte[1024]), CancellationToken.None);
        };
        KrakenRemoteClient client = CreateClient(port);

        JObject pushed = null;
        bool connected = false;
        // The hook is registered before Connect because the server pushes its message as soon as
        // it accepts the socket.
        client.AddResponseHook<JObject>("march", this, data => pushed = data);
        client.Connect(() => connected = true, null);
        TickUntil(() => pushed != null);

        Assert.True(connected);
        Assert.True(client.IsSubscribing);
        Assert.Equal("19", gameId);
        Assert.Equal(12, (int)pushed["id"]);
        client.Disconnect(false);
    }

    [Fact]
    public void Subscribe_SendsTheChannelOverTheSocket_AndGetsTheServersAnswer()
    {
        JObject sent = null;
        handle = async context =>
        {
            WebSocket socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
            byte[] buffer = new byte[4096];
            // Only the first message is read, into a 4096-byte buffer; result.Count bytes of it
            // are parsed as the client's request.
            WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
            sent = JObject.Parse(Encoding.UTF8.GetString(buffer, 0, result.Count));
            JObject answer = new JObject
            {
                { "type", (int)SubscriptionDataType.RESPONSE },
                { "payload", new JObject { { "id", sent["id"] }, { "status_code", 200 }, { "response", new JObject { { "success", true } } } } }
            };
            byte[] bytes = Encoding.UTF8.GetBytes(answer.ToString());
            await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
            await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
        };
        KrakenRemoteClient client = CreateClient(port);

        SubscriptionResponse subscribed = null;
        client.Connect(null, null);
        // Subscribe is called only once IsSubscribing is true, that is, once the socket is open.
        TickUntil(() => client.IsSubscribing);
        client.Subscribe(SubscriptionManager.CHANNEL_GLOBAL_MESSAGE, new Dictionary<string, object> { { "world_id", 3 } }, response => subscribed = response);
        TickUntil(() => subscribed != null);

        Assert.Equal("SUBSCRIBE", (string)sent["method"]);
        Assert.Equal(SubscriptionManager.CHANNEL_GLOBAL_MESSAGE, (string)sent["uri"]);
        Assert.Equal(3, (int)sent["query"]["world_id"]);
        Assert.True(subscribed.success);
        client.Disconnect(false);
    }

    [Fact]
    public void Subscription_OfASecureClient_OpensWithATlsHandshake()
    {
        // Port 0 lets the system choose the port. The accepting task returns the first byte the
        // client sends, or -1 if the connection closes first.
        TcpListener raw = new TcpListener(IPAddress.Loopback, 0);
        raw.Start();
        try
        {
            Task<int> firstByte = Task.Run(async () =>
            {
                using TcpClient accepted = await raw.AcceptTcpClientAsync();
                return accepted.GetStream().ReadByte();
            });
            KrakenRemoteClient client = CreateClient(((IPEndPoint)raw.LocalEndpoint).Port, secure: true);

            client.Connect(null, null);
            // TickUntil gives up silently after 10 seconds, so the IsCompleted assertion below is
            // what reports a client that never connected.
            TickUntil(() => firstByte.IsCompleted);

            // 0x16 opens a TLS handshake record; a plain socket would start with "GET".
            Assert.True(firstByte.IsCompleted);
            Assert.Equal(0x16, firstByte.Result);
            client.Disconnect(false);
        }
        finally
        {
            // Stopping the listener in finally frees the port even when an assertion fails.
            raw.Stop();
        }
    }

    private KrakenRemoteClient CreateClient(int serverPort, bool secure = false)
    {
        RemoteClientConfiguration configuration = ScriptableObject.CreateInstance<RemoteClientConfiguration>();
        configuration.appServerDomain = "127.0.0.1";
        configuration.appServerHostHeader = "127.0.0.1";
        configuration.appServerInsecurePort = serverPort;
        configuration.appServerIPBackups = new List<string>();
        configuration.subscriptionServerDomain = "127.0.0.1";
        configuration.subscriptionServerHostHeader = "127.0.0.1";
        configuration.subscriptionServerPort = serverPort;
        configuration.subscriptionServerIPBackups = new List<string>();

        TestApplication application = new GameObject("Application").AddComponent<TestApplication>();
        application.configuration = configuration;
        return new KrakenRemoteClient(configuration, secure);
    }

    /// <summary>
    /// Ticks the engine about every 5 ms until done() is true or the limit in seconds has passed.
    /// On timeout it returns without an error, leaving the caller's assertions to report the
    /// failure.
    /// </summary>
    private static void TickUntil(Func<bool> done, int seconds = 10)
    {
        DateTime end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done() && DateTime.UtcNow < end)
        {
            Engine.Tick();
            Thread.Sleep(5);
        }
    }

    /// <summary>
    /// Serves one request at a time, because each handler is awaited before the next context is
    /// accepted.
    /// </summary>
    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception)
            {
                return;
            }
            try
            {
                await handle(context);
            }
            catch (Exception)
            {
                // A handler that throws gets its response aborted, so the client sees a broken
                // connection instead of waiting on an open one.
                context.Response.Abort();
            }
        }
    }

    /// <summary>
    /// Sets the status and JSON content type before writing the UTF-8 body, then closes the
    /// response so the client receives a complete reply.
    /// </summary>
    private static async Task Answer(HttpListenerContext context, int status, string json)
    {
        byte[] body = Encoding.UTF8.GetBytes(json);
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        await context.Response.OutputStream.WriteAsync(body, 0, body.Length);
        context.Response.Close();
    }

    /// <summary>
    /// Binds to port 0 to get a port the system considers free, then stops at once. Tests use the
    /// result either to listen on or as a port where connections are refused.
    /// </summary>
    private static int FreePort()
    {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int free = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return free;
    }
}
