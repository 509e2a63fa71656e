using System;
using System.Collections.Generic;
using System.Reflection;

/// <summary>
/// Reads the AttributeMeta of AttributeKey members. The metadata of every member is read once by
/// reflection and kept, because the attribute store asks for it on every query.
/// </summary>
public static class AttributeKeyExtension
{
    private class AttributeKeyEqualityComparer : IEqualityComparer<AttributeKey>
    {
        public bool Equals(AttributeKey x, AttributeKey y)
        {
            return x == y;
        }

        public int GetHashCode(AttributeKey obj)
        {
            return (int)obj;
        }
    }

    private static readonly AttributeKeyEqualityComparer comparer = new AttributeKeyEqualityComparer();
    private static Dictionary<AttributeKey, AttributeMetaAttribute> metaByKey;

    /// <summary>
    /// Compares keys by value without boxing, for dictionaries keyed by AttributeKey.
    /// </summary>
    public static IEqualityComparer<AttributeKey> GetEqualityComparer()
    {
        return comparer;
    }

    private static AttributeMetaAttribute GetMeta(AttributeKey key)
    {
        if (metaByKey == null)
        {
            var lookup = new Dictionary<AttributeKey, AttributeMetaAttribute>(comparer);
            foreach (FieldInfo field in typeof(AttributeKey).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                var meta = (AttributeMetaAttribute)Attribute.GetCustomAttribute(field, typeof(AttributeMetaAttribute));
                if (meta != null)
                {
                    lookup[(AttributeKey)field.GetValue(null)] = meta;
                }
            }
            metaByKey = lookup;
        }

        AttributeMetaAttribute result;
        if (!metaByKey.TryGetValue(key, out result))
        {
            throw new ArgumentException(string.Format("AttributeKey {0} has no AttributeMeta", key));
        }
        return result;
    }

    /// <summary>
    /// The key of this attribute in the server's attribute dictionaries, e.g. "research_power".
    /// </summary>
    public static string GetDatabaseKey(this AttributeKey key)
    {
        return GetMeta(key).DatabaseKey;
    }

    public static AttributeIndexType IndexType(this AttributeKey key)
    {
        return GetMeta(key).IndexType;
    }

    /// <summary>
    /// An indexed attribute holds one value per index (troop id, biome, ...) instead of one value.
    /// </summary>
    public static bool IsIndexed(this AttributeKey key)
    {
        return GetMeta(key).IndexType != AttributeIndexType.NONE;
    }

    /// <summary>
    /// Values from several sources add up; otherwise only the largest one counts.
    /// </summary>
    public static bool IsCumulative(this AttributeKey key)
    {
        return GetMeta(key).IsCumulative;
    }

    /// <summary>
    /// The stored values are divided by this to get the value in use (100 turns 2500 into 25).
    /// </summary>
    public static float GetScale(this AttributeKey key)
    {
        return GetMeta(key).Scale;
    }
}
