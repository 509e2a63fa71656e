/*
 * Compares TimerType values by equality and hashes each by its integer value for hashed
 * collections.
 */
using System.Collections.Generic;
using JALMELIO.Utility;

public class TimerTypeEqualityComparer : IEqualityComparer<TimerType>
{
	bool IEqualityComparer<TimerType>.Equals(TimerType x, TimerType y)
	{
		return x == y;
	}

	int IEqualityComparer<TimerType>.GetHashCode(TimerType obj)
	{
		return (int)obj;
	}
}
