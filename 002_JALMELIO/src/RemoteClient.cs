/*
 * Base class for a client that talks to a server over HTTP and over a WebSocket subscription
 * channel, and fans incoming JSON out to registered callbacks. Callers register response hooks or
 * meta hooks by JSON path and owner object. TriggerResponseHooks converts the matching tokens
 * under hookLock, then runs every data callback and then every post-data callback in one delegate
 * handed to Loom.DispatchToMainThread. WebSocket requests are recorded in webSocketRequestParams
 * under a random id; replies are parsed on a separate thread and matched back by id to success,
 * failure or a retry. Two coroutines started on connect resend retries with capped exponential
 * backoff and fail requests past their timeout, and a disconnect fails every pending request and
 * empties the table.
 */
using Frankfort.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using JALMELIO.Extension;
using JALMELIO.Observation;
using JALMELIO.Utility;

/// <summary>
/// Subclasses supply the transport through Connect, Disconnect, PostHttp and SendMessage, and
/// socket events enter through the virtual OnSubscription methods near the end.
/// </summary>
public abstract class RemoteClient {
    /// <summary>
    /// The single timeout value, in seconds, seeds both HttpTimeout and WebSocketTimeout; with the
    /// defaults a client uses the secure port, 5-second timeouts and never reuses the socket for
    /// ordinary calls.
    /// </summary>
    public RemoteClient(RemoteClientConfiguration hostConfig, bool secure = true, bool async = true, int timeout = 5, bool allowUseExistingConnection = false) {
        this.HostConfig = hostConfig;
        // The secure flag picks the app port here and also the https and wss schemes in
        // AssembleCompleteUrl and AssembleSubscriptionUrl, so they always agree.
        this.AppPort = secure ? hostConfig.appServerSecurePort : hostConfig.appServerInsecurePort;
        // The subscription port does not depend on the secure flag; only the scheme chosen in
        // AssembleSubscriptionUrl does.
        this.SubscriptionPort = hostConfig.subscriptionServerPort;
        this.Secure = secure;
        this.Async = async;
        this.HttpTimeout = timeout;
        // Read as seconds each time WebSocketRequest builds a request and on every pass of
        // WebSocketTimeoutRoutine, so a change applies to later requests.
        this.WebSocketTimeout = timeout;
        // One of the three conditions PerformRemoteCall checks before it routes a call over the
        // socket instead of HTTP.
        this.AllowUseExistingConnection = allowUseExistingConnection;
        this.RequestErrorMetricCallback = null;
    }

    protected string _logPrefix;
    /// <summary>
    /// Computed on first read and cached in _logPrefix for the rest of the object's life.
    /// </summary>
    protected string logPrefix {
        get {
            if (_logPrefix == null) {
                _logPrefix = Logging.GetLogPrefix(this);
            }
            return _logPrefix;
        }
    }

    /// <summary>
    /// retryAttempts starts at 0 and is checked with "&lt; 3" before each SetupRetry, so a request
    /// can be retried up to three times, which is four sends in all.
    /// </summary>
    public const int FAILURE_RETRY_TIMES = 3;

    /// <summary>
    /// Stored by Connect(Action, Action) and invoked by OnSubscriptionConnected and
    /// OnSubscriptionDisconnected.
    /// </summary>
    protected Action OnConnected;
    protected Action OnDisconnected;

    /// <summary>
    /// Any non-empty value makes ShouldLogResponse return true for every response.
    /// </summary>
    public string forceResponseLogLocation;

    /// <summary>
    /// Copied into the headers of every WebSocket request after the locale headers, so an entry
    /// with the same name replaces them.
    /// </summary>
    public Dictionary<string, string> CustomHeaders = new Dictionary<string, string>();

    public RemoteClientConfiguration HostConfig { get; set; }
    public int AppPort { get; set; }
    public int SubscriptionPort { get; set; }
    protected bool Secure { get; set; }
    protected bool Async { get; set; }
    public int HttpTimeout { get; set; }
    public int WebSocketTimeout { get; set; }
    public bool AllowUseExistingConnection { get; set; }
    public virtual int ClusterId { get; set; }
    public bool Reconnecting { get; protected set; }
    /// <summary>
    /// The base value is false, so the base class sends every PerformRemoteCall over HTTP unless a
    /// subclass overrides this.
    /// </summary>
    public virtual bool IsSubscribing { get { return false; } }
    /// <summary>
    /// Receives the request path and a status code: the server's status when a socket request
    /// finally fails, or 408 when it times out.
    /// </summary>
    public Action<string, int> RequestErrorMetricCallback { get; set; }

    /// <summary>
    /// Observers get true just before a batch of data callbacks and false after all of them, before
    /// the post-data callbacks run.
    /// </summary>
    protected readonly SimpleObservable<bool> hookTransactionObservable = new SimpleObservable<bool>();
    /// <summary>
    /// Maps a JSON path to the hooks of each caller; a caller has at most one hook per path.
    /// </summary>
    protected readonly Dictionary<string, Dictionary<object, IResponseHookMeta>> responseHooks = new Dictionary<string, Dictionary<object, IResponseHookMeta>>();
    /// <summary>
    /// Same shape as responseHooks; these are matched against metadata objects, and inside ordinary
    /// payloads under the prefixed key held in metaHookKeys.
    /// </summary>
    protected readonly Dictionary<string, Dictionary<object, IResponseHookMeta>> metaHooks = new Dictionary<string, Dictionary<object, IResponseHookMeta>>();
    /// <summary>
    /// Maps a meta hook path to its prefixed form; an entry stays after its hooks are removed, and
    /// a lookup that then finds no hooks simply adds nothing.
    /// </summary>
    protected readonly Dictionary<string, string> metaHookKeys = new Dictionary<string, string>();
    /// <summary>
    /// Guards the three hook dictionaries; TriggerResponseHooks holds it only while collecting, so
    /// callbacks run without it and may add or remove hooks.
    /// </summary>
    private readonly object hookLock = new object();

