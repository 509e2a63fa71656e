/*
 * Sends the app's HTTP POST requests and keeps one WebSocket subscription open through the
 * BestHTTP library, on top of the RemoteClient base. GetRemoteRequest builds each POST with a
 * form-encoded body and auth and locale headers. Its completion goes to ExecuteRemoteTask, which
 * hands the outcome to Execute on a separate Loom thread. Execute parses the body, fires response
 * hooks, may resend on error, and delivers success or failure callbacks on the main thread. The
 * socket opened in Connect is recorded in webSocket only once it reports open, and messages sent
 * before then wait in messageQueue until OnSubscriptionConnected flushes them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Org.BouncyCastle.Crypto.Tls;
using Newtonsoft.Json.Linq;
using BestHTTP;
using BestHTTP.WebSocket;

public class BestHttpRemoteClient : RemoteClient
{
	public static readonly ICertificateVerifyer ALWAYS_VALID_CERT_VERIFYER = new AlwaysValidVerifyer();
	/// <summary>
	/// This field is static, so every instance's requests use the verifier chosen by the most
	/// recently constructed client that asked for validation; it starts as
	/// ALWAYS_VALID_CERT_VERIFYER.
	/// </summary>
	protected static ICertificateVerifyer _CERT_VERIFYER = ALWAYS_VALID_CERT_VERIFYER;

	private static readonly string MSG_DISCONNECT_ON_ERROR = "WebSocket closed on error.";

	/// <summary>
	/// Stays null until a socket's OnOpen fires; while it is null, SendMessage queues instead of
	/// sending and IsSubscribing reports false.
	/// </summary>
	private WebSocket webSocket = null;
	/// <summary>
	/// Pending (path, message) pairs in send order, flushed by OnSubscriptionConnected.
	/// </summary>
	private readonly Queue<JALMELIO.Tuple<string, string>> messageQueue = new Queue<JALMELIO.Tuple<string, string>>();
	protected readonly bool IS_DEBUG_BUILD;

	public BestHttpRemoteClient(RemoteClientConfiguration hostConfig, bool secure = true, bool async = true, int timeout = 5, bool allowUseExistingConnection = false) : base(hostConfig, secure, async, timeout, allowUseExistingConnection)
	{
		// The verifier choice is global: a later client built with validation off leaves the
		// previous verifier in place, because the else branch only logs.
		if (hostConfig.validateSSLCertificate)
		{
			JALMELIO.Utility.Logging.Log("{0}: Creating JALMELIO certificate verifier for domain: {1}", JALMELIO.Utility.Logging.GetLogPrefix(this), hostConfig.appServerHostHeader);
			_CERT_VERIFYER = new JalmelioCertificateVerifyer(hostConfig.appServerHostHeader);
		}
		else
		{
			JALMELIO.Utility.Logging.LogWarning("{0}: Not validating certificates", JALMELIO.Utility.Logging.GetLogPrefix(this));
		}

		IS_DEBUG_BUILD = Debug.isDebugBuild;
	}

	public static ICertificateVerifyer CERT_VERIFYER
	{
		get { return _CERT_VERIFYER; }
	}

	public override bool IsSubscribing
	{
		get { return webSocket != null && webSocket.IsOpen; }
	}

	public override void PostHttp(string path, Dictionary<string, object> data, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure, bool retry = false, int overwriteTimeout = 0)
	{
		HTTPRequest request = GetRemoteRequest(path, data, success, failure, retry, overwriteTimeout);
		request.Send();

		// With Async off, the request is stepped by hand until MoveNext returns false; even then,
		// callbacks reach the caller through Execute's main-thread dispatch, not as a return
		// value.
		if (!Async)
		{
			// block until done
			while (request.MoveNext());
		}
	}

	/// <summary>
	/// Builds a POST to the full URL from AssembleCompleteUrl; the completion lambda captures the
	/// caller's callbacks and retry flag so that Execute receives them.
	/// </summary>
	private HTTPRequest GetRemoteRequest(string path, Dictionary<string, object> data, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure, bool retry, int overwriteTimeout)
	{
		path = AssembleCompleteUrl(path);

		HTTPRequest request = new HTTPRequest(new Uri(path), HTTPMethods.Post, (request_, response) => ExecuteRemoteTask(request_, response, success, failure, retry));
		request.TryToMinimizeTCPLatency = true;
		request.IsKeepAlive = true;
		request.DisableRetry = !retry;
		// A positive overwriteTimeout wins over HttpTimeout: 10 gives a 10 second timeout, while 0
		// falls back to HttpTimeout.
		request.Timeout = TimeSpan.FromSeconds(overwriteTimeout > 0 ? overwriteTimeout : HttpTimeout);

		string bundleId = SingletonBehaviour<BaseApplication>.Instance.BundleId;
		string version = SingletonBehaviour<BaseApplication>.Instance.ClientVersion;
		request.SetHeader("User-Agent", String.Format ("jalmelio bundle_id={0} version={1}", bundleId, version));
		request.SetHeader("Content-Type", "application/x-www-form-urlencoded;charset=utf-8");
		request.SetHeader("Accept", "application/json");
		request.SetHeader("Host", HostConfig.appServerHostHeader);

		string accessToken = Singleton<BaseAuthStore>.Instance.accessToken;
		// When there is no token, both auth headers are skipped; otherwise the same value is sent
		// under both names, the second through AddHeader.
		if (accessToken != null)
		{
			string tokenStr = "Bearer id=" + accessToken;
			request.SetHeader("Authorization", tokenStr);
			request.AddHeader ("SquidAuthToken", tokenStr);
		}

		request.RawData = ConvertData(data);
		// Set after RawData so that it matches the encoded body's byte count.
		request.SetHeader ("Content-Length", request.RawData.Length.ToString ());

		// TLS uses the shared verifier and sends the app server host header as SNI, matching the
		// Host header set above.
		request.CustomCertificateVerifyer = CERT_VERIFYER;
		request.UseAlternateSSL = true;
		request.TLSServerNameIndication = HostConfig.appServerHostHeader;

		string locale = JALMELIO.Utility.Utility.GetLocale();
		if (!String.IsNullOrEmpty(locale)) {
			request.SetHeader("Accept-Language", JALMELIO.Utility.Utility.GetLocale());
		}

		if (!String.IsNullOrEmpty(Singleton<BasePreferenceStore>.Instance.locale))
		{
			request.SetHeader("Application-Language", Singleton<BasePreferenceStore>.Instance.locale);
		}

		// Custom headers are applied last, so one with the same name as a header above replaces
		// it.
		foreach (KeyValuePair<string, string> kv in this.CustomHeaders)
		{
			request.SetHeader(kv.Key, kv.Value);
		}

		return request;
	}

	/// <summary>
	/// Form-encodes the payload through WWWForm. Strings are tested before IEnumerable because a
	/// string is itself enumerable and would otherwise be split into characters. An enumerable
	/// repeats its key once per item, so {"ids": [4, 7]} becomes ids=4&amp;ids=7; other types use
	/// ToString, so true becomes True. A null value gives an empty field, and null data gives an
	/// empty form.
	/// </summary>
	private byte[] ConvertData(Dictionary<string, object> data)
	{
		WWWForm form = new WWWForm();

		if (data != null)
		{
			foreach (KeyValuePair<string, object> keyValue in data)
			{
				if (keyValue.Value == null)
				{
					form.AddField(keyValue.Key, string.Empty);
				}
				else if (keyValue.Value is int)
				{
					form.AddField(keyValue.Key, (int)keyValue.Value);
				}
				else if (keyValue.Value is string)
				{
					form.AddField(keyValue.Key, keyValue.Value.ToString());
				}
				else if (keyValue.Value is System.Collections.IEnumerable)
				{
					foreach (object item in (System.Collections.IEnumerable) keyValue.Value)
					{
						form.AddField(keyValue.Key, item.ToString());
					}
				}
				else
				{
					form.AddField(keyValue.Key, keyValue.Value.ToString());
				}
			}
		}

		return form.data;
	}

	/// <summary>
	/// Runs as BestHTTP's completion callback; it packs the request, response and callbacks into
	/// the params object and starts a new Loom thread, so Execute runs on its own thread.
	/// </summary>
	private void ExecuteRemoteTask(HTTPRequest request, HTTPResponse response, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure, bool retry)
	{
		// A retry sends the same request again: its attempts so far travel with it.
		HttpRequestParams t = request.Tag as HttpRequestParams ?? new HttpRequestParams();
		request.Tag = t;
		t.request = request;
		t.response = response;
		t.success = success;
		t.failure = failure;
		t.retry = retry;

		Loom.StartSingleThread(ExecuteThreadStart, t, System.Threading.ThreadPriority.Normal, true);
	}

	private void ExecuteThreadStart(object p) {
		Execute ((HttpRequestParams)p);
	}

	/// <summary>
	/// Turns the request's final state into one outcome: errorMessage is left null only on success,
	/// and the null check after the switch chooses between the failure and success callbacks. The
	/// Error case can instead schedule a resend and return early, and then no callback fires for
	/// that attempt.
	/// </summary>
	private void Execute (HttpRequestParams p)
	{
		string errorMessage = null;
		JObject successData = null;
		JObject failureData = null;

		string requestInfo = String.Format ("HTTP Request Uri: {0}", p.request.Uri);

		switch (p.request.State)
		{
			case HTTPRequestStates.Finished: {
				string responseData = p.response.DataAsText;
				
				if (p.response.IsSuccess) {
					successData = ParseRemoteResponse(responseData);

					if (successData != null)
					{
						TriggerResponseHooks(successData, false);
					}
				} else {
					// The status message is the default error text, replaced by a string
					// "exception" field in the body; the body's "data" and "metadata" objects,
					// then the whole body, go through the response hooks, with metadata flagged
					// true.
					errorMessage = p.response.Message;
					failureData = ParseRemoteResponse(responseData);

					if (failureData != null) {
						JToken exception;
						failureData.TryGetValue("exception", out exception);

						if (exception != null && exception.Type == JTokenType.String)
						{
							errorMessage = ((JValue) exception).Value<string>();
						}

						JToken data;
						failureData.TryGetValue("data", out data);

						if (data != null && data.Type == JTokenType.Object)
						{
							var objData = (JObject) data;
							TriggerResponseHooks(objData, false);
						}

						JToken metadata;
						failureData.TryGetValue("metadata", out metadata);

						if (metadata != null && metadata.Type == JTokenType.Object)
						{
							var metaData = (JObject) metadata;
							TriggerResponseHooks(metaData, true);
						}

						TriggerResponseHooks(failureData, false);
					}

					// Only these two status codes report the host to HostConfig as a connection
					// error.
					if (p.response.StatusCode == 502 || p.response.StatusCode == 403) {
						HostConfig.OnAppServerConnectionError(p.request.Uri.Host);
					}
				}

				break;
			}
			case HTTPRequestStates.Error: {
				// Allows up to three resends: with retryAttempts at 0 the log reads attempt 1/3,
				// and at 3 the request is not retried.
				bool willRetry = p.retry && p.retryAttempts < 3;
				string retryMessage = willRetry ? String.Format(" (will retry - attempt {0}/{1})", p.retryAttempts + 1, 3) : String.Empty;

				if (p.request.Exception != null)
				{
					JALMELIO.Utility.Logging.LogWarning("{0}: HTTP Error{1}: {2}\n{3}\n{4}", logPrefix, retryMessage, p.request.Exception.Message, p.request.Exception.StackTrace, requestInfo);

					// Only socket-level exceptions report the host to HostConfig; any other
					// exception just supplies its message.
					if (p.request.Exception is System.Net.Sockets.SocketException)
					{
						HostConfig.OnAppServerConnectionError(p.request.Uri.Host);
					}

					errorMessage = p.request.Exception.Message;
				}
				else
				{
					errorMessage = "Unknown error";

					// Without an exception, the log level depends on whether a retry follows; the
					// user-facing text replaces "Unknown error" afterwards.
					if (willRetry)
					{
						JALMELIO.Utility.Logging.LogWarning("{0}: HTTP Error{1}: {2}\n{3}", logPrefix, retryMessage, errorMessage, requestInfo);
					}
					else
					{
						JALMELIO.Utility.Logging.LogError("{0}: HTTP Error{1}: {2}\n{3}", logPrefix, retryMessage, errorMessage, requestInfo);
					}

					errorMessage = "A connection error occurred.  Please try again.";
				}

				// TLS failures are shown to the user with the same generic text as unknown errors.
				if (errorMessage.Contains("Internal TLS error")) {
					errorMessage = "A connection error occurred.  Please try again.";
				}

				if (willRetry)
				{
					// SetupRetry from the params base runs before retryDelay is read. The delay is
					// taken on this worker thread, and the resend is handed to the main thread
					// with the same request object, so its Tag is reused.
					p.SetupRetry();

					// Sleep 'retryDelay' seconds and then retry the request
					Loom.WaitForSeconds((float) p.retryDelay.Value.TotalSeconds);
					Loom.DispatchToMainThread(() => p.request.Send());
					return;
				}

				break;
			}
			case HTTPRequestStates.Aborted:
				errorMessage = "Request aborted";
				JALMELIO.Utility.Logging.LogError("{0}: HTTP Error: {1}\n{2}", logPrefix, errorMessage, requestInfo);
				break;
			case HTTPRequestStates.ConnectionTimedOut:
				errorMessage = "Connection timed out";
				JALMELIO.Utility.Logging.LogError("{0}: HTTP Error: {1}\n{2}", logPrefix, errorMessage, requestInfo);
				break;
			case HTTPRequestStates.TimedOut:
				errorMessage = "Processing the request timed out";
				JALMELIO.Utility.Logging.LogError("{0}: HTTP Error: {1}\n{2}", logPrefix, errorMessage, requestInfo);
				break;
			default:
				errorMessage = String.Format("Invalid request state {0}", p.request.State);
				JALMELIO.Utility.Logging.LogError("{0}: HTTP Error: {1}\n{2}", logPrefix, errorMessage, requestInfo);
				break;
		}

		if (errorMessage != null)
		{
			// trigger failure callback
			if (p.request.State != HTTPRequestStates.Finished)
			{
				int statusCode = 0;
				if (p.response != null) {
					statusCode = p.response.StatusCode;
				}

				var url = p.request.Uri.ToString();
				Loom.DispatchToMainThread(delegate {
					if (this.RequestErrorMetricCallback != null) {
						this.RequestErrorMetricCallback(url, statusCode);
					}
				});
			}

			// failureData is non-null only for a finished, unsuccessful response whose body
			// parsed; every other failure passes null.
			if (p.failure != null) {
				Loom.DispatchToMainThread(() => p.failure(failureData, errorMessage));
			}
		}
		else if (p.success != null)
		{
			// trigger success callback
			Loom.DispatchToMainThread(() => p.success(successData));
		}
	}


	/// <summary>
	/// Base handling runs first, then queued messages go out in the order they were queued.
	/// InternalWebSocketOnOpen has already set webSocket, so SendMessage sends them rather than
	/// queueing them again.
	/// </summary>
	public override void OnSubscriptionConnected()
	{
		base.OnSubscriptionConnected();

		// process queued messages
		JALMELIO.Tuple<string, string> msg = null;
		while (messageQueue.Count > 0)
		{
			msg = messageQueue.Dequeue();
			SendMessage(msg.First, msg.Second);
		}
	}

	/// <summary>
	/// The new socket is not stored here; it becomes webSocket only when its OnOpen fires. The
	/// socket carries a MAC-style token header, unlike the Bearer header on HTTP requests.
	/// </summary>
	protected override void Connect()
	{
		string accessToken = String.Format ("MAC id={0}", Singleton<BaseAuthStore>.Instance.accessToken);
		WebSocket tempSocket = new WebSocket (new Uri(AssembleSubscriptionUrl()));
		tempSocket.InternalRequest.SetHeader ("Authorization", accessToken);
		tempSocket.InternalRequest.SetHeader ("SquidAuthToken", accessToken);
		tempSocket.InternalRequest.SetHeader ("channel_id", SingletonBehaviour<BaseApplication>.Instance.ChannelId.ToString());
		tempSocket.InternalRequest.SetHeader ("client_version", SingletonBehaviour<BaseApplication>.Instance.Version);
		tempSocket.InternalRequest.SetHeader ("client_id", SingletonBehaviour<BaseApplication>.Instance.ClientId);
		tempSocket.InternalRequest.SetHeader ("game_id", "19");
		tempSocket.InternalRequest.SetHeader ("cluster_id", ClusterId.ToString());
		tempSocket.InternalRequest.SetHeader ("Host", HostConfig.subscriptionServerHostHeader);

		if (!String.IsNullOrEmpty(Singleton<BasePreferenceStore>.Instance.locale))
		{
			tempSocket.InternalRequest.SetHeader("Application-Language", Singleton<BasePreferenceStore>.Instance.locale);
		}

		// WEBSOCKET_HEARTBEAT_INTERVAL is multiplied by 1000 because PingFrequency is given in
		// milliseconds.
		tempSocket.PingFrequency = WEBSOCKET_HEARTBEAT_INTERVAL * 1000;
		tempSocket.StartPingThread = true;

		SetupWebSocketCallbacks(tempSocket);

		tempSocket.Open ();
	}

	public override void Disconnect(bool reconnect)
	{
		// reconnect false clears Reconnecting; true leaves it as it was.
		if (!reconnect)
		{
			Reconnecting = false;
		}

		if (webSocket != null) {
			// An open socket keeps its callbacks so its OnClosed can still fire; since webSocket
			// is nulled below, that handler then treats it as stale and clears them. A socket that
			// was not open has its callbacks cleared at once. Exceptions from Close are swallowed.
			bool shouldClearWebSocket = !webSocket.IsOpen;

			try {
				webSocket.Close ();
			} catch (Exception) {
				// NOOP
			}

			if (shouldClearWebSocket) {
				ClearWebSocketCallbacks(webSocket);
			}

			webSocket = null;
		}
	}

	protected override void SendMessage(string path, string message)
	{
		// path is used only in the log; with no opened socket yet, the pair is queued for
		// OnSubscriptionConnected.
		if (webSocket != null) {
			webSocket.Send (message);
		} else {
			var requestInfo = String.Format ("Request Uri: {0}", path);
			JALMELIO.Utility.Logging.LogWarning("{0}: WebSocket Error: WebSocket is not initialized; message will be queued.\n{1}", logPrefix, requestInfo);
			messageQueue.Enqueue(new JALMELIO.Tuple<string, string>(path, message));
		}
    }

	// Sets up web socket callbacks
	private void SetupWebSocketCallbacks(WebSocket webSocket)
	{
		if (webSocket == null)
		{
			return;
		}

		webSocket.OnMessage = InternalWebSocketOnMessage;
		webSocket.OnOpen = InternalWebSocketOnOpen;
		webSocket.OnClosed = InternalWebSocketOnClosed;
		webSocket.OnError = InternalWebSocketOnError;
		webSocket.OnErrorDesc = InternalWebSocketOnErrorDesc;
	}

	// Clears web socket callbacks
	private void ClearWebSocketCallbacks(WebSocket webSocket)
	{
		if (webSocket == null)
		{
			return;
		}

		webSocket.OnMessage = null;
		webSocket.OnOpen = null;
		webSocket.OnClosed = null;
		webSocket.OnError = null;
		webSocket.OnErrorDesc = null;
	}


    private void InternalWebSocketOnMessage(WebSocket ws, string message)
    {
		OnSubscriptionMessaged(message);
	}

	private void InternalWebSocketOnOpen(WebSocket ws)
	{
		// webSocket is set to a socket only here, so the opened socket is already current when the
		// queue is flushed.
		webSocket = ws;
		OnSubscriptionConnected();
	}

	private void InternalWebSocketOnClosed(WebSocket ws, UInt16 code, string message)
	{
		// Disconnection is reported when ws is current or nothing current is tracked; a socket
		// other than the tracked one has its callbacks removed so it cannot report again.
		if (IsCurrentWebSocket(ws))
		{
			OnSubscriptionDisconnected(String.Format("[{0}] {1}", code, message));
		}

		if (webSocket != ws)
		{
			ClearWebSocketCallbacks(ws);
		}
	}

	private void InternalWebSocketOnError(WebSocket ws, Exception e)
	{
		// A socket error with no tracked socket means the connection never opened, so the
		// configured subscription URL is reported with false; otherwise the socket's own host is
		// reported with true.
		if (e is System.Net.Sockets.SocketException)
		{
			if (webSocket == null)
			{
				HostConfig.OnSubscriptionServerConnectionError(HostConfig.SubscriptionServerUrl, false);
			}
			else
			{
				HostConfig.OnSubscriptionServerConnectionError(ws.InternalRequest.Uri.Host, true);
			}
		}

		if (webSocket != ws)
		{
			ClearWebSocketCallbacks(ws);
		}

		// Disconnect(true) leaves Reconnecting unchanged and nulls webSocket before the disconnect
		// is reported.
		if (IsCurrentWebSocket(ws))
		{
			Disconnect (true);
			OnSubscriptionDisconnected(MSG_DISCONNECT_ON_ERROR);
		}
	}

	private void InternalWebSocketOnErrorDesc(WebSocket ws, string error)
	{
		OnSubscriptionError(error);
	}


	// Returns true if there is no open WebSocket or the given one is the current WebSocket object.
	private bool IsCurrentWebSocket(WebSocket ws)
	{
		// A tracked socket that is no longer open counts as stale, so events from any socket are
		// then accepted.
		return webSocket == null || webSocket == ws || !webSocket.IsOpen;
	}

	/// <summary>
	/// Carries the BestHTTP request and response next to the base retry and callback fields; it is
	/// stored in request.Tag so that a resend reuses it.
	/// </summary>
	private class HttpRequestParams : RemoteRequestParams
	{
		public HTTPRequest request;
		public HTTPResponse response;
	}
}
