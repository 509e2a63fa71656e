using System;
using System.Collections;
using System.Text;

/// <summary>
/// Time and text helpers. Server times are Unix timestamps in seconds (UTC).
/// </summary>
public static class BaseUtility
{
	private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

	public static DateTime TimestampToDateTime(double timestamp)
	{
		return Epoch.AddSeconds(timestamp);
	}

	public static double DatetimeToTimestamp(DateTime dateTime)
	{
		return (ToUtc(dateTime) - Epoch).TotalSeconds;
	}

	/// <summary>
	/// Whole seconds, as the server takes dates.
	/// </summary>
	public static int DateTimeToTimestamp(DateTime dateTime)
	{
		return (int)Math.Floor(DatetimeToTimestamp(dateTime));
	}

	/// <summary>
	/// "{key: value, ...}" for logs; nested dictionaries are written the same way.
	/// </summary>
	public static string DictToString(this IDictionary dictionary)
	{
		if (dictionary == null)
		{
			return "null";
		}
		StringBuilder builder = new StringBuilder("{");
		bool first = true;
		foreach (DictionaryEntry entry in dictionary)
		{
			if (!first)
			{
				builder.Append(", ");
			}
			first = false;
			builder.Append(entry.Key).Append(": ");
			IDictionary nested = entry.Value as IDictionary;
			builder.Append(nested != null ? DictToString(nested) : (entry.Value == null ? "null" : entry.Value.ToString()));
		}
		return builder.Append("}").ToString();
	}

	public static int WordCount(string text)
	{
		if (string.IsNullOrEmpty(text))
		{
			return 0;
		}
		return text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Length;
	}

	private static DateTime ToUtc(DateTime dateTime)
	{
		return dateTime.Kind == DateTimeKind.Local ? dateTime.ToUniversalTime() : dateTime;
	}
}