    protected static int WEBSOCKET_HEARTBEAT_INTERVAL = 10;
    private static readonly string META_HOOK_KEY_PREFIX = "__meta_";

    public void AddResponseHookTransactionObserver(ObserverCallback<bool> transactionObserver) {
        hookTransactionObservable.Observe(transactionObserver);
    }

    public void RemoveResponseHookTransactionObserver(ObserverCallback<bool> transactionObserver) {
        hookTransactionObservable.RemoveObservation(transactionObserver);
    }

    public void ClearResponseHookTransactionObservers() {
        hookTransactionObservable.ClearObservation();
    }

    /// <summary>
    /// The key is a path passed to JObject.SelectToken; for example the key user.profile matches
    /// the object under profile in {"user":{"profile":{...}}}. Adding again with the same key and
    /// caller replaces the earlier hook instead of adding a second one.
    /// </summary>
    public void AddResponseHook<T>(
        string key, object caller,
        ResponseHookCallback<T> dataCallback,
        JsonConverter typeConverter = null,
        ResponseHookCallback<T> postDataCallback = null)
    {
        lock (hookLock) {
            // The per-key dictionary is created on first use for that key.
            Dictionary<object, IResponseHookMeta> hooks = responseHooks.GetValueOrDefault(key);
            if (hooks == null) {
                hooks = new Dictionary<object, IResponseHookMeta>();
                responseHooks[key] = hooks;
            }
            ResponseHookMeta<T> responseHook = new ResponseHookMeta<T>(dataCallback, typeConverter, postDataCallback);
            responseHooks[key][caller] = responseHook;
        }
    }

    /// <summary>
    /// An unknown key or caller is ignored; the per-key dictionary stays in place even when it
    /// becomes empty.
    /// </summary>
    public void RemoveResponseHook(string key, object caller) {
        lock (hookLock) {
            Dictionary<object, IResponseHookMeta> hooks = responseHooks.GetValueOrDefault(key);
            if (hooks != null) {
                hooks.Remove(caller);
            }
        }
    }

    /// <summary>
    /// Removes every hook the caller registered, under any key, in one locked pass.
    /// </summary>
    public void ClearResponseHooks(object caller) {
        lock (hookLock) {
            foreach (Dictionary<object, IResponseHookMeta> hooks in responseHooks.Values) {
                hooks.Remove(caller);
            }
        }
    }

    /// <summary>
    /// Besides storing the hook, records the prefixed key so that ordinary payloads can reach it
    /// too; a meta hook on rank also fires for a token at __meta_rank in a pushed or response
    /// payload.
    /// </summary>
    public void AddMetaHook<T>(
        string key, object caller,
        ResponseHookCallback<T> dataCallback,
        JsonConverter typeConverter = null,
        ResponseHookCallback<T> postDataCallback = null)
    {
        lock (hookLock) {
            Dictionary<object, IResponseHookMeta> hooks = metaHooks.GetValueOrDefault(key);
            if (hooks == null) {
                hooks = new Dictionary<object, IResponseHookMeta>();
                metaHooks[key] = hooks;
            }
            ResponseHookMeta<T> responseHook = new ResponseHookMeta<T>(dataCallback, typeConverter, postDataCallback);
            metaHooks[key][caller] = responseHook;

            // The prefixed value depends only on the key, so only the first registration for a key
            // needs to add it.
            if (!metaHookKeys.ContainsKey(key)) {
                metaHookKeys[key] = META_HOOK_KEY_PREFIX + key;
            }
        }
    }

    /// <summary>
    /// Leaves the prefixed key in metaHookKeys; later lookups for it find no hooks for this caller.
    /// </summary>
    public void RemoveMetaHook(string key, object caller) {
        lock (hookLock) {
            Dictionary<object, IResponseHookMeta> hooks = metaHooks.GetValueOrDefault(key);
            if (hooks != null) {
                hooks.Remove(caller);
            }
        }
    }

    /// <summary>
    /// Removes the caller from every meta key, leaving the keys and prefixed keys in place.
    /// </summary>
    public void ClearMetaHooks(object caller) {
        lock (hookLock) {
            foreach (Dictionary<object, IResponseHookMeta> hooks in metaHooks.Values) {
                hooks.Remove(caller);
            }
        }
    }

