/*
 * Compares MarchType values directly and hashes each by its integer value, so it can act as a
 * collection key comparer.
 */
using System;
using System.Collections.Generic;

public class MarchTypeEqualityComparer : IEqualityComparer<MarchType>
{
    bool IEqualityComparer<MarchType>.Equals(MarchType x, MarchType y)
    {
        return x == y;
    }
    
    int IEqualityComparer<MarchType>.GetHashCode(MarchType obj)
    {
        return (int)obj;
    }
}
