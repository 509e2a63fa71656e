using System.Collections.Generic;

/// <summary>
/// Registry of the live singletons. A restart clears every registered IClearableSingleton, so
/// each is looked up or built again on its next use.
/// </summary>
public static class SingletonUtility
{
	private static readonly List<object> singletons = new List<object>();

	/// <summary>
	/// Null and already registered objects are ignored.
	/// </summary>
	public static void RegisterSingleton<T>(T singleton)
	{
		if (singleton == null || singletons.Contains(singleton))
		{
			return;
		}
		singletons.Add(singleton);
	}

	public static void UnregisterSingleton<T>(T singleton)
	{
		if (singleton == null)
		{
			return;
		}
		singletons.Remove(singleton);
	}

	/// <summary>
	/// Asks every registered singleton that can be cleared to drop its instance and empties the
	/// registry. Works on a copy, since a clear may register or unregister others.
	/// </summary>
	public static void ClearSingletons()
	{
		List<object> registered = new List<object>(singletons);
		singletons.Clear();
		foreach (object singleton in registered)
		{
			IClearableSingleton clearable = singleton as IClearableSingleton;
			if (clearable != null)
			{
				clearable.ClearSingletonInstance();
			}
		}
	}
}
