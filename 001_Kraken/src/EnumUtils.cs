/*
 * Builds a map from each value of an enum type to its name, and finds the largest underlying value
 * of an enum. Both walk Enum.GetValues. The map is created only when the passed field is still
 * null, so a caller can keep it in a static field and reuse it.
 */
using System;
using System.Collections.Generic;

public static class EnumUtils
{
    public delegate IEqualityComparer<TEnum> GetEqualityComparerMethod<TEnum>();
    
    /// <summary>
    /// Calls the factory once to get the comparer, then defers to the other overload.
    /// </summary>
    public static void InitEnumStringCache<TEnum>(ref Dictionary<TEnum, string> typeToStringMap,
        GetEqualityComparerMethod<TEnum> getEqualityComparerMethod)
        where TEnum : struct, IConvertible, IComparable, IFormattable
    {
        InitEnumStringCache(ref typeToStringMap, getEqualityComparerMethod());
    }
    
    public static void InitEnumStringCache<TEnum>(ref Dictionary<TEnum, string> typeToStringMap, IEqualityComparer<TEnum> equalityComparer)
        where TEnum : struct, IConvertible, IComparable, IFormattable
    {
        // Does nothing if the map already exists, so later calls never rebuild it or switch
        // comparers.
        if (typeToStringMap == null)
        {
            var type = typeof (TEnum);
            if (!type.IsEnum)
            {
                throw new ArgumentException("TEnum must be an enumerated type");
            }
			Array values = Enum.GetValues(type);

			typeToStringMap = new Dictionary<TEnum, string>(values.Length, equalityComparer);
                foreach (TEnum value in values)
                {
                    // Values sharing one number are overwritten by index assignment rather than
                    // added, so aliases do not throw.
                    typeToStringMap[value] = Enum.GetName(type, value);
                }
        }
    }

    public static int GetLargestEnumValue<TEnum>()
        where TEnum : struct, IConvertible, IComparable, IFormattable
    {
        // Starts at int.MinValue, so an enum with no members returns int.MinValue.
        int result = int.MinValue;
        var type = typeof(TEnum);

        foreach (TEnum value in Enum.GetValues(type))
        {
            // Convert.ToInt32 throws OverflowException for an underlying value above int.MaxValue.
            int rawValue = Convert.ToInt32(value);
            if (rawValue > result)
                result = rawValue;
        }
        return result;
    }
}