    /// <summary>
    /// Works in two phases. Under the lock, for each key whose path resolves in obj, every hook
    /// converts the token and the (hook, data) pair is kept. The callbacks then run together in one
    /// dispatched delegate, so a hook's callbacks receive data it converted while its key matched,
    /// even if hooks change in between.
    /// </summary>
    protected void TriggerResponseHooks(JObject obj, bool meta = false) {
        List<Tuple<IResponseHookMeta, object>> hooks = new List<Tuple<IResponseHookMeta, object>>();
        lock (hookLock) {
            // meta true searches only metaHooks and skips the prefixed lookup below, so a metadata
            // object is not scanned twice.
            Dictionary<string, Dictionary<object, IResponseHookMeta>> lookForHooks = meta ? this.metaHooks : this.responseHooks;
            foreach (KeyValuePair<string, Dictionary<object, IResponseHookMeta>> kvp in lookForHooks) {
                // A path that matches nothing yields null, and that key's hooks are skipped.
                JToken token = obj.SelectToken(kvp.Key);
                if (token == null) {
                    continue;
                }
                foreach (IResponseHookMeta responseHook in kvp.Value.Values) {
                    object data = null;
                    // If conversion throws, data stays null and the pair is still added, so the
                    // hook's callbacks run with null.
                    try {
                        data = responseHook.GetData(token);
                    } catch (Exception e) {
                        Logging.LogException(e, "{0}: Error converting JToken on {1}\n{2}\n{3}", this.logPrefix, responseHook.GetType(), e.Message, e.StackTrace);
                    }
                    hooks.Add(new Tuple<IResponseHookMeta, object>(responseHook, data));
                }
            }

            // collect hooks for meta
            if (!meta) {
                // Example: an ordinary payload {"__meta_rank": 3} with a meta hook on rank
                // delivers the token 3 to that hook along with the response hooks.
                foreach (KeyValuePair<string, string> kvp in metaHookKeys) {
                    JToken token = obj.SelectToken(kvp.Value);
                    if (token == null) {
                        continue;
                    }
                    Dictionary<object, IResponseHookMeta> metaResponseHooks = this.metaHooks.GetValueOrNull(kvp.Key);
                    if (metaResponseHooks == null) {
                        continue;
                    }
                    foreach (IResponseHookMeta responseHook in metaResponseHooks.Values) {
                        object data = null;
                        try {
                            data = responseHook.GetData(token);
                        } catch (Exception e) {
                            Logging.LogException(e, "{0}: Error converting JToken on {1}\n{2}\n{3}", this.logPrefix, responseHook.GetType(), e.Message, e.StackTrace);
                        }
                        hooks.Add(new Tuple<IResponseHookMeta, object>(responseHook, data));
                    }
                }
            }
        }

        // trigger hooks back on main thread
        Loom.DispatchToMainThread(delegate {
            // The hooks list is built in full before this delegate is handed over and this method
            // does not touch it again. Every data callback runs before any post-data callback, so
            // post-data callbacks see the state left by the whole batch.
            this.hookTransactionObservable.NotifyObservers(true);
            foreach (Tuple<IResponseHookMeta, object> hook in hooks) {
                // Each callback has its own try, so one that throws is logged and the rest of the
                // batch still runs.
                try {
                    hook.Item1.DoDataCallback(hook.Item2);
                }
                catch (Exception e) {
                    Logging.LogException(e, "{0}: Error triggering DataCallback on {1}\n{2}\n{3}", this.logPrefix, hook.Item1.GetType(), e.Message, e.StackTrace);
                }
            }
            this.hookTransactionObservable.NotifyObservers(false);
            foreach (Tuple<IResponseHookMeta, object> hook in hooks) {
                try {
                    hook.Item1.DoPostDataCallback(hook.Item2);
                }
                catch (Exception e) {
                    Logging.LogException(e, "{0}: Error triggering PostDataCallback on {1}\n{2}\n{3}", this.logPrefix, hook.Item1.GetType(), e.Message, e.StackTrace);
                }
            }
        });
    }

    /// <summary>
    /// True when the body starts with '&lt;', that is markup rather than a JSON object, or when
    /// forceResponseLogLocation is set. For example "&lt;html&gt;" gives true, while "{...}" gives
    /// false unless logging is forced.
    /// </summary>
    public bool ShouldLogResponse(string response) {
        return (!string.IsNullOrEmpty(response) && response[0] == '<') || !string.IsNullOrEmpty(forceResponseLogLocation);
    }

    /// <summary>
    /// Returns null after logging the payload when the text is not a JSON object, which includes
    /// malformed text and JSON arrays, so callers must check for null.
    /// </summary>
    public JObject ParseRemoteResponse(string json) {
        if (this.ShouldLogResponse(json)) {
        }
        JObject obj = null;
        try {
            obj = JObject.Parse(json);
        } catch (JsonReaderException e) {
            Logging.LogError("{0}: Unable to parse remote response. Received payload: {1}\n{2}\n{3}", this.logPrefix, json, e.Message, e.StackTrace);
            obj = null;
        }
        return obj;
    }

