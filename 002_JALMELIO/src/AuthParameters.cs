using System.Collections.Generic;

/// <summary>
/// The fields a login, account creation or resume request sends. Callers add or change entries in
/// parameters; Build gives the finished field map.
/// </summary>
public class AuthParameters
{
	public readonly Dictionary<string, object> parameters = new Dictionary<string, object>();

	/// <summary>
	/// A copy, so adding to the built map leaves these parameters as they are.
	/// </summary>
	public Dictionary<string, object> Build()
	{
		return new Dictionary<string, object>(parameters);
	}
}
