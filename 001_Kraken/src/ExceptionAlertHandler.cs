using UnityEngine;

public class ExceptionAlertHandler : MonoBehaviour
{
	/// <summary>
	/// Never unsubscribed, so the handler outlives this object.
	/// </summary>
	void Start()
	{
		Application.logMessageReceivedThreaded +=
			new Application.LogCallback(HandleLogCallback);
	}

	void HandleLogCallback(string condition, string stackTrace, LogType type)
	{
		if (type == LogType.Exception)
		{
			// Report getting this typically because the game started processing
			// while been put in the background.  Silenced because it's more
			// noise than value.
			if (condition.Contains("SystemNotInitializedException"))
			{
				return;
			}
			// Shown on the main thread because the log callback may arrive on another thread.
			Loom.DispatchToMainThread(() =>
			{
				KrakenScreenController.Instance.ShowAlertModal(
					"APP EXCEPTION",
					condition,
					null,
					null,
					null);
				// Reporting failures are swallowed so the handler raises no new exception while
				// handling one.
				if (!Application.isEditor)
				{
					try
					{
						JALMELIO.SharedAnalyticsManager.LogError(
							"ClientException");
						KrakenApplication.Instance.feedbackManager.SendDebugInfo(
							"Client Exception: " +
							condition +
							"\n\nStack Trace:" +
							stackTrace);
					}
					catch (System.Exception)
					{
						// do nothing
					}
				}
			});
		}
	}
}