    /// <summary>
    /// Runs on the thread started by ParseSubscriptionResponse. It expects an envelope {"type":
    /// int, "payload": {...}} and drops the message with a logged error when the text does not
    /// parse, type is missing or payload is not an object.
    /// </summary>
    private void ParseSubscriptionResponseThreaded(object param) {
        string json = (string)param;
        JObject obj = null;
        try {
            obj = JObject.Parse(json);
        }
        catch (JsonReaderException) {
            Logging.LogError("{0}: WebSocket Error: cannot parse response\n{1}", this.logPrefix, json);
            return;
        }

        JToken type = obj.GetValueOrDefault("type");
        // The "as JObject" cast turns an array or scalar payload into null, which is reported as
        // an empty payload.
        JObject payload = obj.GetValueOrDefault("payload") as JObject;
        if (type == null) {
            Logging.LogError("{0}: WebSocket Error: cannot parse message type\n{1}", this.logPrefix, json);
            return;
        }
        if (payload == null) {
            Logging.LogError("{0}: WebSocket Error: empty payload\n{1}", this.logPrefix, json);
            return;
        }

        // The integer type field maps directly onto SubscriptionDataType; any value that is not
        // PUSHED or RESPONSE falls through to the warning branch below.
        SubscriptionDataType messageType = (SubscriptionDataType)(int)type;
        // A pushed message carries data from the server with no request id. Its optional callbacks
        // list names requests to make in reply, and the rest of the payload goes to the hooks.
        if (messageType == SubscriptionDataType.PUSHED) {
            JToken callbacksToken = payload.GetValueOrDefault("callbacks");
            if (callbacksToken != null) {
                // Removed before TriggerResponseHooks so the callbacks list is not offered to
                // hooks as data.
                payload.Remove("callbacks");

                List<SubscriptionCallback> callbacks = callbacksToken.ToObject<List<SubscriptionCallback>>();
                foreach (SubscriptionCallback callback in callbacks) {
                    // Each delegate captures its own callback, because a foreach variable is new
                    // on each iteration. The follow-up POST has no success or failure handler and
                    // no retry.
                    Loom.DispatchToMainThread(delegate {
                        this.PostWebSocket(callback.uri, callback.query);
                    });
                }
            }

            TriggerResponseHooks(payload);
        }
        else if (messageType == SubscriptionDataType.RESPONSE) {
            // A reply to a request sent by WebSocketRequest. Both id and status_code are needed to
            // find the record; if either is missing, requestParams stays null and only the hooks
            // below fire.
            JObject responseObject = payload.GetValueOrDefault("response") as JObject;
            JToken requestIdToken = payload.GetValueOrDefault("id");
            JToken statusCodeToken = payload.GetValueOrDefault("status_code");
            int requestId = -1;
            WebSocketRequestParams requestParams = null;
            int statusCode = -1;
            if (requestIdToken != null && statusCodeToken != null) {
                requestId = (int)requestIdToken;
                statusCode = (int)statusCodeToken;
                lock (webSocketRequestParams) {
                    if (!webSocketRequestParams.TryGetValue(requestId, out requestParams)) {
                        requestParams = null;
                    }
                }
            }
            // Hooks run for any response object, including failures and replies whose id matches
            // no record.
            if (responseObject != null) {
                TriggerResponseHooks(responseObject);
            }

            // When true, the record stays in the table so WebSocketRetryRoutine can resend it;
            // otherwise it is removed below.
            bool setupRetry = false;
            // A status of 0 or below skips both callbacks, though the record is still removed.
            if (requestParams != null && statusCode > 0) {
                // status code 200 is considered a successful request
                if (statusCode == 200 && (responseObject == null || responseObject.GetValueOrDefault("exception") == null)) {
                    if (requestParams.success != null) {
                        Loom.DispatchToMainThread(delegate {
                            requestParams.success(responseObject);
                        });
                    }
                } else {
                    // Here the status is not 200, or the response carries an exception. A missing
                    // response object is treated as carrying no exception.
                    JToken errorToken = responseObject != null ? responseObject.GetValueOrDefault("exception") : null;
                    // A server-reported exception is never retried: its data object goes to the
                    // response hooks, its metadata object goes to the meta hooks, and failure
                    // receives the exception token as text.
                    if (errorToken != null) {
                        JToken dataToken;
                        responseObject.TryGetValue("data", out dataToken);
                        if (dataToken != null && dataToken.Type == JTokenType.Object) {
                            JObject dataObject = (JObject)dataToken;
                            TriggerResponseHooks(dataObject);
                        }

                        JToken metadataToken;
                        responseObject.TryGetValue("metadata", out metadataToken);
                        if (metadataToken != null && metadataToken.Type == JTokenType.Object) {
                            JObject metadataObject = (JObject)metadataToken;
                            TriggerResponseHooks(metadataObject, true);
                        }

                        if (requestParams.failure != null) {
                            Loom.DispatchToMainThread(delegate {
                                try {
                                    requestParams.failure(responseObject, errorToken.ToString());
                                }
                                catch (Exception e) {
                                    Logging.LogException(e, "{0}: Error triggering failure callback for {1}\n{2}\n{3}", this.logPrefix, requestParams.path, e.Message, e.StackTrace);
                                }
                            });
                        }
                    } else {
                        // A failure with no exception is retried when allowed. SetupRetry raises
                        // retryAttempts and sets the delay to 2 to the power of the attempt,
                        // capped at 10: attempts 1, 2 and 3 wait 2, 4 and 8 seconds.
                        if (requestParams.retry && requestParams.retryAttempts < FAILURE_RETRY_TIMES) {
                            setupRetry = true;
                            requestParams.SetupRetry();
                        } else {
                            // Reached when retries are off or used up; the metric callback gets
                            // the path and server status before failure gets "Unknown Error".
                            if (this.RequestErrorMetricCallback != null && requestParams != null) {
                                string requestPath = requestParams.path;
                                Loom.DispatchToMainThread(delegate {
                                    // Checked again inside the delegate because the public
                                    // property may be cleared before the delegate runs.
                                    if (RequestErrorMetricCallback != null) {
                                        this.RequestErrorMetricCallback(requestPath, statusCode);
                                    }
                                });
                            }
                            if (requestParams.failure != null) {
                                Loom.DispatchToMainThread(delegate {
                                    try {
                                        requestParams.failure(responseObject, "Unknown Error");
                                    }
                                    catch (Exception e) {
                                        Logging.LogException(e, "{0}: Error triggering failure callback for {1}\n{2}\n{3}", this.logPrefix, requestParams.path, e.Message, e.StackTrace);
                                    }
                                });
                            }
                        }
                    }
                }
            }

            // requestId stays -1 when the reply had no id or status, so nothing is removed then;
            // the removal itself runs in a dispatched delegate under the table lock.
            if (!setupRetry && requestId > 0) {
                Loom.DispatchToMainThread(delegate {
                    lock (this.webSocketRequestParams) {
                        this.webSocketRequestParams.Remove(requestId);
                    }
                });
            }
        }
        else {
            // Any other type value is logged with the raw message and dropped.
            Logging.LogWarning("{0}: WebSocket Error: unhandled message type [{1}]\n{2}", this.logPrefix, messageType, json);
        }
    }

