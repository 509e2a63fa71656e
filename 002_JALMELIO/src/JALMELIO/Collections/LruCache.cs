/*
 * Keeps at most Capacity key-value pairs and evicts the least recently used pair when a new key
 * arrives while full. A dictionary maps each key to its node in a linked list. The list runs from
 * least recent at the front to most recent at the back, so lookups, updates and evictions need no
 * scan. Reads and writes both move the touched node to the back.
 */
using System.Collections.Generic;
using JALMELIO.Extension;

namespace JALMELIO.Collections
{
    public class LruCache<TKey, TValue>
    {
        public LruCache(int capacity)
        {
            Capacity = capacity;
        }

        public int Capacity { get; private set; }
        public int Count { get { return cache.Count; } }

        public bool IsFull { get { return Count >= Capacity; } }

        public TValue this[TKey key]
        {
            get { return GetValueOrDefault(key); }
            set { Add(key, value); }
        }

        public TValue GetValueOrDefault(TKey key)
        {
            var ret = default(TValue);
            // A miss returns default(TValue) and leaves the order alone. A hit moves the node to
            // the back, so reading counts as use.
            var node = cache.GetValueOrDefault(key);
            if (node != null)
            {
                ret = node.Value.Value;
                lru.Remove(node);
                lru.AddLast(node);
            }

            return ret;
        }

        public void Add(TKey key, TValue val)
        {
            Add(new KeyValuePair<TKey, TValue>(key, val));
        }

        public void Add(KeyValuePair<TKey, TValue> pair)
        {
            var node = cache.GetValueOrDefault(pair.Key);
            // Replacing an existing key updates its node in place and never evicts, even when the
            // cache is full.
            if (node != null)
            {
                node.Value = pair;
                lru.Remove(node);
            }
            else
            {
                // Eviction happens before insertion. With capacity 2 holding A then B, adding C
                // drops A and leaves B, C.
                if (IsFull)
                {
                    RemoveFirst();
                }
                node = new LinkedListNode<KeyValuePair<TKey, TValue>>(pair);
                cache.Add(pair.Key, node);
            }
            lru.AddLast(node);
        }

        public bool Remove(KeyValuePair<TKey, TValue> pair)
        {
            return Remove(pair.Key);
        }

        public bool Remove(TKey key)
        {
            var node = cache.GetValueOrDefault(key);
            if (node == null)
            {
                return false;
            }

            lru.Remove(node);
            cache.Remove(key);
            return true;
        }

        private void RemoveFirst()
        {
            var node = lru.First;
            lru.RemoveFirst();
            cache.Remove(node.Value.Key);
        }

        private readonly Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>> cache = new Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>>();
        private readonly LinkedList<KeyValuePair<TKey, TValue>> lru = new LinkedList<KeyValuePair<TKey, TValue>>();
    }
}
