/*
 * Resource type helpers and resource amounts. The file has value comparers for the two resource
 * enums, casts between them, localized amount text and a cached enum-to-string lookup. It also has
 * a copyable Resource record and a rule that picks the main resource from four costs.
 */
using System.Collections.Generic;
using UnityEngine;


/// <summary>
/// Compares by value and hashes to the enum's underlying int, so equal values always share a hash.
/// </summary>
public class ResourceTypeEqualityComparer : IEqualityComparer<ResourceType> {
    bool IEqualityComparer<ResourceType>.Equals(ResourceType x, ResourceType y) {
        return x == y;
    }

    int IEqualityComparer<ResourceType>.GetHashCode(ResourceType obj) {
        return (int)obj;
    }
}

public class ExtendedResourceTypeEqualityComparer : IEqualityComparer<ExtendedResourceType> {
    bool IEqualityComparer<ExtendedResourceType>.Equals(ExtendedResourceType x, ExtendedResourceType y) {
        return x == y;
    }

    int IEqualityComparer<ExtendedResourceType>.GetHashCode(ExtendedResourceType obj) {
        return (int)obj;
    }
}

public static class ResourceTypeExtension {
    private static EnumUtils.GetEqualityComparerMethod<ResourceType> _getResourceTypeEqualityComparer = () => {
        return new ResourceTypeEqualityComparer();
    };

    /// <summary>
    /// These are plain numeric casts with no check, so a value with no matching member in the
    /// target enum still passes as an unnamed value.
    /// </summary>
    public static ResourceType ToBaseType(this ExtendedResourceType resourceType) {
        return (ResourceType)resourceType;
    }

    public static ExtendedResourceType ToExtendedType(this ResourceType resourceType) {
        return (ExtendedResourceType)resourceType;
    }

    /// <summary>
    /// Puts the amount before the resource's localized name. With the format text "{0} {1}", the
    /// amount "250" and the name "Gold" give "250 Gold".
    /// </summary>
    public static string FormatAmount(this ResourceType resourceType, string amount) {
        return string.Format(new LocalizedString("{0} {1}"),
                             amount,
                             Singleton<TechTreeStore>.Instance.techTree.strings.generic.GetValueOrDefault(GenericStrings.GetResourceName(resourceType), false));
    }

    private static Dictionary<ResourceType, string> typeToStringMap = null;
    public static string ToStringCached(this ResourceType resourceType) {
        // typeToStringMap is passed by ref so the helper can assign it, with the factory above
        // supplying its comparer. The direct index then throws KeyNotFoundException for a value
        // missing from the map.
        EnumUtils.InitEnumStringCache(ref typeToStringMap, _getResourceTypeEqualityComparer);
        return typeToStringMap[resourceType];
    }
}

public class Resource {
    public float amount;
    public float rate;
    public float? cap;
    public float? productionCap;

    /// <summary>
    /// All four fields are value types or nullable value types, so the copy shares nothing with the
    /// source.
    /// </summary>
    public static Resource DeepCopy(Resource other) {
        return new Resource {
            amount = other.amount,
            rate = other.rate,
            cap = other.cap,
            productionCap = other.productionCap
        };
    }

    /// <summary>
    /// Picks the largest cost and breaks ties in argument order. For example, (5, 5, 0, 0) gives
    /// GOLD, (0, 2, 7, 7) gives STONE and (0, 0, 0, 4) gives EVENT. All zeros give GOLD, because
    /// the max of 0 equals res1.
    /// </summary>
    public static ResourceType GetResourceTypeFromCost(int res1 = 0, int res2 = 0, int res3 = 0, int res4 = 0) {
        var max_value = Mathf.Max(res1, res2, res3, res4);

        if(max_value == res1)
            return ResourceType.GOLD;
        else if(max_value == res2)
            return ResourceType.FOOD;
        else if(max_value == res3)
            return ResourceType.STONE;
        else
            return ResourceType.EVENT;
    }
}

public class ResourceRowItem {
    public ResourceType resourceType;
    public ulong amount;

    public ResourceRowItem(ResourceType resourceType, ulong amount) {
        this.resourceType = resourceType;
        this.amount = amount;
    }
}