    public void ParseSubscriptionResponse(string json) {
        // The raw message is handed to Loom.StartSingleThread at normal priority, so parsing and
        // token conversion happen off the caller's thread. Results come back through
        // Loom.DispatchToMainThread.
        Loom.StartSingleThread(
            new System.Threading.ParameterizedThreadStart(ParseSubscriptionResponseThreaded),
            json,
            System.Threading.ThreadPriority.Normal,
            true);
    }

    protected virtual string AssembleCompleteUrl(string path) {
        string serverProtocol = this.Secure ? "https" : "http";

        string serverUrl = this.HostConfig.AppServerUrl;

        path = path != null ? string.Format("/{0}", path) : "/";

        return string.Format("{0}://{1}:{2}{3}", serverProtocol, serverUrl, AppPort, path);
    }

    /// <summary>
    /// Produces ws or wss, the subscription server address and SubscriptionPort, with no path; the
    /// scheme follows the same secure flag as the app port.
    /// </summary>
    protected virtual string AssembleSubscriptionUrl() {
        string subscriptionProtocol = this.Secure ? "wss" : "ws";

        string serverUrl = string.Empty;
        if (string.IsNullOrEmpty(serverUrl)) {
            serverUrl = string.Format("{0}:{1}", this.HostConfig.SubscriptionServerUrl, this.SubscriptionPort);
        }

        return string.Format("{0}://{1}", subscriptionProtocol, serverUrl);
    }


    #region Remote Request Methods

    /// <summary>
    /// Same as the full overload with no request data and showLoader left at its default.
    /// </summary>
    public void PerformRemoteCall(string path, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure, bool retry = false, bool useExistingConnection = false, int overwriteTimeout = 0, bool needsUserId = false) {
        PerformRemoteCall(path, null, success, failure, retry, useExistingConnection, overwriteTimeout, needsUserId);
    }

    /// <summary>
    /// Routes a call over the live socket only when reuse is allowed by the constructor, the caller
    /// asks for it and IsSubscribing is true; in every other case it goes over HTTP.
    /// </summary>
    public virtual void PerformRemoteCall(string path, Dictionary<string, object> data, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure, bool retry = false, bool useExistingConnection = false, int overwriteTimeout = 0, bool needsUserId = false, bool showLoader = true) {
        // A call bound to the current user carries the signed-in user's id, unless the caller has
        // set a user_id of its own.
        if (needsUserId && (data == null || !data.ContainsKey("user_id"))) {
            BaseUserStore userStore = Singleton<BaseUserStore>.Instance;
            if (userStore != null && userStore.gameUser != null) {
                // Copies the dictionary so the caller's own one is not modified; data {"a":1}
                // becomes a new {"a":1,"user_id":id}. With no signed-in user, data passes on
                // without user_id.
                data = data != null ? new Dictionary<string, object>(data) : new Dictionary<string, object>();
                data["user_id"] = userStore.gameUser.userId;
            }
        }
        if (AllowUseExistingConnection && useExistingConnection && IsSubscribing) {
            PostWebSocket(path, data, success, failure, retry, overwriteTimeout);
        }
        else {
            PostHttp(path, data, success, failure, retry, overwriteTimeout);
        }
    }

    /// <summary>
    /// Called by Connect(Action, Action) after the callbacks are stored, so the transport can rely
    /// on them being set.
    /// </summary>
    protected abstract void Connect();

    public abstract void Disconnect(bool reconnect);

    /// <summary>
    /// Posts the http call.
    /// 
    /// Note:
    /// Http timeout is only supported for Network thread requests through HttpWebRequest calls.
    /// UnityWebRequest in UnityThread context doesn't support timeouts yet, so timeout is ignored
    /// if called within Unity Network thread.
    /// </summary>
    /// <param name="path">Path.</param>
    /// <param name="data">Data.</param>
    /// <param name="success">Success.</param>
    /// <param name="failure">Failure.</param>
    public abstract void PostHttp(string path, Dictionary<string, object> data,
        RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure, bool retry = false,
        int overwriteTimeout = 0);

    /// <summary>
    /// Source of request ids, each drawn from 0 up to but not including int.MaxValue.
    /// </summary>
    private Random random = new Random();

