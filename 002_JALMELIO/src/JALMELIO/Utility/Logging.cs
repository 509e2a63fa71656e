using System;
using System.Collections.Generic;
using UnityEngine;

namespace JALMELIO.Utility
{
	/// <summary>
	/// The app's log: each message goes to the engine's console and to every logger in loggers
	/// (crash reporting adds its own). Messages are format strings with their arguments; one
	/// without arguments is taken as it stands.
	/// </summary>
	public static class Logging
	{
		public static readonly List<IAppLogger> loggers = new List<IAppLogger>();

		public static void Log(string format, params object[] args)
		{
			Write(LogLevel.DEBUG, Format(format, args));
		}

		public static void LogWarning(string format, params object[] args)
		{
			Write(LogLevel.WARNING, Format(format, args));
		}

		public static void LogError(string format, params object[] args)
		{
			Write(LogLevel.ERROR, Format(format, args));
		}

		public static void LogError(object message)
		{
			Write(LogLevel.ERROR, message == null ? "null" : message.ToString());
		}

		public static void LogException(Exception e, string format, params object[] args)
		{
			string message = Format(format, args);
			Debug.LogError(message);
			if (e != null)
			{
				Debug.LogException(e);
			}
			foreach (IAppLogger logger in loggers.ToArray())
			{
				logger.LogException(e, message);
			}
		}

		/// <summary>
		/// The name of the object's type, which starts the messages an object logs.
		/// </summary>
		public static string GetLogPrefix(this object obj)
		{
			if (obj == null)
			{
				return "null";
			}
			return obj.GetType().Name;
		}

		private static string Format(string format, object[] args)
		{
			if (format == null)
			{
				return "null";
			}
			if (args == null || args.Length == 0)
			{
				return format;
			}
			try
			{
				return string.Format(format, args);
			}
			catch (FormatException)
			{
				// A message whose placeholders do not match its arguments is still logged.
				return format + " [" + string.Join(", ", Array.ConvertAll(args, arg => arg == null ? "null" : arg.ToString())) + "]";
			}
		}

		private static void Write(LogLevel level, string message)
		{
			switch (level)
			{
				case LogLevel.ERROR:
					Debug.LogError(message);
					break;
				case LogLevel.WARNING:
					Debug.LogWarning(message);
					break;
				default:
					Debug.Log(message);
					break;
			}
			foreach (IAppLogger logger in loggers.ToArray())
			{
				logger.Log(level, message);
			}
		}
	}
}
