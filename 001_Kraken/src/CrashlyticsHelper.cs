/*
 * Outside the editor, forwards Unity log output and the app's logger output to Crashlytics. It
 * also tags reports with the user's id, name and client version each time the observed game user
 * changes. Awake hooks up logging, and Start subscribes to user updates and sets the memory
 * warning key. Logging and SetKeyValue hop to the main thread through Loom, because the threaded
 * Unity log callback and loggers may run on any thread.
 */
using System;
using JALMELIO.Utility;
using UnityEngine;

public class CrashlyticsHelper : UnityEngine.MonoBehaviour
{
	/// <summary>
	/// Start sets this key to "No".
	/// </summary>
	[NonSerialized]
	public static string MemoryWarningKey = "LowMemoryWarning";

	/// <summary>
	/// Adapter registered with the app's logging list; its Log ignores the log level.
	/// </summary>
	private class CrashlyticsLogger : JALMELIO.Utility.IAppLogger
	{
		private void InternalLog(LogLevel logLevel, string message)
		{
			Fabric.Crashlytics.Crashlytics.Log(message);
		}

		private void InternalLogException(Exception e, string message)
		{
			Fabric.Crashlytics.Crashlytics.RecordCustomException(
				"CaughtException",
				message,
				e.StackTrace);
		}

		private static void InternalOnLogMessageReceived(
			string condition,
			string stackTrace,
			LogType type)
		{
			// Exceptions are recorded with the condition as both name and message, while other log
			// types become a single "Type: condition" line followed by the stack trace.
			if (type == LogType.Exception)
			{
				Fabric.Crashlytics.Crashlytics.RecordCustomException(
					condition,
					condition,
					stackTrace);
			}
			else
			{
				Fabric.Crashlytics.Crashlytics.Log(
					type + ": " + condition + "\n" + stackTrace);
			}
		}

		public void Log(LogLevel logLevel, string message)
		{
			Loom.DispatchToMainThread(() =>
			{
				this.InternalLog(logLevel, message);
			});
		}

		public void LogException(Exception e, string message)
		{
			Loom.DispatchToMainThread(() =>
			{
				this.InternalLogException(e, message);
			});
		}

		/// <summary>
		/// Static so it can be added to Unity's static log event.
		/// </summary>
		public static void OnLogMessageReceived(
			string condition,
			string stackTrace,
			LogType type)
		{
			Loom.DispatchToMainThread(() =>
			{
				InternalOnLogMessageReceived(condition, stackTrace, type);
			});
		}
	}

	private void Awake()
	{
		// While this stays false, the log hooks are attached only in player builds.
		bool alwaysEnableLogging = false;
		if (!UnityEngine.Application.isEditor || alwaysEnableLogging)
		{
			UnityEngine.Application.logMessageReceivedThreaded +=
				CrashlyticsLogger.OnLogMessageReceived;
			JALMELIO.Utility.Logging.loggers.Add(new CrashlyticsLogger());
		}
		// Runs in the editor too, regardless of the branch above.
		Fabric.Crashlytics.Crashlytics.SetDebugMode(false);
	}

	private void Start()
	{
		Singleton<BaseUserStore>.Instance.observableGameUser.Observe(
			this.OnUserUpdated);
		Fabric.Crashlytics.Crashlytics.SetKeyValue(MemoryWarningKey, "No");
	}

	/// <summary>
	/// Reads the current user from the store on every update notification.
	/// </summary>
	private void OnUserUpdated()
	{
		GameUser gameUser = Singleton<BaseUserStore>.Instance.gameUser;
		Fabric.Crashlytics.Crashlytics.SetUserIdentifier(
			gameUser.userId.ToString());
		Fabric.Crashlytics.Crashlytics.SetUserName(gameUser.username);
		Fabric.Crashlytics.Crashlytics.SetKeyValue(
			"BuildNumber",
			KrakenApplication.Instance.ClientVersion);
	}

	/// <summary>
	/// An empty key is dropped, and a null or empty value is sent as "None".
	/// </summary>
	public static void SetKeyValue(string key, string value)
	{
		if (string.IsNullOrEmpty(key))
		{
			return;
		}
		if (string.IsNullOrEmpty(value))
		{
			value = "None";
		}

		Loom.DispatchToMainThread(() =>
		{
			InternalSetKeyValue(key, value);
		});
	}

	private static void InternalSetKeyValue(string key, string value)
	{
		Fabric.Crashlytics.Crashlytics.SetKeyValue(key, value);
	}
}
