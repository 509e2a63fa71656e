/*
 * Logging contract for messages at a LogLevel and for exceptions with a message.
 */
using System;

namespace JALMELIO.Utility
{
	public interface IAppLogger
	{
		void Log(LogLevel logLevel, string message);

		void LogException(Exception e, string message);
	}
}
