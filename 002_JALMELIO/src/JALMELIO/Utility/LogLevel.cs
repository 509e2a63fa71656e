/*
 * App log levels in ascending order: DEBUG (1), WARNING (2) and ERROR (3).
 */
namespace JALMELIO.Utility
{
	public enum LogLevel
	{
		DEBUG = 1,
		WARNING,
		ERROR,
	}
}
