using JALMELIO.Utility;

namespace JALMELIO.Observation
{
	/// <summary>
	/// this class wraps over observablecallback v. taking observablecallback as backing object to decouple
	/// callback and backings for better performance and convenience, while providing necessary underlying callback functionality
	/// </summary>
	public class ObservableObject<T> : IObservable, ITransactional
	{
		private T _val;
		private bool isInTransaction = false;
		private bool hasChanged = false;

		private SimpleObservable observable = new SimpleObservable();

		public T val
		{
			get { return _val; }
			set
			{
				// Null to null counts as no change; a non-null value to null compares through
				// Equals, so a type's Equals decides what counts as a change.
				if ((_val == null && value != null) || (_val != null && !_val.Equals(value)))
				{
					_val = value;
					hasChanged = true;
					// Inside a transaction hasChanged stays set and the single notification is
					// sent at commit.
					if (!isInTransaction)
						NotifyObservers();
				}
			}
		}

		public bool BeginTransaction()
		{
			if (!isInTransaction)
			{
				isInTransaction = true;
				return true;
			}

			return false;
		}

		public void CommitTransaction(bool fake = false)
		{
			if (isInTransaction)
			{
				isInTransaction = false;
				if (hasChanged)
				{
					if (!fake)
						NotifyObservers();
					// Cleared even for a fake commit so a dropped change is not reported by a
					// later transaction.
					hasChanged = false;
				}
			}
		}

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
		}

		public void NotifyObservers()
		{
			// Unlike the list this uses the unsafe notify, so an exception from one callback stops
			// the rest and skips clearing hasChanged.
			observable.NotifyObservers();
			hasChanged = false;
		}
	}
}
