using System;
using System.Collections.Generic;
using System.Reflection;

/// <summary>
/// Builds the attribute names the attribute store looks up: a context prefix, a target prefix and
/// the attribute type with its modifier, e.g. "PVP_" + "TROOP_" + "ATTACK_BONUS". The prefixes and
/// connections come from the AttributeHelper of the context and target members.
/// </summary>
public static class AttributeHelperExtension
{
    private static readonly Dictionary<Type, Dictionary<int, AttributeHelperAttribute>> helpersByType = new Dictionary<Type, Dictionary<int, AttributeHelperAttribute>>();
    private static readonly Dictionary<AttributeContext, List<AttributeContext>> connectedContexts = new Dictionary<AttributeContext, List<AttributeContext>>();
    private static readonly Dictionary<AttributeTarget, List<AttributeTarget>> connectedTargets = new Dictionary<AttributeTarget, List<AttributeTarget>>();

    private static AttributeHelperAttribute GetHelper(Type enumType, int value)
    {
        Dictionary<int, AttributeHelperAttribute> helpers;
        if (!helpersByType.TryGetValue(enumType, out helpers))
        {
            helpers = new Dictionary<int, AttributeHelperAttribute>();
            foreach (FieldInfo field in enumType.GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                var helper = (AttributeHelperAttribute)Attribute.GetCustomAttribute(field, typeof(AttributeHelperAttribute));
                if (helper != null)
                {
                    helpers[Convert.ToInt32(field.GetValue(null))] = helper;
                }
            }
            helpersByType[enumType] = helpers;
        }

        AttributeHelperAttribute result;
        helpers.TryGetValue(value, out result);
        return result;
    }

    /// <summary>
    /// The value itself first, then everything it connects to, nearest first, each once: PVP_ATTACKER
    /// gives PVP_ATTACKER, PVP, ATTACKER, NONE.
    /// </summary>
    private static List<T> CollectConnected<T>(T value)
    {
        var result = new List<T>();
        var queue = new Queue<T>();
        queue.Enqueue(value);
        while (queue.Count > 0)
        {
            T current = queue.Dequeue();
            if (result.Contains(current))
            {
                continue;
            }
            result.Add(current);

            AttributeHelperAttribute helper = GetHelper(typeof(T), Convert.ToInt32(current));
            if (helper != null)
            {
                foreach (object connected in helper.ConnectedValues)
                {
                    queue.Enqueue((T)connected);
                }
            }
        }
        return result;
    }

    /// <summary>
    /// The prefix of this context's attribute names; null for a context without one.
    /// </summary>
    public static string GetStringValue(this AttributeContext context)
    {
        AttributeHelperAttribute helper = GetHelper(typeof(AttributeContext), (int)context);
        return helper != null ? helper.StringValue : null;
    }

    /// <summary>
    /// The prefix of this target's attribute names; null for a target that only stands for the
    /// targets it connects to.
    /// </summary>
    public static string GetStringValue(this AttributeTarget target)
    {
        AttributeHelperAttribute helper = GetHelper(typeof(AttributeTarget), (int)target);
        return helper != null ? helper.StringValue : null;
    }

    /// <summary>
    /// The list is kept and shared between calls; callers read it only.
    /// </summary>
    public static List<AttributeContext> GetConnectedValues(this AttributeContext context)
    {
        List<AttributeContext> result;
        if (!connectedContexts.TryGetValue(context, out result))
        {
            result = CollectConnected(context);
            connectedContexts[context] = result;
        }
        return result;
    }

    public static List<AttributeTarget> GetConnectedValues(this AttributeTarget target)
    {
        List<AttributeTarget> result;
        if (!connectedTargets.TryGetValue(target, out result))
        {
            result = CollectConnected(target);
            connectedTargets[target] = result;
        }
        return result;
    }

    public static string GetAdditionAttributeString(this AttributeType attribute)
    {
        return attribute.ToString() + "_ADDITION";
    }

    public static string GetBonusAttributeString(this AttributeType attribute)
    {
        return attribute.ToString() + "_BONUS";
    }

    public static string GetAffixAttributeString(this AttributeType attribute)
    {
        return attribute.ToString() + "_AFFIX";
    }

    public static string GetBoostAttributeString(this AttributeType attribute)
    {
        return attribute.ToString() + "_BOOST";
    }
}
