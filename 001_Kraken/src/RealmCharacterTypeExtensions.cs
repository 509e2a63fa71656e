/*
 * Gives RealmCharacterType a cached string lookup and an equality comparer that compares values
 * directly and hashes each by its integer value.
 */
using System.Collections;
using System.Collections.Generic;

public static class RealmCharacterTypeExtensions
{
    private static EnumUtils.GetEqualityComparerMethod<RealmCharacterType> equalityComparerMethod;
    private static Dictionary<RealmCharacterType, string> typeToStringMap = null;

    public static IEqualityComparer<RealmCharacterType> GetEqualityComparer()
    {
        return new EqualityComparer();
    }

    public static string ToStringCached(this RealmCharacterType realmCharacterType)
    {
        // EnumUtils fills typeToStringMap through the ref using this comparer; the indexer throws
        // KeyNotFoundException for a value absent from the map.
        EnumUtils.InitEnumStringCache(ref typeToStringMap, () => new EqualityComparer());
        return typeToStringMap[realmCharacterType];
    }
    private class EqualityComparer : IEqualityComparer<RealmCharacterType>
    {
        public bool Equals(RealmCharacterType x, RealmCharacterType y)
        {
            return x == y;
        }

        public int GetHashCode(RealmCharacterType obj)
        {
            return (int)obj;
        }
    }
}
