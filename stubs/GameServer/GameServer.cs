// Stands in for the game's server (app server, subscription server and asset server) on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace GameServerStandIn
{
    /// <summary>
    /// The game server stand-in: form-encoded POSTs on game/... answered with JSON from the state in
    /// memory, the subscription WebSocket on the same port, and blank asset bundles under the bundle
    /// version that asset_bundle_config names. Usable in-process (Start/Stop) and as a program.
    /// </summary>
    public class GameServer
    {
        private readonly ServerState state;
        private readonly Dictionary<string, Func<Request, JObject>> routes = new Dictionary<string, Func<Request, JObject>>();
        private readonly List<Subscriber> subscribers = new List<Subscriber>();
        private HttpListener listener;
        private CancellationTokenSource stopping;
        private Timer pushTimer;
        private Timer tickTimer;

        public int Port { get; private set; }
        public string Url { get { return "http://127.0.0.1:" + Port + "/"; } }
        public ServerState State { get { return state; } }
        public Action<string> Log = line => Console.WriteLine("[server] " + line);

        /// <param name="seedPath">seed.json: the starting city, the settings and the tech tree</param>
        /// <param name="statePath">where the accounts are kept between runs; null keeps them in memory only</param>
        public GameServer(string seedPath = null, string statePath = null)
        {
            state = new ServerState(seedPath ?? Path.Combine(AppContext.BaseDirectory, "seed.json"), statePath);
            Handlers.Register(this);
            Jobs.Register(this);
        }

        /// <summary>Run each second while the server listens, under the state's lock: what ends on its own with no call made.</summary>
        public event Action Tick;

        /// <summary>Whether a game of the account holds a subscription open.</summary>
        public bool Subscribed(Account account)
        {
            lock (subscribers)
            {
                return subscribers.Any(s => s.Account.UserId == account.UserId && s.Socket.State == WebSocketState.Open);
            }
        }

        public void Route(string path, Func<Request, JObject> handler)
        {
            routes[path] = handler;
        }

        /// <summary>Starts listening on 127.0.0.1:port; port 0 takes a free one.</summary>
        public void Start(int port)
        {
            Port = port > 0 ? port : FreePort();
            listener = new HttpListener();
            listener.Prefixes.Add(Url);
            listener.Start();
            stopping = new CancellationTokenSource();
            Task.Run(() => AcceptLoop(stopping.Token));
            // The subscription server keeps the clock of its subscribers in step between polls.
            int period = state.Seed.Value<JObject>("config").Value<int?>("ping_period") ?? 30;
            pushTimer = new Timer(_ => PushToAll(new JObject { ["server_time"] = ServerState.Now }), null, period * 1000, period * 1000);
            tickTimer = new Timer(_ =>
            {
                lock (state)
                {
                    Tick?.Invoke();
                    state.SaveIfChanged();
                }
            }, null, 1000, 1000);
        }

        public void Stop()
        {
            if (listener == null)
            {
                return;
            }
            pushTimer.Dispose();
            tickTimer.Dispose();
            stopping.Cancel();
            lock (subscribers)
            {
                foreach (var subscriber in subscribers)
                {
                    subscriber.Socket.Abort();
                }
                subscribers.Clear();
            }
            listener.Close();
            listener = null;
        }

        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private async Task AcceptLoop(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (token.IsCancellationRequested)
                {
                    return;
                }
                catch (HttpListenerException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                _ = Task.Run(() => Handle(context));
            }
        }

        private async Task Handle(HttpListenerContext context)
        {
            try
            {
                if (context.Request.IsWebSocketRequest)
                {
                    await HandleWebSocket(context);
                }
                else if (context.Request.HttpMethod == "GET")
                {
                    ServeAsset(context);
                }
                else
                {
                    ServePost(context);
                }
            }
            catch (Exception e)
            {
                Log("error: " + e);
                try
                {
                    context.Response.Abort();
                }
                catch (Exception)
                {
                }
            }
        }

        private void ServePost(HttpListenerContext context)
        {
            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }
            string path = context.Request.Url.AbsolutePath.TrimStart('/');
            var request = new Request(path, Request.ParseForm(body), state.AccountByToken(Request.Token(context.Request.Headers["Authorization"])));
            request.Language = context.Request.Headers["Application-Language"];
            Reply reply = Dispatch(request);
            Write(context.Response, reply.Status, reply.Body.ToString(Newtonsoft.Json.Formatting.None), "application/json");
        }

        /// <summary>Runs the handler of the request's path; errors answer the failure body the client reads.</summary>
        public Reply Dispatch(Request request)
        {
            Func<Request, JObject> handler;
            if (!routes.TryGetValue(request.Path, out handler))
            {
                Log("unknown path " + request.Path + " " + request.FormText());
                return new Reply(404, Failure("Unknown path: " + request.Path, "unknown_path"));
            }
            try
            {
                JObject answer;
                lock (state)
                {
                    answer = handler(request);
                    state.SaveIfChanged();
                }
                Log(request.Path + " " + request.FormText() + " -> 200");
                return new Reply(200, answer);
            }
            catch (GameError e)
            {
                Log(request.Path + " " + request.FormText() + " -> " + e.Status + " " + e.Message);
                return new Reply(e.Status, Failure(e.Message, e.Code));
            }
        }

        public static JObject Failure(string message, string code)
        {
            return new JObject { ["exception"] = message, ["code"] = code, ["server_time"] = ServerState.Now };
        }

        private void ServeAsset(HttpListenerContext context)
        {
            string[] parts = context.Request.Url.AbsolutePath.Trim('/').Split('/');
            byte[] bundle = parts.Length == 2 ? state.AssetBundle(parts[0], Uri.UnescapeDataString(parts[1])) : null;
            if (bundle == null)
            {
                Log("unknown asset " + context.Request.Url.AbsolutePath + " -> 404");
                Write(context.Response, 404, "not found", "text/plain");
                return;
            }
            Log("asset " + context.Request.Url.AbsolutePath + " -> 200");
            context.Response.StatusCode = 200;
            context.Response.ContentType = "application/octet-stream";
            context.Response.ContentLength64 = bundle.Length;
            context.Response.OutputStream.Write(bundle, 0, bundle.Length);
            context.Response.Close();
        }

        private static void Write(HttpListenerResponse response, int status, string text, string contentType)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        #region Subscription server

        private class Subscriber
        {
            public WebSocket Socket;
            public Account Account;
            public readonly HashSet<string> Channels = new HashSet<string>();
            public readonly SemaphoreSlim SendLock = new SemaphoreSlim(1, 1);
        }

        private async Task HandleWebSocket(HttpListenerContext context)
        {
            Account account = state.AccountByToken(Request.Token(context.Request.Headers["Authorization"]));
            if (account == null)
            {
                Log("websocket refused: not signed in");
                Write(context.Response, 401, "not signed in", "text/plain");
                return;
            }
            var socketContext = await context.AcceptWebSocketAsync(null);
            var subscriber = new Subscriber { Socket = socketContext.WebSocket, Account = account };
            lock (subscribers)
            {
                subscribers.Add(subscriber);
            }
            Log("websocket opened for user " + account.UserId);
            var buffer = new byte[64 * 1024];
            try
            {
                while (subscriber.Socket.State == WebSocketState.Open)
                {
                    var message = new MemoryStream();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await subscriber.Socket.ReceiveAsync(new ArraySegment<byte>(buffer), stopping.Token);
                        message.Write(buffer, 0, result.Count);
                    }
                    while (!result.EndOfMessage);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await subscriber.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
                        break;
                    }
                    await Answer(subscriber, Encoding.UTF8.GetString(message.ToArray()));
                }
            }
            catch (Exception e) when (e is WebSocketException || e is OperationCanceledException || e is ObjectDisposedException)
            {
            }
            finally
            {
                lock (subscribers)
                {
                    subscribers.Remove(subscriber);
                }
                Log("websocket closed for user " + account.UserId);
            }
        }

        /// <summary>
        /// A frame {id, uri, method, query}: SUBSCRIBE/UNSUBSCRIBE change the subscriber's channels,
        /// POST runs the path's handler; the answer is a RESPONSE frame (type 1) with the request id.
        /// </summary>
        private async Task Answer(Subscriber subscriber, string text)
        {
            JObject frame = JObject.Parse(text);
            int id = frame.Value<int>("id");
            string uri = frame.Value<string>("uri") ?? string.Empty;
            string method = frame.Value<string>("method");
            var query = frame["query"] as JObject ?? new JObject();
            Reply reply;
            if (method == "SUBSCRIBE" || method == "UNSUBSCRIBE")
            {
                string channel = Channel(uri, query);
                if (method == "SUBSCRIBE")
                {
                    // The replace form swaps the whole set of the path's channels (the segments in view).
                    if (query.Value<bool?>("replace") == true)
                    {
                        subscriber.Channels.RemoveWhere(c => c == uri || c.StartsWith(uri + " ", StringComparison.Ordinal));
                    }
                    subscriber.Channels.Add(channel);
                }
                else
                {
                    subscriber.Channels.Remove(channel);
                }
                Log("websocket " + method + " " + channel + " -> 200");
                reply = new Reply(200, new JObject { ["success"] = true, ["server_time"] = ServerState.Now });
            }
            else
            {
                reply = Dispatch(new Request(uri.TrimStart('/'), Request.FormOf(query), subscriber.Account));
            }
            var payload = new JObject { ["id"] = id, ["status_code"] = reply.Status, ["response"] = reply.Body };
            await Send(subscriber, new JObject { ["type"] = 1, ["payload"] = payload });
        }

        /// <summary>A channel is its path plus the parameters that pick it (world, group, segments).</summary>
        private static string Channel(string uri, JObject query)
        {
            var key = new StringBuilder(uri);
            foreach (var property in query.Properties())
            {
                if (property.Name != "replace")
                {
                    key.Append(' ').Append(property.Name).Append('=').Append(property.Value.ToString(Newtonsoft.Json.Formatting.None));
                }
            }
            return key.ToString();
        }

        /// <summary>Pushes an UPDATE frame (type 0) whose payload goes through the client's response hooks.</summary>
        public void PushToAll(JObject payload)
        {
            List<Subscriber> open;
            lock (subscribers)
            {
                open = new List<Subscriber>(subscribers);
            }
            foreach (var subscriber in open)
            {
                _ = Send(subscriber, new JObject { ["type"] = 0, ["payload"] = payload });
            }
        }

        /// <summary>
        /// Pushes an UPDATE frame to the subscribers of a channel: its path with the given parameter
        /// (e.g. "group_id=5"; null for any), only to one account's when userId is not 0.
        /// </summary>
        public void PushToChannel(string path, string parameter, JObject payload, int userId = 0)
        {
            List<Subscriber> open;
            lock (subscribers)
            {
                open = subscribers.FindAll(s => (userId == 0 || s.Account.UserId == userId)
                    && s.Channels.Any(c => c.StartsWith(path, StringComparison.Ordinal) && (parameter == null || (c + " ").Contains(" " + parameter + " "))));
            }
            foreach (var subscriber in open)
            {
                _ = Send(subscriber, new JObject { ["type"] = 0, ["payload"] = payload });
            }
        }

        private async Task Send(Subscriber subscriber, JObject frame)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(frame.ToString(Newtonsoft.Json.Formatting.None));
            await subscriber.SendLock.WaitAsync();
            try
            {
                if (subscriber.Socket.State == WebSocketState.Open)
                {
                    await subscriber.Socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
                }
            }
            catch (Exception e) when (e is WebSocketException || e is ObjectDisposedException)
            {
            }
            finally
            {
                subscriber.SendLock.Release();
            }
        }

        #endregion
    }

    public class Reply
    {
        public readonly int Status;
        public readonly JObject Body;

        public Reply(int status, JObject body)
        {
            Status = status;
            Body = body;
        }
    }

    /// <summary>A refusal the client reads as {exception, code}.</summary>
    public class GameError : Exception
    {
        public readonly int Status;
        public readonly string Code;

        public GameError(string message, string code, int status = 400) : base(message)
        {
            Code = code;
            Status = status;
        }
    }
}
