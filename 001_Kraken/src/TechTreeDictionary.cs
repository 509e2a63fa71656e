/*
 * Read-only wrappers over tech tree collections. Reads pass straight to the wrapped Dictionary or
 * List, and every mutating member throws InvalidOperationException. Only the indexers and
 * GetValueOrDefault react to a miss: they call KrakenUtility.PromptToRestartGame with a key built
 * from the tree code and the missing key or index, then return default(TValue). TryGetValue,
 * ContainsKey and Contains stay silent, so they suit probing for optional entries.
 */
#region

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

#endregion


//Wraps dictionaries of model components
//Logs an error whenever you try to reference an invalid key
//Only along the lines of "could not find key <indexValue> in dictionary of type <type>"
public class TechTreeDictionary<TKey, TValue> : IDictionary<TKey, TValue> {
    readonly Dictionary<TKey, TValue> dictionary;
    readonly string treeCode;
    readonly string treeName;
    /// <summary>
    /// Stores the caller's dictionary itself, not a copy, so changes made to it elsewhere show
    /// through this wrapper.
    /// </summary>
    public TechTreeDictionary(Dictionary<TKey, TValue> dictionary, string treeCode, string treeName) {
        this.dictionary = dictionary;
        this.treeCode = treeCode;
        this.treeName = treeName;
    }

    /// <summary>
    /// Every mutator, including the indexer setter, throws InvalidOperationException, matching
    /// IsReadOnly.
    /// </summary>
    public void Add(TKey key, TValue value) {
        throw new System.InvalidOperationException("Modification is not supported for tech tree dictionaries");
    }

    public bool ContainsKey(TKey key) {
        return dictionary.ContainsKey(key);
    }

    public bool Remove(TKey key) {
        throw new System.InvalidOperationException("Modification is not supported for tech tree dictionaries");
    }

    /// <summary>
    /// Plain pass-through with no prompt on a miss, unlike the indexer.
    /// </summary>
    public bool TryGetValue(TKey key, out TValue value) {
        return dictionary.TryGetValue(key, out value);
    }

    public void Add(KeyValuePair<TKey, TValue> item) {
        throw new System.InvalidOperationException("Modification is not supported for tech tree dictionaries");
    }

    public void Clear() {
        throw new System.InvalidOperationException("Modification is not supported for tech tree dictionaries");
    }

    public bool Contains(KeyValuePair<TKey, TValue> item) {
        return dictionary.Contains(item);
    }

    public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex) {
        ((ICollection<KeyValuePair<TKey, TValue>>) dictionary).CopyTo(array, arrayIndex);
    }

    public bool Remove(KeyValuePair<TKey, TValue> item) {
        throw new System.InvalidOperationException("Modification is not supported for tech tree dictionaries");
    }

    public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() {
        return dictionary.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator() {
        return dictionary.GetEnumerator();
    }

    /// <summary>
    /// dict[id] on a missing id prompts a restart and yields default(TValue), so a missing
    /// class-typed entry comes back as null rather than throwing KeyNotFoundException.
    /// </summary>
    public TValue this[TKey index] {
        get => GetValueOrDefault(index);
        set { throw new System.InvalidOperationException("Modification is not supported for tech tree dictionaries"); }
    }

    /// <summary>
    /// Exposes the wrapped dictionary's own key and value collections.
    /// </summary>
    public ICollection<TKey> Keys => dictionary.Keys;
    public ICollection<TValue> Values => dictionary.Values;
    public int Count => dictionary.Count;
    public bool IsReadOnly => true;

    /// <summary>
    /// silentError suppresses only the prompt; the default value is returned either way.
    /// </summary>
    public TValue GetValueOrDefault(TKey index, bool silentError = false) {
        TValue value;
        if (dictionary.TryGetValue(index, out value))
            return value;

        if (!silentError)
            AlertMissingAccess(index);

        return default(TValue);
    }

    /// <summary>
    /// Behaves exactly like GetValueOrDefault; for value types it yields default, not null.
    /// </summary>
    public TValue GetValueOrNull(TKey index, bool silentError = false) {
        return GetValueOrDefault(index, silentError);
    }

    /// <summary>
    /// The prompt id embeds the tree code and the key, e.g. tech_tree_access_missing_building_42.
    /// The tree's display name goes into both the message and the title.
    /// </summary>
    void AlertMissingAccess(TKey index) {
        KrakenUtility.PromptToRestartGame(
            $"tech_tree_access_missing_{treeCode}_{index}",
            string.Format(new LocalizedString("Could not find {0} ID {1}. Please restart the game!"), treeName, index),
            string.Format(new LocalizedString("{0} Not Found"), treeName));
    }
}

/// <summary>
///     Provides a read-only list interface to list based objects in the techtree.
///     Logs an error whenever you try to reference an invalid index.
/// </summary>
public class TechTreeList<TValue> : IList<TValue> {
    readonly List<TValue> list;
    readonly string treeCode;
    readonly string treeName;
    /// <summary>
    /// Keeps the caller's list reference, like the dictionary wrapper.
    /// </summary>
    public TechTreeList(List<TValue> list, string treeCode, string treeName) {
        this.list = list;
        this.treeCode = treeCode;
        this.treeName = treeName;
    }

    public int IndexOf(TValue item) {
        return list.IndexOf(item);
    }

    public void Insert(int index, TValue item) {
        throw new System.InvalidOperationException("Modification is not supported for tech tree lists");
    }

    public void RemoveAt(int index) {
        throw new System.InvalidOperationException("Modification is not supported for tech tree lists");
    }

    public void Add(TValue item) {
        throw new System.InvalidOperationException("Modification is not supported for tech tree lists");
    }

    public void Clear() {
        throw new System.InvalidOperationException("Modification is not supported for tech tree lists");
    }

    public bool Contains(TValue item) {
        return list.Contains(item);
    }

    public void CopyTo(TValue[] array, int arrayIndex) {
        list.CopyTo(array, arrayIndex);
    }

    public bool Remove(TValue item) {
        throw new System.InvalidOperationException("Modification is not supported for tech tree lists");
    }

    public IEnumerator<TValue> GetEnumerator() {
        return list.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator() {
        return list.GetEnumerator();
    }

    public TValue this[int index] {
        get {
            // With Count 3, index 3 falls outside 0..2 and prompts with key
            // tech_tree_access_missing_<code>_3. This prompt passes no title, and there is no
            // silent option.
            if (index < 0 || index >= Count) {
                KrakenUtility.PromptToRestartGame(
                    $"tech_tree_access_missing_{treeCode}_{index}",
                    string.Format(new LocalizedString("Could not find {0} ID {1}. Please restart the game!"), treeName, index)
                );
                return default(TValue);
            }
            return list[index];
        }
        set => throw new System.InvalidOperationException("Modification is not supported for tech tree lists");
    }

    public int Count => list.Count;
    public bool IsReadOnly => true;
}
