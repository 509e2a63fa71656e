using System;

/// <summary>
/// Thrown when set-up data (an inspector or config asset) lacks what the code needs.
/// </summary>
public class InvalidConfigurationException : Exception
{
	public InvalidConfigurationException(string message) : base(message)
	{
	}
}
