/*
 * Holds a table of generic strings and merges update tables into it key by key; the accessible
 * wrapper exposes the same table through a TechTreeDictionary labelled as general strings.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class StringsTechTree
{
    public Dictionary<string, string> generic = new Dictionary<string, string>();

    /// <summary>
    /// Null updates leave origin untouched; a null origin is replaced by the updates object itself,
    /// not a copy, so later changes to one show in the other.
    /// </summary>
    public static void Merge(ref StringsTechTree origin, StringsTechTree updates)
    {
        if (updates == null) return;
        if (origin == null)
        {
            origin = updates;
            return;
        }
        MergeStringDict(ref origin.generic, updates.generic);
    }

    public static void MergeStringDict<T>(ref Dictionary<string, T> origin, Dictionary<string, T> updates)
    {
        if (updates == null) return;
        if (origin == null)
        {
            origin = updates;
            return;
        }
        // Keys in updates overwrite or add, and keys found only in origin survive: origin {a:1}
        // with updates {a:2, b:3} gives {a:2, b:3}.
        foreach (KeyValuePair<string, T> entry in updates)
        {
            if (origin.ContainsKey(entry.Key))
            {
                origin[entry.Key] = entry.Value;
            }
            else
            {
                origin.Add(entry.Key, entry.Value);
            }
        }
    }
}

public class AccessibleStringsTechTree
{
    public readonly TechTreeDictionary<string, string> generic;

    public AccessibleStringsTechTree(StringsTechTree stringTechTree)
    {
        generic = new TechTreeDictionary<string, string>(stringTechTree.generic, "generic_strings", (string)new LocalizedString("General Strings"));
    }
}
