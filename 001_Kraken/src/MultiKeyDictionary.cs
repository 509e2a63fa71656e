/*
 * Nests dictionaries so a value is found by a T1 key, then a T2 key. The two-key ContainsKey
 * returns false when the outer key is absent.
 */
using System.Collections.Generic;
using UnityEngine;

public class MultiKeyDictionary<T1, T2, T3> : Dictionary<T1, Dictionary<T2, T3>>
{
    public new Dictionary<T2,T3> this[T1 key] 
    {
        get 
        {
            // Reading an unknown outer key stores an empty inner dictionary before returning it.
            if (!ContainsKey(key)) Add(key, new Dictionary<T2, T3>());
            Dictionary<T2, T3> output;
            TryGetValue(key, out output);
            return output;
        }
    }
    public bool ContainsKey(T1 key1, T2 key2)
    {
        Dictionary<T2, T3> output;
        TryGetValue(key1, out output);
        if (output == null) return false;

        return output.ContainsKey(key2);
    }
}