    /// <summary>
    /// Per-request bookkeeping. timestamp is the send time and is reset on each retry; both the
    /// timeout and retryDelay are measured from it, and a null retryDelay means no resend is
    /// pending.
    /// </summary>
    protected class RemoteRequestParams {
        public TimeSpan? timeout;
        public RemoteSuccessCallback<JObject> success;
        public RemoteFailureCallback<JObject> failure;
        public bool retry;

        public DateTime timestamp;
        public TimeSpan? retryDelay;
        public int retryAttempts;

        /// <summary>
        /// Does nothing when retry is off. Otherwise attempt n sets the delay to min(2^n, 10)
        /// seconds from now, so the first three attempts wait 2, 4 and 8 seconds.
        /// </summary>
        public virtual void SetupRetry() {
            if (!retry) return;

            ++retryAttempts;
            this.timestamp = DateTime.Now;

            this.retryDelay = TimeSpan.FromSeconds(
                Math.Min(
                    Math.Pow(POST_RETRY_BACKOFF_BASE, this.retryAttempts), 
                    POST_RETRY_BACKOFF_MAX
                )
            );
        }
    }

    /// <summary>
    /// Adds the path, used in logs and metrics, and the serialized frame, which is kept only when
    /// retry is on so the same text with the same id can be resent.
    /// </summary>
    protected class WebSocketRequestParams : RemoteRequestParams {
        public string path;
        public string message;
    }

    /// <summary>
    /// Shared by the parse thread, which reads it under lock, by dispatched removals and by both
    /// coroutines; entries live from send until reply, timeout or disconnect.
    /// </summary>
    protected readonly Dictionary<int, WebSocketRequestParams> webSocketRequestParams = new Dictionary<int, WebSocketRequestParams>();

    /// <summary>
    /// Also serves as the longest wait between passes of WebSocketRetryRoutine.
    /// </summary>
    protected static readonly double POST_RETRY_BACKOFF_BASE = 2;
    protected static readonly double POST_RETRY_BACKOFF_MAX = 10;
    private static readonly string WEBSOCKET_REQUEST_TIMEOUT_ERROR = "Request timed out.";

    /// <summary>
    /// Builds a JSON frame with id, uri, method, optional query and headers. The record goes into
    /// the table before SendMessage, so a fast reply can still find it.
    /// </summary>
    private void WebSocketRequest(string method, string path, Dictionary<string, object> data, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure, bool retry, int overwriteTimeout) {
        // sanity check
        if (!path.StartsWith("/")) {
            path = string.Format("/{0}", path);
        }

        int requestId = random.Next(0, int.MaxValue);
        Dictionary<string, object> payloadData = new Dictionary<string, object>()
        {
            {"id", requestId},
            {"uri", path},
            {"method", method },
        };
        if (data != null) {
            payloadData["query"] = data;
        }

        Dictionary<string, string> headersData = new Dictionary<string, string>();

        string locale = Utility.GetLocale();

        if (!string.IsNullOrEmpty(locale)) {
            headersData["Accept-Language"] = Utility.GetLocale();
        }

        if (!string.IsNullOrEmpty(Singleton<BasePreferenceStore>.Instance.locale)) {
            headersData["Application-Language"] = Singleton<BasePreferenceStore>.Instance.locale;
        }

        // Applied last, so a custom Accept-Language or Application-Language replaces the locale
        // values above.
        foreach (KeyValuePair<string, string> headerKv in CustomHeaders) {
            headersData[headerKv.Key] = headerKv.Value;
        }

        payloadData["headers"] = headersData;

        // A positive overwriteTimeout wins; 0, or the -1 passed by Subscribe and Unsubscribe,
        // falls back to WebSocketTimeout. For example 30 gives 30 seconds, while -1 gives 5
        // seconds with the constructor default.
        TimeSpan? timeoutTs = overwriteTimeout > 0 ? TimeSpan.FromSeconds(overwriteTimeout) : TimeSpan.FromSeconds(WebSocketTimeout);
        WebSocketRequestParams requestParams = new WebSocketRequestParams() {
            timeout = timeoutTs,
            path = path,
            success = success,
            failure = failure,
            retry = retry,
            timestamp = DateTime.Now,
        };

        lock (webSocketRequestParams) {
            webSocketRequestParams[requestId] = requestParams;
        }

        string message = JsonConvert.SerializeObject(payloadData)
            // Fixes a bug where a character is incorrectly placed
            .Replace("\\\\", "\\")
            .Replace("\\/", "/"); // jsonserialize will escape path string

        SendMessage(path, message);

        // Without retry the record has no message, so it can never be resent.
        if (retry) {
            requestParams.message = message;
        }
    }

    protected abstract void SendMessage(string path, string message);

    /// <summary>
    /// Wraps success so the raw reply is turned into a SubscriptionResponse first. Retry defaults
    /// to true here, and the -1 timeout selects WebSocketTimeout.
    /// </summary>
    public void Subscribe(string path, Dictionary<string, object> data = null, RemoteSuccessCallback<SubscriptionResponse> success = null, RemoteFailureCallback<JObject> failure = null, bool retry = true, bool isSilent = false) {
        RemoteSuccessCallback<JObject> _success = null;
        if (success != null) {
            _success = delegate (JObject response) {
                success(response.ToObject<SubscriptionResponse>());
            };
        }
        
        WebSocketRequest("SUBSCRIBE", path, data, _success, failure, retry, -1);
    }

