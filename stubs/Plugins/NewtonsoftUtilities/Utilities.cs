// Stand-in for the Newtonsoft.Json.Utilities helpers that the JSON .NET for Unity build makes public and the
// NuGet build keeps internal: the same work, for the members the game calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace Newtonsoft.Json.Utilities
{
    public static class ReflectionUtils
    {
        public static bool IsNullableType(Type t)
        {
            if (t == null)
            {
                throw new ArgumentNullException("t");
            }
            return t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Nullable<>);
        }

        /// <summary>
        /// The type's fields and properties for the binding flags, with the private ones of its base types when
        /// non-public members are asked for; one member per name (the most derived).
        /// </summary>
        public static List<MemberInfo> GetFieldsAndProperties(Type type, BindingFlags bindingAttr)
        {
            List<MemberInfo> members = new List<MemberInfo>();
            members.AddRange(type.GetFields(bindingAttr));
            members.AddRange(type.GetProperties(bindingAttr));
            if ((bindingAttr & BindingFlags.NonPublic) != 0)
            {
                BindingFlags privateOnly = (bindingAttr & ~BindingFlags.Public) | BindingFlags.DeclaredOnly;
                for (Type baseType = type.BaseType; baseType != null; baseType = baseType.BaseType)
                {
                    foreach (FieldInfo field in baseType.GetFields(privateOnly))
                    {
                        if (field.IsPrivate)
                        {
                            members.Add(field);
                        }
                    }
                    foreach (PropertyInfo property in baseType.GetProperties(privateOnly))
                    {
                        MethodInfo getter = property.GetGetMethod(true);
                        if (getter != null && getter.IsPrivate)
                        {
                            members.Add(property);
                        }
                    }
                }
            }
            List<MemberInfo> distinct = new List<MemberInfo>();
            HashSet<string> names = new HashSet<string>();
            foreach (MemberInfo member in members)
            {
                if (names.Add(member.Name))
                {
                    distinct.Add(member);
                }
            }
            return distinct;
        }
    }

    public static class StringUtils
    {
        public static string FormatWith(this string format, IFormatProvider provider, object arg0)
        {
            return string.Format(provider, format, arg0);
        }
    }

    public static class ConvertUtils
    {
        /// <summary>Whether the value is of an integer type (any size, signed or not).</summary>
        public static bool IsInteger(object value)
        {
            if (value == null)
            {
                return false;
            }
            switch (Type.GetTypeCode(value.GetType()))
            {
                case TypeCode.SByte:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                    return true;
                default:
                    return false;
            }
        }
    }

    /// <summary>Wraps a dictionary for the serializer.</summary>
    public class DictionaryWrapper<TKey, TValue>
    {
        private readonly IDictionary<TKey, TValue> dictionary;
    }

    /// <summary>Wraps a collection for the serializer.</summary>
    public class CollectionWrapper<T>
    {
        private readonly ICollection<T> collection;
    }
}
