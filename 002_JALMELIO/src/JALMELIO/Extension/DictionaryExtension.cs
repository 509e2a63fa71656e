using System;
using System.Collections.Generic;

namespace JALMELIO.Extension
{
    public static class DictionaryExtension
    {
        public static V GetValueOrDefault<K, V>(this IDictionary<K, V> dict, K key)
        {
            return dict.GetValueOrDefault<K, V>(key, default(V));
        }

        /// <summary>
        /// A null dictionary returns the default instead of throwing.
        /// </summary>
        public static V GetValueOrDefault<K, V>(this IDictionary<K, V> dict, K key, V defVal)
        {
            V ret;
            return dict != null && dict.TryGetValue(key, out ret) ? ret : defVal;
        }

        /// <summary>
        /// The selector runs only on a miss, so a costly default is built only when needed.
        /// </summary>
        public static V GetValueOrDefault<K, V>(this IDictionary<K, V> dict, K key, Func<V> defValSelector)
        {
            V ret;
            return dict != null && dict.TryGetValue(key, out ret) ? ret : defValSelector();
        }

        public static V GetValueOrNull<K, V>(this IDictionary<K, V> dict, K key) where V : class
        {
            V ret;
            return dict != null && dict.TryGetValue(key, out ret) ? ret : null;
        }

        /// <summary>
        /// On a duplicate key the input value wins. A null input does nothing.
        /// </summary>
        public static void Merge<K, V>(this IDictionary<K, V> baseDict, IDictionary<K, V> inputDict)
        {
            if (inputDict != null)
            {
                foreach (var pair in inputDict)
                {
                    baseDict[pair.Key] = pair.Value;
                }
            }
        }

        public static List<KeyValuePair<K, V>> ToList<K, V>(this IDictionary<K, V> dict)
        {
            var list = new List<KeyValuePair<K, V>>(dict.Count);
            foreach (var pair in dict)
            {
                list.Add(pair);
            }

            return list;
        }

        /// <summary>
        /// Loops through each entry in the dictionary and build a new value based on the entries.
        /// </summary>
        /// <typeparam name="K">Key data type.</typeparam>
        /// <typeparam name="V">Value data type.</typeparam>
        /// <param name="dict">Dictionary to iterate over.</param>
        /// <param name="collapseFunction">Function to iterate over the dictionary with.</param>
        /// <param name="aggregate">Initial value passed to aggregation function.</param>
        /// <returns>Collapsed value from aggregation functor on the dictionary.</returns>
        public static V Collapse<K, V>(this IDictionary<K, V> dict, CollapseFunction<K, V> collapseFunction, V aggregate)
        {
            foreach (var entry in dict)
            {
                aggregate = collapseFunction(aggregate, entry);
            }

            return aggregate;
        }

        /// <summary>
        /// Removes elements that match the condition from a dictionary and returns a list of the removed elements.
        /// </summary>
        /// <typeparam name="K">Key data type.</typeparam>
        /// <typeparam name="V">Value data type.</typeparam>
        /// <param name="dict">Dictionary to iterate over.</param>
        /// <param name="condition">Function to check removal condition.</param>
        /// <returns>List of removed entries.</returns>
        public static List<KeyValuePair<K, V>> Remove<K, V>(this IDictionary<K, V> dict, RemoveConditionFunction<K, V> condition)
        {
            // Matches are collected first, because removing while enumerating a dictionary throws.
            var removed = new List<KeyValuePair<K, V>>();

            foreach (var entry in dict)
            {
                if (condition(entry))
                {
                    removed.Add(entry);
                }
            }

            foreach (var entry in removed)
            {
                dict.Remove(entry.Key);
            }

            return removed;
        }

        public delegate V CollapseFunction<K, V>(V aggregate, KeyValuePair<K, V> entry);
        public delegate bool RemoveConditionFunction<K, V>(KeyValuePair<K, V> entry);
    }
}