    /// <summary>
    /// Always sent with retry on and the default timeout.
    /// </summary>
    public void Unsubscribe(string path, Dictionary<string, object> data = null, RemoteSuccessCallback<SubscriptionResponse> success = null, RemoteFailureCallback<JObject> failure = null) {
        RemoteSuccessCallback<JObject> _success = null;
        if (success != null) {
            _success = delegate (JObject response) {
                success(response.ToObject<SubscriptionResponse>());
            };
        }

        WebSocketRequest("UNSUBSCRIBE", path, data, _success, failure, true, -1);
    }

    /// <summary>
    /// A plain socket request; it goes through the same id, record, timeout and retry handling as
    /// subscriptions.
    /// </summary>
    public void PostWebSocket(string path, Dictionary<string, object> data = null, RemoteSuccessCallback<JObject> success = null, RemoteFailureCallback<JObject> failure = null, bool retry = false, int overwriteTimeout = 0) {
        WebSocketRequest("POST", path, data, success, failure, retry, overwriteTimeout);
    }
    #endregion

    #region Connection Methods

    /// <summary>
    /// Stores the callbacks before the abstract Connect runs, so a connection that opens at once
    /// still finds OnConnected set.
    /// </summary>
    public virtual void Connect(Action OnConnected, Action OnDisconnected) {
        this.Reconnecting = true;
        this.OnConnected = OnConnected;
        this.OnDisconnected = OnDisconnected;
        Connect();
    }

    /// <summary>
    /// Called when socket is connected
    /// </summary>
    public virtual void OnSubscriptionConnected() {
        Logging.Log("{0}: WebSocket Opened", this.logPrefix);

        if (CoroutineRunner.Instance != null) {
            CoroutineRunner.Instance.StartCoroutine(WebSocketTimeoutRoutine);
            CoroutineRunner.Instance.StartCoroutine(WebSocketRetryRoutine);
        } else {
            Logging.LogWarning("{0}: CoroutineRunning instance is null; timing out will not be available for WebSocket.");
        }

        if (OnConnected != null) {
            OnConnected();
        }
    }

    /// <summary>
    /// Each pass resends every request whose backoff delay has run out, then sleeps until the
    /// earliest pending retry, but never more than 2 seconds. For example a retry due in 0.7
    /// seconds gives a 0.7-second wait, and none pending gives 2 seconds.
    /// </summary>
    public IEnumerator WebSocketRetryRoutine()
    {
        // Reused on every pass and cleared after the resends.
        List<int> retryRequestIds = new List<int>();
        while (true)
        {
            DateTime currentTime = DateTime.Now;
            foreach (KeyValuePair<int, WebSocketRequestParams> kvp in webSocketRequestParams)
            {
                if (kvp.Value != null && kvp.Value.retry && kvp.Value.retryDelay != null && kvp.Value.timestamp + kvp.Value.retryDelay <= currentTime) {
                    retryRequestIds.Add(kvp.Key);
                }
            }
            foreach (int retryRequestId in retryRequestIds)
            {
                WebSocketRequestParams retryRequest = webSocketRequestParams.GetValueOrDefault(retryRequestId);
                if (retryRequest == null) continue;

                // remove existing delay to signal retried
                retryRequest.retryDelay = null;
                UnityEngine.Debug.LogErrorFormat("Retrying {0} attempt #{1}", retryRequest.path, retryRequest.retryAttempts);
                // The stored frame keeps its original id, so the reply matches the same record.
                // timestamp was set by SetupRetry, so with a 5-second timeout and a 2-second delay
                // the resent frame has 3 seconds before it counts as timed out.
                SendMessage(retryRequest.path, retryRequest.message);
            }
            retryRequestIds.Clear();

            // Starts 2 seconds ahead as an upper bound, which any earlier pending retry replaces.
            DateTime firstRetryTimestamp = DateTime.Now + TimeSpan.FromSeconds(POST_RETRY_BACKOFF_BASE);
            foreach (KeyValuePair<int, WebSocketRequestParams> kvp in webSocketRequestParams)
            {
                if (kvp.Value != null && kvp.Value.retry && kvp.Value.retryDelay != null)
                {
                    if (kvp.Value.timestamp + kvp.Value.retryDelay < firstRetryTimestamp)
                    {
                        firstRetryTimestamp = kvp.Value.timestamp + kvp.Value.retryDelay.Value;
                    }
                }
            }
            float sleep = (float)(firstRetryTimestamp - DateTime.Now).TotalSeconds;
            yield return new UnityEngine.WaitForSeconds(UnityEngine.Mathf.Min(sleep, (float)POST_RETRY_BACKOFF_BASE));
        }
    }

