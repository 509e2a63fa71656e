using System.Collections.Generic;

namespace JALMELIO.Extension
{
    public static class HashSetExtension
    {
        /// <summary>
        /// Removes elements that match the condition from a hashSet and returns a list of the removed elements.
        /// </summary>
        /// <typeparam name="T">Data type.</typeparam>
        /// <param name="hashSet">HashSet to iterate over.</param>
        /// <param name="condition">Function to check removal condition.</param>
        /// <returns>List of removed entries.</returns>
        public static List<T> Remove<T>(this HashSet<T> hashSet, RemoveConditionFunction<T> condition)
        {
            // Matches are collected first, because removing while enumerating a HashSet throws.
            var removed = new List<T>();

            foreach (var entry in hashSet)
            {
                if (condition(entry))
                {
                    removed.Add(entry);
                }
            }

            foreach (var entry in removed)
            {
                hashSet.Remove(entry);
            }

            return removed;
        }

        public delegate bool RemoveConditionFunction<T>(T item);
    }
}
