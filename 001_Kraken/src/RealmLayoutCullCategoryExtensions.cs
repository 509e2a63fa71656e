/*
 * Supplies an IEqualityComparer for RealmLayoutCullCategory that compares with == and hashes to
 * the enum's integer value, so dictionaries and sets keyed on the category can use it directly.
 */
using System.Collections;
using System.Collections.Generic;

public static class RealmLayoutCullCategoryExtensions
{
    public static IEqualityComparer<RealmLayoutCullCategory> GetEqualityComparer()
    {
        return new RealmLayoutCullCategoryExtensions.EqualityComparer();
    }

    class EqualityComparer : IEqualityComparer<RealmLayoutCullCategory>
    {
        public EqualityComparer()
        {
        }

        public bool Equals( RealmLayoutCullCategory x, RealmLayoutCullCategory y )
        {
            return x == y;
        }

        public int GetHashCode( RealmLayoutCullCategory obj )
        {
            return ( int )obj;
        }
    }
}
