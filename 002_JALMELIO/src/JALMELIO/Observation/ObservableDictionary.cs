using System.Collections;
using System.Collections.Generic;

namespace JALMELIO.Observation
{
	/// <summary>
	/// a dictionary that tells its observers of every change: plain observers hear that something
	/// changed (once per transaction while one is open), key observers hear the old and the new
	/// value of their key as it changes
	/// </summary>
	public class ObservableDictionary<TKey, TValue> : IDictionary<TKey, TValue>, IObservable, ITransactional
	{
		readonly Dictionary<TKey, TValue> backingDictionary;
		readonly Dictionary<TKey, SimpleObservable<TValue, TValue>> keyObservables;
		readonly SimpleObservable observable = new SimpleObservable();
		readonly SimpleObservable<Dictionary<TKey, TValue>> diffObservable = new SimpleObservable<Dictionary<TKey, TValue>>();

		private bool isInTransaction = false;
		private int updatedItems = 0;

		public ObservableDictionary()
		{
			backingDictionary = new Dictionary<TKey, TValue>();
			keyObservables = new Dictionary<TKey, SimpleObservable<TValue, TValue>>();
		}

		public ObservableDictionary(IEqualityComparer<TKey> comparer)
		{
			backingDictionary = new Dictionary<TKey, TValue>(comparer);
			keyObservables = new Dictionary<TKey, SimpleObservable<TValue, TValue>>(comparer);
		}

		/// <summary>
		/// The live dictionary behind this one; changes made through it notify nobody.
		/// </summary>
		public Dictionary<TKey, TValue> BackingDictionary()
		{
			return backingDictionary;
		}

		#region Observation

		public void Observe(ObserverCallback callback)
		{
			observable.Observe(callback);
		}

		public void RemoveObservation(ObserverCallback callback)
		{
			observable.RemoveObservation(callback);
		}

		public void ClearObservation()
		{
			observable.ClearObservation();
			diffObservable.ClearObservation();
			keyObservables.Clear();
		}

		/// <summary>
		/// Inside a transaction the change is only counted, and one notification goes out at commit.
		/// </summary>
		public void NotifyObservers()
		{
			if (!isInTransaction)
			{
				observable.NotifyObserversSafe();
			}
			else
			{
				updatedItems++;
			}
		}

		/// <summary>
		/// Diff observers hear each change right away (even inside a transaction): the diff maps the
		/// changed key to its new value, or to null (default) when the entry goes. An entry added or
		/// set is told after it is written, so the dictionary already holds the new value; an entry
		/// removed is told before it goes, so the dictionary still holds the leaving value.
		/// </summary>
		public void ObserveDiff(ObserverCallback<Dictionary<TKey, TValue>> callback)
		{
			diffObservable.Observe(callback);
		}

		public void RemoveDiffObservation(ObserverCallback<Dictionary<TKey, TValue>> callback)
		{
			diffObservable.RemoveObservation(callback);
		}

		private void NotifyDiffObservers(TKey key, TValue newValue)
		{
			// Skipped when no one listens, so no diff is built.
			if (diffObservable.Count > 0)
			{
				Dictionary<TKey, TValue> diff = new Dictionary<TKey, TValue>(backingDictionary.Comparer);
				diff[key] = newValue;
				diffObservable.NotifyObserversSafe(diff);
			}
		}

		public void ObserveKey(TKey key, ObserverCallback<TValue, TValue> callback)
		{
			SimpleObservable<TValue, TValue> keyObservable;
			if (!keyObservables.TryGetValue(key, out keyObservable))
			{
				keyObservable = new SimpleObservable<TValue, TValue>();
				keyObservables[key] = keyObservable;
			}
			keyObservable.Observe(callback);
		}

		public void RemoveObservationOnKey(TKey key, ObserverCallback<TValue, TValue> callback)
		{
			SimpleObservable<TValue, TValue> keyObservable;
			if (keyObservables.TryGetValue(key, out keyObservable))
			{
				keyObservable.RemoveObservation(callback);
				if (keyObservable.Count == 0)
				{
					keyObservables.Remove(key);
				}
			}
		}

		public bool HasKeyObserverPair(TKey key, ObserverCallback<TValue, TValue> callback)
		{
			SimpleObservable<TValue, TValue> keyObservable;
			return keyObservables.TryGetValue(key, out keyObservable) && keyObservable.HasObserver(callback);
		}

		/// <summary>
		/// Key observers are never batched: they hear each change right away, even inside a
		/// transaction.
		/// </summary>
		public void NotifyKeyObservers(TKey key, TValue oldValue, TValue newValue)
		{
			SimpleObservable<TValue, TValue> keyObservable;
			if (keyObservables.TryGetValue(key, out keyObservable))
			{
				keyObservable.NotifyObserversSafe(oldValue, newValue);
			}
		}

		#endregion

		#region Transaction

