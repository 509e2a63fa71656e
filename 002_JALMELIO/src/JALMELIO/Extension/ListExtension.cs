using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace JALMELIO.Extension
{
    /// <summary>
    /// List functional extensions. Designed to help SlotMachine where order is KEY.
    /// </summary>
    public static class ListExtension {

        // Returns lastmost item in list according to Stack implementation (parallels Stack.Peek)
        public static T Peek<T>(this IList<T> list) where T : MonoBehaviour
        {
            // Count, not the last index; zero means an empty list, which returns null.
            int lastIndex = list.Count;
            return lastIndex > 0 ? list[lastIndex - 1] : null;
        }

        // Proper pop implementation according to Stack usage. Gets last, removes last, returns last. 
        public static T Pop<T>(this IList<T> list) where T : MonoBehaviour
        {
            // An empty list returns null and leaves the list unchanged.
            int lastIndex = list.Count;
            T rtn = null;

            if (lastIndex > 0)
            {
                rtn = list[lastIndex - 1];
                list.RemoveAt(lastIndex - 1);
            }

            return rtn;
        }

        // Removes last instance of item from the list. 
        public static bool RemoveLast<T>(this IList<T> list, T item) where T : MonoBehaviour
        {
            int deleteIndex = -1;
            // Scans from the back so that only the last duplicate is removed.
            for(int currIndex = list.Count - 1; currIndex >= 0; currIndex--)
            {
                // For MonoBehaviour this uses Unity's equality, so a destroyed object also matches
                // null.
                if (list[currIndex] == item)
                {
                    deleteIndex = currIndex;
                    break;
                }
            }
            
            if(deleteIndex > -1)
            {
                list.RemoveAt(deleteIndex);
                return true;
            }

            return false;
        }

        // Swaps the location of two elements in a list. 
        public static void Swap<T>(this IList<T> list, int firstIndex, int secondIndex)
        {
            // Both values are read before either write, so equal indices leave the list unchanged.
            T firstElement = list[firstIndex];
            T secondElement = list[secondIndex];

            list[firstIndex] = secondElement;
            list[secondIndex] = firstElement;
        }

        // Moves a list element to the back of the list. If the element does not exist, it will be added to the back of the list (and return -1).
        public static int MoveOrAdd<T>(this IList<T> list, T item)
        {
            // The index is read before any move, so the return value is the old position or -1.
            int currIndex = list.IndexOf(item);

            //Not found in the list, so add it.
            if (currIndex < 0)
            {
                list.Add(item);
            }
            //Found in list, and not already at the bottom of the list.
            else if(currIndex < list.Count - 1)
            {
                list.RemoveAt(currIndex);
                list.Add(item);
            }

            //Return the oldIndex in the list to make it more obvious the result of this method
            return currIndex;
        }

        #region Shuffle
        // https://stackoverflow.com/questions/273313/randomize-a-listt
        public static void FisherYatesShuffle<T>(this IList<T> list)
        {
            // Index 0 is never a swap source; it is only reached as a target.
            System.Random rng = new System.Random();
            for (int i = list.Count - 1; i > 0; i--)
            {
                // One Random serves every pass, so the picks follow a single sequence.
                int nextSwapIndex = rng.Next(0, i + 1);

                T temp = list[i];
                list[i] = list[nextSwapIndex];
                list[nextSwapIndex] = temp;
            }
        }

        public static void FisherYatesTripleShuffle<T>(this IList<T> list)
        {
            list.FisherYatesShuffle();
            list.FisherYatesShuffle();
            list.FisherYatesShuffle();
        }

        /// <summary>
        /// Compares contents ignoring order while counting duplicates: [a,a,b] matches [b,a,a] but
        /// not [a,b,b]. Two null lists are equal; one null list is not.
        /// </summary>
        public static bool ScrambledEquals<T>(this IList<T> list1, IList<T> list2)
        {
            if (list1 == null || list2 == null)
            {
                return list1 == list2;
            }

            // A null element in list1 throws, because Dictionary keys cannot be null.
            Dictionary<T, int> cnt = new Dictionary<T, int>();
            foreach (T s in list1)
            {
                if (cnt.ContainsKey(s))
                {
                    cnt[s]++;
                }
                else
                {
                    cnt.Add(s, 1);
                }
            }
            foreach (T s in list2)
            {
                if (cnt.ContainsKey(s))
                {
                    cnt[s]--;
                }
                else
                {
                    return false;
                }
            }
            // A count left above zero means list1 held more copies than list2.
            return cnt.Values.All(c => c == 0);
        }
        #endregion
    }
}
