using System;
using System.Collections.Generic;
using JALMELIO;
using JALMELIO.Utility;

[Serializable]
public class ClientAction
{
	public static readonly string SCHEME = "action://";
	public static readonly string ACTION_KEY = string.Empty;

	/// <summary>
	/// Prompt settings shared by all actions; ReviewRequestAction passes the title, message and
	/// both button texts on.
	/// </summary>
	public float delay;
	public string title;
	public string message;
	public bool blocking;
	public bool prompt;
	public string confirmButtonText;
	public string dismissButtonText;
	public int confirmCountdown;
	public int dismissCountdown;

	public virtual bool CanExecute()
	{
		return true;
	}

	public virtual void Execute()
	{
	}

	public virtual void Cancel()
	{
	}

	public static ClientAction FromUrl(string url)
	{
		if (string.IsNullOrEmpty(url) || !url.StartsWith(SCHEME))
			return null;

		string remaining = url.Substring(SCHEME.Length);
		int paramsIndex = remaining.IndexOf('?');
		if (paramsIndex < 0)
			return null;

		string serializedAction = remaining.Substring(paramsIndex + 1);
		// Only the key is lowercased and the JSON keeps its case, so each subclass key must be
		// lowercase to match.
		remaining = remaining.Substring(0, paramsIndex).ToLower();

		ClientAction action = null;
		if (remaining == RestartAction.ACTION_KEY) action = Newtonsoft.Json.JsonConvert.DeserializeObject<RestartAction>(serializedAction);
		else if (remaining == WailordConnectAction.ACTION_KEY) action = Newtonsoft.Json.JsonConvert.DeserializeObject<WailordConnectAction>(serializedAction);
		else if (remaining == RemoteRequestAction.ACTION_KEY) action = Newtonsoft.Json.JsonConvert.DeserializeObject<RemoteRequestAction>(serializedAction);
		else if (remaining == ReviewRequestAction.ACTION_KEY) action = Newtonsoft.Json.JsonConvert.DeserializeObject<ReviewRequestAction>(serializedAction);
		return action;
	}
}

[Serializable]
public class RestartAction : ClientAction
{
	public new static readonly string ACTION_KEY = "restart";

	public override void Execute()
	{
		KrakenApplication.Instance.Restart();
	}
}

[Serializable]
public class WailordConnectAction : ClientAction
{
	public new static readonly string ACTION_KEY = "wailord_connect";

	public bool connect;
	public bool reconnect;
	public bool force;

	public override void Execute()
	{
		// Nothing happens when the requested state equals the current subscription state, unless
		// force is set.
		if (!force && connect == ConnectivityStore.Instance.SubscriptionConnected)
			return; // no change

		if (connect)
			KrakenApplication.Instance.RestartSubscription(true);
		else
			KrakenApplication.Instance.StopSubscription(reconnect);
	}
}

[Serializable]
public class RemoteRequestAction : ClientAction
{
	public new static readonly string ACTION_KEY = "remote_request";

	public string path;
	public Dictionary<string, object> data;

	public override void Execute()
	{
		// No success callback is passed, and failures go to the shared default failure handler.
		KrakenApplication.Instance.remoteClient.PerformRemoteCall(
			path,
			data,
			null,
			KrakenUtility.GetDefaultFailureCallback(null),
			true);
	}
}

[Serializable]
public class ReviewRequestAction : ClientAction
{
	#pragma warning disable 0414
	public new static readonly string ACTION_KEY = "review_request";

	public string icon = "Quest_Giver_Braxx";
	public bool cancelForFeedback;

	public override bool CanExecute()
	{
		// The action can run only when the review controller exists and offers a free review slot.
		return SingletonBehaviour<StoreReviewController>.Instance != null
			&& SingletonBehaviour<StoreReviewController>.Instance.GetAvailableReviewSlot() != null;
	}

	public override void Execute()
	{
		SingletonBehaviour<StoreReviewController>.Instance.PromptPreReview(title, message, dismissButtonText, confirmButtonText, icon, cancelForFeedback);
	}
}
