/*
 * Supplies a SiteType comparer that hashes by the enum's integer value, and a string lookup per
 * type that EnumUtils builds into a static cache on first use with that comparer.
 */
using System.Collections.Generic;

public static class SiteTypeExtensions
{
    public static IEqualityComparer<SiteType> GetEqualityComparer() {
        return new EqualityComparer();
    }
    
    public static string ToStringCached(this SiteType siteType) {
        EnumUtils.InitEnumStringCache(ref typeToStringMap, () => new EqualityComparer());
        // A type missing from the cache yields an empty string instead of throwing.
        return typeToStringMap.ContainsKey(siteType) ? typeToStringMap[siteType] : string.Empty;
    }
    
    static Dictionary<SiteType, string> typeToStringMap = null;
    
    class EqualityComparer : IEqualityComparer<SiteType>
    {
        public bool Equals(SiteType x, SiteType y) {
            return x == y;
        }
        
        public int GetHashCode(SiteType obj) {
            return (int)obj;
        }
    }
}