    /// <summary>
    /// Each pass collects records past their deadline; each one is either re-armed for retry or
    /// reported with 408 and "Request timed out." and removed. Null entries are removed as well,
    /// and callbacks are invoked directly here rather than dispatched.
    /// </summary>
    public IEnumerator WebSocketTimeoutRoutine() {
        List<int> timeoutRequestIds = new List<int>();
        while (true) {
            DateTime currentTime = DateTime.Now;
            // Recomputed each pass; it applies only to records whose own timeout is null.
            TimeSpan defaultTimeout = TimeSpan.FromSeconds(this.WebSocketTimeout);
            foreach (KeyValuePair<int, WebSocketRequestParams> kvp in webSocketRequestParams) {
                if (kvp.Value == null) {
                    timeoutRequestIds.Add(kvp.Key);
                    continue;
                }
                TimeSpan timeout = kvp.Value.timeout != null ? (TimeSpan)kvp.Value.timeout : defaultTimeout;
                // Example: a request sent at 10:00:00 with a 5-second timeout qualifies on the
                // first pass at or after 10:00:05.
                if (kvp.Value.timestamp <= currentTime - timeout) {
                    timeoutRequestIds.Add(kvp.Key);
                }
            }
            foreach (int timeoutRequestId in timeoutRequestIds) {
                WebSocketRequestParams timeoutRequest = webSocketRequestParams.GetValueOrDefault(timeoutRequestId);
                bool setupRetry = false;
                if (timeoutRequest != null) {
                    // SetupRetry resets timestamp, so the timeout restarts now and
                    // WebSocketRetryRoutine resends after the backoff delay.
                    if (timeoutRequest.retry && timeoutRequest.retryAttempts < FAILURE_RETRY_TIMES) {
                        setupRetry = true;
                        timeoutRequest.SetupRetry();
                    } else {
                        if (this.RequestErrorMetricCallback != null) {
                            this.RequestErrorMetricCallback(timeoutRequest.path, 408);
                        }
                        if (timeoutRequest.failure != null) {
                            try {
                                timeoutRequest.failure(null, WEBSOCKET_REQUEST_TIMEOUT_ERROR);
                            } catch (Exception e) {
                                Logging.LogException(e, "{0}: Error triggering failure callback for {1}\n{2}\n{3}", this.logPrefix, timeoutRequest.path, e.Message, e.StackTrace);
                            }
                        }
                    }
                }
                if (!setupRetry) {
                    lock (this.webSocketRequestParams) {
                        this.webSocketRequestParams.Remove(timeoutRequestId);
                    }
                }
            }
            timeoutRequestIds.Clear();
            // Starting from now, only deadlines already past can lower this, so with the Max below
            // the routine waits 1 second between passes.
            DateTime nextTimeoutTimestamp = DateTime.Now;
            foreach (KeyValuePair<int, WebSocketRequestParams> kvp in webSocketRequestParams) {
                if (kvp.Value == null) continue;
                TimeSpan timeout = kvp.Value.timeout != null ? (TimeSpan)kvp.Value.timeout : defaultTimeout;
                DateTime nextTimeoutTime = kvp.Value.timestamp + timeout;
                if (nextTimeoutTime < nextTimeoutTimestamp) {
                    nextTimeoutTimestamp = nextTimeoutTime;
                }
            }
            float sleep = (float)(nextTimeoutTimestamp - DateTime.Now).TotalSeconds;
            yield return new UnityEngine.WaitForSeconds(UnityEngine.Mathf.Max(1, sleep) );
        }
    }

    /// <summary>
    /// Called when the websocket is disconnected
    /// </summary>
    /// <param name="message">Message.</param>
    public virtual void OnSubscriptionDisconnected(string message) {
        Logging.Log("{0}: WebSocket Closed: {1}", this.logPrefix, message);

        if (CoroutineRunner.Instance != null) {
            CoroutineRunner.Instance.StopCoroutine(WebSocketTimeoutRoutine);
            CoroutineRunner.Instance.StopCoroutine(WebSocketRetryRoutine);
        }

        // "[1006]" becomes "WebSocket connection closed with code [1006]"; "[abc]" fails
        // int.Parse, the exception is swallowed, and the message is kept as it is.
        if (message.StartsWith("[") && message.EndsWith("]")) {
            try {
                int statusCode = int.Parse(message.Substring(1, message.Length - 2));
                message = string.Format("WebSocket connection closed with code [{0}]", statusCode);
            }
            catch {
                // no-op
            }
        }

        // Every pending request is failed here, including those waiting for a retry; requests with
        // no failure handler are dropped without notice when the table is cleared.
        foreach (WebSocketRequestParams request in webSocketRequestParams.Values) {
            if (request.failure != null) {
                try {
                    request.failure(null, message);
                }
                catch (Exception e) {
                    Logging.LogException(e, "{0}: Error triggering failure callback for {1}\n{2}\n{3}", this.logPrefix, request.path, e.Message, e.StackTrace);
                }
            }
        }
        lock (webSocketRequestParams) {
            webSocketRequestParams.Clear();
        }

        if (OnDisconnected != null) {
            OnDisconnected();
        }
    }

    /// <summary>
    /// Called when socket receives an incoming message
    /// </summary>
    public virtual void OnSubscriptionMessaged(string message) {
        // Returns before the message is processed; its results arrive later through dispatched
        // callbacks.
        ParseSubscriptionResponse(message);
    }

    /// <summary>
    /// Called when the web socket transmits an error
    /// </summary>
    public virtual void OnSubscriptionError(string error) {
        // Only logs. It is an error while subscribed and a warning otherwise; this method neither
        // fails requests nor reconnects.
        if (IsSubscribing) {
            Logging.LogError("{0}: WebSocket {1}", this.logPrefix, error);
        } else {
            Logging.LogWarning("{0}: WebSocket {1}\nWill try re-establishing the connection...", this.logPrefix, error);
        }
    }
    #endregion
}
