/*
 * Gathers quest debug messages in a static five-second window. When more than ten counted warnings
 * fall in one window, it logs an analytics event and sends the gathered messages as debug
 * feedback, at most once a minute.
 */
using System.Collections.Generic;

public class QuestInfoDebug {
	private static float lastCheckTime = 0;
	private static int count = 0;
	private static float lastSendTime = 0;
	private static List<string> messages = new List<string> ();

	public static void Log(string message, params object[] args)
	{
		string messageFine = string.Format (message, args);
		Log (messageFine, false);
	}

	public static void LogAndCount(string message, params object[] args)
	{
		string messageFine = string.Format (message, args);
		Log (messageFine, true);
	}

	public static void Log(string message, bool countWarning)
	{
		// The window restarts once more than five seconds have passed since the last reset, which
		// drops the count and all kept messages.
		if (UnityEngine.Time.time - lastCheckTime > 5f)
		{
			lastCheckTime = UnityEngine.Time.time;
			count = 0;
			messages.Clear();
		}

		if (countWarning)
		{
			count++;
		}
		messages.Add (message);

		// After a report, the window, count and message list all start over.
		if (count > 10 && UnityEngine.Time.time - lastSendTime > 60f)
		{
			JALMELIO.SharedAnalyticsManager.LogEvent ("QuestInfoRepeatedEqualsCheck316", null);
			KrakenApplication.Instance.feedbackManager.SendDebugInfo ("QuestInfoRepeatedEqualsCheck316:\n" + string.Join ("\n", messages.ToArray ()), null, null, true);
			lastSendTime = UnityEngine.Time.time;
			lastCheckTime = UnityEngine.Time.time;
			count = 0;
			messages.Clear ();
		}
	}
}
