/*
 * Sends player feedback and debug text to the game server through the RemoteClient given to the
 * constructor. SendDebugData flattens a dictionary into one line of text and hands it to
 * SendDebugInfo, so both debug paths reach the same endpoint with a single debug_info parameter.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Text;

public class FeedbackManager : JALMELIO.BaseManager {
	private RemoteClient remoteClient;

	public FeedbackManager(RemoteClient remoteClient) {
		this.remoteClient = remoteClient;
	}

	public void SendFeedback(string message, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = true) {
		var parameters = new Dictionary<string, object>();
		parameters["message"] = message;
		
		remoteClient.PerformRemoteCall("game/feedback/", parameters, success, failure, retry);
	}

	public void SendDebugData(string key, Dictionary<string, object> data, RemoteSuccessCallback<JObject> success = null, RemoteFailureCallback<JObject> failure = null, bool retry = true) {
		var messageBuilder = new StringBuilder();
		messageBuilder.Append(key);
		messageBuilder.Append(" data = {");
		foreach (var entry in data) {
			// Null values print as the word null, and data itself must not be null or the loop
			// throws. Example: key x with {a: 1, b: null} builds "x data = { a: 1 b: null }".
			messageBuilder.AppendFormat(" {0}: {1}", entry.Key, entry.Value != null ? entry.Value.ToString() : "null");
		}
		messageBuilder.Append(" }");

		SendDebugInfo(messageBuilder.ToString(), success, failure, retry);
	}

	public void SendDebugInfo(string debugInfo, RemoteSuccessCallback<JObject> success = null, RemoteFailureCallback<JObject> failure = null, bool retry = true) {
		var parameters = new Dictionary<string, object>();
		parameters["debug_info"] = debugInfo;

		remoteClient.PerformRemoteCall("game/feedback/debug_info/", parameters, success, failure, retry);
	}
}
