/*
 * A two-value pair with value equality. Equals and GetHashCode agree, so the pair can serve as a
 * dictionary or set key.
 */
using System.Collections.Generic;

namespace JALMELIO
{
	/// <summary>
	/// A pair compared by value, so it can key a dictionary or a set.
	/// </summary>
	public class Tuple<T1, T2>
	{
		public T1 First { get; private set; }
		public T2 Second { get; private set; }

		public Tuple(T1 first, T2 second)
		{
			First = first;
			Second = second;
		}

		public override bool Equals(object obj)
		{
			Tuple<T1, T2> other = obj as Tuple<T1, T2>;
			// The exact-type check stops a subclass from equalling a base pair, which keeps
			// equality symmetric.
			if (other == null || other.GetType() != GetType())
			{
				return false;
			}
			return EqualityComparer<T1>.Default.Equals(First, other.First) && EqualityComparer<T2>.Default.Equals(Second, other.Second);
		}

		public override int GetHashCode()
		{
			unchecked
			{
				// 17 and 31 mix the two member hashes together; unchecked lets the arithmetic wrap
				// on overflow instead of throwing.
				int hash = 17;
				hash = hash * 31 + EqualityComparer<T1>.Default.GetHashCode(First);
				hash = hash * 31 + EqualityComparer<T2>.Default.GetHashCode(Second);
				return hash;
			}
		}

		public override string ToString()
		{
			return string.Format("<{0}, {1}>", First, Second);
		}
	}
}