		/// <summary>
		/// Returns false when already in a transaction; only the caller that got true should commit.
		/// </summary>
		public bool BeginTransaction()
		{
			if (!isInTransaction)
			{
				isInTransaction = true;
				updatedItems = 0;
				return true;
			}

			return false;
		}

		/// <summary>
		/// Sends the one notification of the transaction when anything changed; with fake true the
		/// changes are dropped without a notification.
		/// </summary>
		public void CommitTransaction(bool fake = false)
		{
			if (isInTransaction)
			{
				isInTransaction = false;
				if (updatedItems > 0 && !fake)
				{
					NotifyObservers();
				}
				updatedItems = 0;
			}
		}

		#endregion

		#region IDictionary

		public TValue this[TKey key]
		{
			get { return backingDictionary[key]; }
			set
			{
				TValue oldValue;
				backingDictionary.TryGetValue(key, out oldValue);
				backingDictionary[key] = value;
				NotifyDiffObservers(key, value);
				NotifyKeyObservers(key, oldValue, value);
				NotifyObservers();
			}
		}

		public ICollection<TKey> Keys
		{
			get { return backingDictionary.Keys; }
		}

		public ICollection<TValue> Values
		{
			get { return backingDictionary.Values; }
		}

		public int Count
		{
			get { return backingDictionary.Count; }
		}

		public bool IsReadOnly
		{
			get { return false; }
		}

		public void Add(TKey key, TValue value)
		{
			// Throws on a key already there, before any observer hears of it.
			backingDictionary.Add(key, value);
			NotifyDiffObservers(key, value);
			NotifyKeyObservers(key, default(TValue), value);
			NotifyObservers();
		}

		public void Add(KeyValuePair<TKey, TValue> item)
		{
			Add(item.Key, item.Value);
		}

		/// <summary>
		/// Nothing is notified when the key was not there.
		/// </summary>
		public bool Remove(TKey key)
		{
			TValue oldValue;
			if (!backingDictionary.TryGetValue(key, out oldValue))
			{
				return false;
			}
			NotifyDiffObservers(key, default(TValue));
			backingDictionary.Remove(key);
			NotifyKeyObservers(key, oldValue, default(TValue));
			NotifyObservers();
			return true;
		}

		public bool Remove(KeyValuePair<TKey, TValue> item)
		{
			TValue value;
			if (backingDictionary.TryGetValue(item.Key, out value) && EqualityComparer<TValue>.Default.Equals(value, item.Value))
			{
				return Remove(item.Key);
			}
			return false;
		}

		/// <summary>
		/// Each key observer hears its value go; plain observers hear once, and only when something
		/// was there.
		/// </summary>
		public void Clear()
		{
			if (backingDictionary.Count == 0)
			{
				return;
			}
			List<KeyValuePair<TKey, TValue>> removed = new List<KeyValuePair<TKey, TValue>>(backingDictionary);
			if (diffObservable.Count > 0)
			{
				Dictionary<TKey, TValue> diff = new Dictionary<TKey, TValue>(backingDictionary.Comparer);
				foreach (KeyValuePair<TKey, TValue> pair in removed)
				{
					diff[pair.Key] = default(TValue);
				}
				diffObservable.NotifyObserversSafe(diff);
			}
			backingDictionary.Clear();
			foreach (KeyValuePair<TKey, TValue> pair in removed)
			{
				NotifyKeyObservers(pair.Key, pair.Value, default(TValue));
			}
			NotifyObservers();
		}

		public bool ContainsKey(TKey key)
		{
			return backingDictionary.ContainsKey(key);
		}

		public bool Contains(KeyValuePair<TKey, TValue> item)
		{
			return ((ICollection<KeyValuePair<TKey, TValue>>)backingDictionary).Contains(item);
		}

		public bool TryGetValue(TKey key, out TValue value)
		{
			return backingDictionary.TryGetValue(key, out value);
		}

		public TValue GetValueOrDefault(TKey key)
		{
			return GetValueOrDefault(key, default(TValue));
		}

		public TValue GetValueOrDefault(TKey key, TValue defaultValue)
		{
			TValue value;
			return backingDictionary.TryGetValue(key, out value) ? value : defaultValue;
		}

		/// <summary>
		/// The value, or null (default) when the key is not there.
		/// </summary>
		public TValue GetValueOrNull(TKey key)
		{
			return GetValueOrDefault(key, default(TValue));
		}

		public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
		{
			((ICollection<KeyValuePair<TKey, TValue>>)backingDictionary).CopyTo(array, arrayIndex);
		}

		public Dictionary<TKey, TValue>.Enumerator GetEnumerator()
		{
			return backingDictionary.GetEnumerator();
		}

		IEnumerator<KeyValuePair<TKey, TValue>> IEnumerable<KeyValuePair<TKey, TValue>>.GetEnumerator()
		{
			return backingDictionary.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return backingDictionary.GetEnumerator();
		}

		#endregion
	}
}
