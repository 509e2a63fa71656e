/*
 * Wraps a List and reports every change two ways: diff observers receive the added and removed
 * items right away, while plain observers get a bare change signal. Inside a transaction the plain
 * signals are only counted, and committing sends one signal if any were counted. So a batch of
 * edits wakes plain observers once, while diff observers still see each edit.
 */
using System.Collections.Generic;
using JALMELIO.Utility;

namespace JALMELIO.Observation
{
	/// <summary>
	/// a list that can track operation and dispatching delta updates
	/// </summary>
	public class ObservableList<TValue> : IList<TValue>, IObservable, ITransactional
	{
		readonly List<TValue> backingList = new List<TValue>();
		readonly SimpleObservable observable = new SimpleObservable();
		readonly SimpleObservable<IEnumerable<TValue>, IEnumerable<TValue>> diffObservable = new SimpleObservable<IEnumerable<TValue>, IEnumerable<TValue>>();

		public void Observe(ObserverCallback callback)
		{
			observable.Observe(callback);
		}

		public void RemoveObservation(ObserverCallback callback)
		{
			observable.RemoveObservation(callback);
		}

		/// <summary>
		/// Outside a transaction this calls observers with exceptions caught and logged; inside one
		/// it only counts, so CommitTransaction can tell whether anything changed.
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

		public void ClearObservation()
		{
			observable.ClearObservation();
			diffObservable.ClearObservation();
		}

		public void ObserveDiff(ObserverCallback<IEnumerable<TValue>, IEnumerable<TValue>> callback)
		{
			diffObservable.Observe(callback);
		}

		public void RemoveDiffObservation(ObserverCallback<IEnumerable<TValue>, IEnumerable<TValue>> callback)
		{
			diffObservable.RemoveObservation(callback);
		}

		/// <summary>
		/// Diff notices are never held back by a transaction, and are skipped when nobody listens.
		/// </summary>
		public void NotifyDiffObservers(IEnumerable<TValue> added, IEnumerable<TValue> removed)
		{
			if (diffObservable.Count > 0)
			{
				diffObservable.NotifyObserversSafe(added, removed);
			}
		}

		private bool isInTransaction = false;

		/// <summary>
		/// Returns false and keeps the current count when a transaction is already open, so a
		/// nested begin does not restart the batch.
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

		private int updatedItems = 0;

		/// <summary>
		/// The flag is cleared before NotifyObservers is called, otherwise that call would only
		/// bump the counter again. Example: Begin, Add(a), Add(b) leaves updatedItems at 2 and
		/// commit sends one signal; commit with fake set to true sends none. Commit without an open
		/// transaction does nothing.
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
			}
		}

		public bool IsReadOnly
		{
			get { return false; }
		}

		public bool IsFixedSize
		{
			get { return false; }
		}

		public bool IsSynchronized
		{
			get { return false; }
		}

		public int Count
		{
			get { return backingList.Count; }
		}

		public bool Contains(TValue item)
		{
			return backingList.Contains(item);
		}

		public int IndexOf(TValue item)
		{
			return backingList.IndexOf(item);
		}

		public void CopyTo(TValue[] array, int index)
		{
			backingList.CopyTo(array, index);
		}

		public IEnumerator<TValue> GetEnumerator()
		{
			return backingList.GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return backingList.GetEnumerator();
		}

		public TValue this[int index]
		{
			get { return backingList[index]; }
			set
			{
				List<TValue> added = new List<TValue>();
				added.Add(value);
				List<TValue> removed = new List<TValue>();
				// The old item is read before it is overwritten so the diff can report it as
				// removed.
				removed.Add(backingList[index]);
				backingList[index] = value;
				NotifyDiffObservers(added, removed);
				NotifyObservers();
			}
		}

		public void Add(TValue obj)
		{
			List<TValue> added = new List<TValue>();
			added.Add(obj);
			List<TValue> removed = new List<TValue>();
			backingList.Add(obj);
			NotifyDiffObservers(added, removed);
			NotifyObservers();
		}

		public void AddRange(IEnumerable<TValue> collection)
		{
			// The caller's collection is handed to diff observers as is, not copied.
			IEnumerable<TValue> added = collection;
			List<TValue> removed = new List<TValue>();
			backingList.AddRange(collection);
			NotifyDiffObservers(added, removed);
			NotifyObservers();
		}

		public void Clear()
		{
			List<TValue> added = new List<TValue>();
			// Copies the items before the backing list is emptied; after Clear the removed list
			// would be empty.
			List<TValue> removed = new List<TValue>(this);
			backingList.Clear();
			NotifyDiffObservers(added, removed);
			NotifyObservers();
		}

		public void Insert(int index, TValue item)
		{
			List<TValue> added = new List<TValue>();
			added.Add(item);
			List<TValue> removed = new List<TValue>();
			backingList.Insert(index, item);
			NotifyDiffObservers(added, removed);
			NotifyObservers();
		}

		public void InsertRange(int index, IEnumerable<TValue> collection)
		{
			IEnumerable<TValue> added = collection;
			List<TValue> removed = new List<TValue>();
			backingList.InsertRange(index, collection);
			NotifyDiffObservers(added, removed);
			NotifyObservers();
		}

		public bool Remove(TValue item)
		{
			List<TValue> added = new List<TValue>();
			List<TValue> removed = new List<TValue>();
			// Observers are told the item was removed and notified only when Remove returns true
			// and the list changed.
			removed.Add(item);
			var result = backingList.Remove(item);
			if (result)
			{
				NotifyDiffObservers(added, removed);
				NotifyObservers();
			}
			return result;
		}

		public void RemoveAt(int index)
		{
			List<TValue> added = new List<TValue>();
			List<TValue> removed = new List<TValue>();
			removed.Add(backingList[index]);
			backingList.RemoveAt(index);
			NotifyDiffObservers(added, removed);
			NotifyObservers();
		}

		public void RemoveRange(int index, int count)
		{
			List<TValue> added = new List<TValue>();
			// GetRange copies the range out before RemoveRange drops it; an out-of-range index or
			// count throws here, before any change or notice.
			List<TValue> removed = backingList.GetRange(index, count);
			backingList.RemoveRange(index, count);
			NotifyDiffObservers(added, removed);
			NotifyObservers();
		}
	}
}
