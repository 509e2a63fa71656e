using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;

using JALMELIO.Utility;

/// <summary>
/// The default handling of server responses, and the restart prompt for data the client lacks.
/// </summary>
public static partial class KrakenUtility
{
	/// <summary>
	/// Error messages now shown by a default failure callback, so that callbacks that do not ignore
	/// this cache show the same error once while it is open.
	/// </summary>
	private static readonly HashSet<string> shownErrors = new HashSet<string>();

	/// <summary>
	/// Restart prompts already reported, so each error id is reported once per run.
	/// </summary>
	private static readonly HashSet<string> reportedRestartErrors = new HashSet<string>();

	/// <summary>
	/// The server's message for a failed call (the "exception" of its body), else the transport's.
	/// </summary>
	public static string GetErrorMessage(JObject data, string message)
	{
		if (data != null)
		{
			JToken exception = data["exception"];
			if (exception != null && exception.Type == JTokenType.String && !string.IsNullOrEmpty((string)exception))
			{
				return (string)exception;
			}
		}
		return string.IsNullOrEmpty(message) ? (string)new LocalizedString("Something went wrong. Please try again.") : message;
	}

	/// <summary>
	/// Logs a failed call with its body and returns the message to show.
	/// </summary>
	public static string LogFailure(JObject data, string message)
	{
		string error = GetErrorMessage(data, message);
		Logging.LogWarning("Remote call failed: {0} ({1})", error, data != null ? data.ToString(Newtonsoft.Json.Formatting.None) : "no body");
		return error;
	}

	private static void EndToastBlocks(ToastType[] blockedToasts)
	{
		if (blockedToasts == null || KrakenScreenController.Instance == null)
		{
			return;
		}
		foreach (ToastType toastType in blockedToasts)
		{
			KrakenScreenController.Instance.toastOverlay.EnableCategory(toastType);
		}
	}

	/// <summary>
	/// Stops the caller's activity indicator, lets the toasts blocked for the call through again,
	/// then hands the data to onSuccess.
	/// </summary>
	public static RemoteSuccessCallback<JObject> GetDefaultSuccessCallback(this GameObject feedbackObject, Action<JObject> callback = null, ToastType[] blockedToasts = null)
	{
		return GetDefaultSuccessCallback<JObject>(feedbackObject, callback, blockedToasts);
	}

	public static RemoteSuccessCallback<T> GetDefaultSuccessCallback<T>(this GameObject feedbackObject, Action<T> callback, ToastType[] blockedToasts = null)
	{
		return (data) =>
		{
			if (feedbackObject != null)
			{
				ActivityIndicatorController.StopActivityIndicator(feedbackObject);
			}
			EndToastBlocks(blockedToasts);
			if (callback != null)
			{
				callback(data);
			}
		};
	}

	public static RemoteFailureCallback<JObject> GetDefaultFailureCallback()
	{
		return GetDefaultFailureCallback(null);
	}

	/// <summary>
	/// Logs the failure and stops the feedback object's activity indicator (unless not
	/// isCancellable: then the callback ends it). Then callback handles the failure; without one
	/// the server's message is shown, in a toast when toastPreset gives the toast's text, else in
	/// an alert, unless skipAlert. Unless ignoreCache, an error already on screen is not shown
	/// again.
	/// </summary>
	public static RemoteFailureCallback<JObject> GetDefaultFailureCallback(this GameObject feedbackObject, Action<JObject, string> callback = null, string toastPreset = null, bool skipAlert = false, bool isCancellable = true, bool ignoreCache = true)
	{
		return (data, message) =>
		{
			if (feedbackObject != null && isCancellable)
			{
				ActivityIndicatorController.StopActivityIndicator(feedbackObject);
			}
			string error = LogFailure(data, message);
			if (callback != null)
			{
				callback(data, message);
				return;
			}
			if (skipAlert || (!ignoreCache && !shownErrors.Add(error)))
			{
				return;
			}
			if (toastPreset != null)
			{
				var toast = new ToastOverlayController<ToastType>.ToastNotification(ToastType.Generic, null);
				toast.arguments = new object[] { toastPreset };
				KrakenScreenController.Instance.toastOverlay.EnqueueToast(toast);
				shownErrors.Remove(error);
				return;
			}
			KrakenScreenController.Instance.ShowAlertModal(
				new LocalizedString("Oops!"), error, null,
				() => shownErrors.Remove(error));
		};
	}

	/// <summary>
	/// The default failure handling that also lets the toasts blocked for the call through again.
	/// </summary>
	public static RemoteFailureCallback<JObject> GetDefaultFailureCallback(this GameObject feedbackObject, Action<JObject, string> callback, ToastType[] blockedToasts)
	{
		RemoteFailureCallback<JObject> failure = GetDefaultFailureCallback(feedbackObject, callback, (string)null);
		return (data, message) =>
		{
			EndToastBlocks(blockedToasts);
			failure(data, message);
		};
	}

	/// <summary>
	/// For data the client should have but lacks: reports errorId to the server once per run and
	/// asks the player to restart; dismissing runs onDismiss, then restarts the game.
	/// </summary>
	public static void PromptToRestartGame(string errorId, string message, string title = null, Action onDismiss = null)
	{
		Logging.LogError("Restart prompted: {0}: {1}", errorId, message);
		if (reportedRestartErrors.Add(errorId) && KrakenApplication.Instance != null)
		{
			KrakenApplication.Instance.feedbackManager.SendDebugInfo("restart prompt - " + errorId + " - " + message, null, null, true);
		}
		KrakenScreenController.Instance.ShowAlertModal(
			title ?? new LocalizedString("Something Went Wrong"), message, null,
			() =>
			{
				if (onDismiss != null)
				{
					onDismiss();
				}
				KrakenApplication.Instance.Restart();
			},
			new LocalizedString("RESTART"));
	}
}
