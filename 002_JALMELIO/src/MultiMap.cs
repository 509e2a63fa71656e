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

	public void Add(TKey key, TValue value)
	{
		GetValues(key).Add(value);
	}

	/// <summary>
	/// The key goes when its last value does.
	/// </summary>
	public bool Remove(TKey key, TValue value)
	{
		HashSet<TValue> values;
		if (!dictionary.TryGetValue(key, out values) || !values.Remove(value))
		{
			return false;
		}
		if (values.Count == 0)
		{
			dictionary.Remove(key);
		}
		return true;
	}

	public bool Remove(TKey key)
	{
		return dictionary.Remove(key);
	}

	public void Clear()
	{
		dictionary.Clear();
	}

	public Dictionary<TKey, HashSet<TValue>>.Enumerator GetEnumerator()
	{
		return dictionary.GetEnumerator();
	}
}
