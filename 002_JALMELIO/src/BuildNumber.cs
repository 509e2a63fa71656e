using UnityEngine;

/// <summary>
/// The build number: the last part of the app's version ("1.4.812" is build "812").
/// </summary>
public static class BuildNumber
{
	public static string Build
	{
		get
		{
			string version = Application.version ?? string.Empty;
			int lastDot = version.LastIndexOf('.');
			return lastDot >= 0 ? version.Substring(lastDot + 1) : version;
		}
	}
}
