using System.Collections.Generic;

/// <summary>
/// A dictionary from a key to a set of values.
/// </summary>
public class MultiMap<TKey, TValue>
{
	private readonly Dictionary<TKey, HashSet<TValue>> dictionary = new Dictionary<TKey, HashSet<TValue>>();

	/// <summary>
	/// The live set of the key; an empty one is created and kept on the first ask, so values added
	/// to it stay in the map.
	/// </summary>
	public HashSet<TValue> GetValues(TKey key)
	{
		HashSet<TValue> values;
		if (!dictionary.TryGetValue(key, out values))
		{
			values = new HashSet<TValue>();
			dictionary[key] = values;
		}
		return values;
	}

	public Dictionary<TKey, HashSet<TValue>>.Enumerator GetEnumerator()
	{
		return dictionary.GetEnumerator();
	}
}
