using System.Collections.Generic;

namespace JALMELIO.Observation
{
	/// <summary>
	/// Opens and closes one transaction over several transactionals, so a batch of changes to all
	/// of them notifies each observer once at the end.
	/// </summary>
	public class AggregatedTransactional : ITransactional
	{
		readonly List<ITransactional> transactionals = new List<ITransactional>();
		/// <summary>
		/// The members whose transaction this aggregate opened; a member already inside its own
		/// transaction is left to the one that opened it.
		/// </summary>
		readonly List<ITransactional> begun = new List<ITransactional>();
		private bool isInTransaction = false;

		public AggregatedTransactional()
		{
		}

		public AggregatedTransactional(params ITransactional[] transactionals)
		{
			foreach (ITransactional transactional in transactionals)
			{
				Add(transactional);
			}
		}

		/// <summary>
		/// A member added during a transaction joins it at once.
		/// </summary>
		public void Add(ITransactional transactional)
		{
			if (transactional == null || transactionals.Contains(transactional))
			{
				return;
			}
			transactionals.Add(transactional);
			if (isInTransaction && transactional.BeginTransaction())
			{
				begun.Add(transactional);
			}
		}

		/// <summary>
		/// Returns false when already in a transaction; only the caller that got true should commit.
		/// </summary>
		public bool BeginTransaction()
		{
			if (isInTransaction)
			{
				return false;
			}
			isInTransaction = true;
			begun.Clear();
			foreach (ITransactional transactional in transactionals)
			{
				if (transactional.BeginTransaction())
				{
					begun.Add(transactional);
				}
			}
			return true;
		}

		public void CommitTransaction(bool fake = false)
		{
			if (!isInTransaction)
			{
				return;
			}
			isInTransaction = false;
			List<ITransactional> committing = new List<ITransactional>(begun);
			begun.Clear();
			foreach (ITransactional transactional in committing)
			{
				transactional.CommitTransaction(fake);
			}
		}
	}
}
