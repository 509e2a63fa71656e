/*
 * Defines tutorial hooks, their type codes and their JSON loading. The converter reads hook_type
 * and creates the subclass that carries that type's parameter: one string, one int, two ints or
 * none. It then lets the serializer fill the remaining fields. Equality and hashing use the hook
 * type plus any parameters, and IsCompatible reports whether the loaded type is a member the enum
 * defines.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// Modifies the player's context game state upon execution. This can change visual or other play states that allows control or removal of 
///     UI elements, or prevent activity such as opening modals and popups.
/// </summary>
[JsonConverter(typeof(TutorialHookConverter))]
[Serializable]
public class TutorialHook : IEquatable<TutorialHook>
{
    /// <summary>
    /// Type codes come in as raw integers from JSON, so a hookType field can hold a value that is
    /// not one of these members.
    /// </summary>
    public enum HookType
    {
        FORCE_LAND_SELECTION = 100,
        HIGHLIGHT_LAND = 101,

        DISABLE_INTERACTIVITY = 1000,
        FORCE_INTERACTIVITY = 1001,
        DISABLE_ALL_INTERACTIVITY = 1002,
        FORCE_HIDE_ALL_UI = 1010,
        FORCE_HIDE_UI = 1011,
        FORCE_SHOW_UI = 1012,

        DISABLE_GAMEOBJECT = 2000,
        HIGHLIGHT_GAMEOBJECT = 2001,
        POINT_GAMEOBJECT = 2002,

        SET_TUTORIAL_CHECKPOINT = 3000,

        PREVENT_AUTO_FILL = 5000,
        CLEAR_PREVIOUS_SELECTION = 5001,
        PREVENT_DRAGON_FILL = 5002,
        FORCE_NAME_CHANGE = 5100
    }

    private static HashSet<int> _hookKeys;

    /// <summary>
    /// Built on first access from every defined HookType value and then reused for each
    /// IsCompatible call.
    /// </summary>
    public static HashSet<int> hookKeys
    {
        get
        {
            if (_hookKeys == null)
            {
                HookType[] hookKeyEnums = Enum.GetValues(typeof(HookType)) as HookType[];

                _hookKeys = new HashSet<int>();
                for (int i = 0; i < hookKeyEnums.Length; i++)
                {
                    _hookKeys.Add((int) hookKeyEnums[i]);
                }
            }

            return _hookKeys;
        }
    }

    public static int TUTORIAL_STORE_CHECKPOINT = 1;

    public HookType hookType;
    public int? startSubStep;
    public int? endSubStep;
    public float delay;
    public string description;
    public bool ignoreCompatibility;

    public bool IsCompatible()
    {
        // An integer outside the enum, such as 4242, is incompatible unless ignoreCompatibility is
        // set. TutorialStage.IsCompatible treats a single incompatible hook as making the whole
        // stage incompatible.
        return ignoreCompatibility || hookKeys.Contains((int) hookType);
    }

    /// <summary>
    /// The base hash mixes in only hookType; the subclasses extend it with their parameters using
    /// the same multiply-by-23 pattern.
    /// </summary>
    public override int GetHashCode()
    {
        int ret = 17;
        ret = ret * 23 + hookType.GetHashCode();
        return ret;
    }

    /// <summary>
    /// Delegates to the virtual typed overload so a subclass's parameter comparison applies even
    /// when called through object.
    /// </summary>
    public override bool Equals(object obj)
    {
        if (obj == null) return false;

        TutorialHook t = obj as TutorialHook;
        if (t == null) return false;

        return Equals(t);
    }

    public virtual bool Equals(TutorialHook other)
    {
        if (other == null) return false;

        return hookType == other.hookType;
    }
}

[Serializable]
public class IntTutorialHook : TutorialHook
{
    public int intParameter;

    public override int GetHashCode()
    {
        int ret = base.GetHashCode();
        ret = ret * 23 + intParameter.GetHashCode();
        return ret;
    }

    public override bool Equals(TutorialHook other)
    {
        IntTutorialHook t = other as IntTutorialHook;
        // Two IntTutorialHook values are equal when type and intParameter both match, so
        // HIGHLIGHT_LAND with 4 equals another with 4 but not one with 5.
        return base.Equals(other) && intParameter == t.intParameter;
    }
}

[Serializable]
public class TwoIntTutorialHook : TutorialHook
{
    public int intParameter1;
    public int intParameter2;

    public override int GetHashCode()
    {
        int ret = base.GetHashCode();
        ret = ret * 23 + intParameter1.GetHashCode();
        ret = ret * 23 + intParameter2.GetHashCode();
        return ret;
    }

    public override bool Equals(TutorialHook other)
    {
        TwoIntTutorialHook t = other as TwoIntTutorialHook;
        return base.Equals(other) && intParameter1 == t.intParameter1 && intParameter2 == t.intParameter2;
    }
}

[Serializable]
public class StringTutorialHook : TutorialHook
{
    public string strParameter;

    public override int GetHashCode()
    {
        int ret = base.GetHashCode();
        ret = ret * 23 + strParameter.GetHashCode();
        return ret;
    }

    public override bool Equals(TutorialHook other)
    {
        StringTutorialHook t = other as StringTutorialHook;
        return base.Equals(other) && strParameter.Equals(t.strParameter);
    }
}

public class TutorialHookConverter : JsonConverter
{
    public override bool CanConvert(Type objectType)
    {
        return typeof(TutorialHook).IsAssignableFrom(objectType);
    }

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
        JObject jhook = JObject.Load(reader);

        // The type code is read first, before any object exists, because it decides which class to
        // create.
        int hookType = (int) jhook["hook_type"];
        TutorialHook result;

        // String-carrying UI and game-object types get StringTutorialHook, the land types get
        // IntTutorialHook and the checkpoint gets TwoIntTutorialHook. The listed parameterless
        // types and any unknown code fall to the base class, so an unrecognized code still loads
        // and is then caught by IsCompatible.
        switch (hookType)
        {
            case (int) TutorialHook.HookType.DISABLE_INTERACTIVITY:
            case (int) TutorialHook.HookType.FORCE_INTERACTIVITY:
            case (int) TutorialHook.HookType.FORCE_HIDE_UI:
            case (int) TutorialHook.HookType.FORCE_SHOW_UI:
            case (int) TutorialHook.HookType.DISABLE_GAMEOBJECT:
            case (int) TutorialHook.HookType.HIGHLIGHT_GAMEOBJECT:
            case (int) TutorialHook.HookType.POINT_GAMEOBJECT:
                result = new StringTutorialHook();
                break;
            case (int) TutorialHook.HookType.FORCE_LAND_SELECTION:
            case (int) TutorialHook.HookType.HIGHLIGHT_LAND:
                result = new IntTutorialHook();
                break;
            case (int) TutorialHook.HookType.SET_TUTORIAL_CHECKPOINT:
                result = new TwoIntTutorialHook();
                break;
            case (int) TutorialHook.HookType.DISABLE_ALL_INTERACTIVITY:
            case (int) TutorialHook.HookType.FORCE_HIDE_ALL_UI:
            case (int) TutorialHook.HookType.PREVENT_AUTO_FILL:
            case (int) TutorialHook.HookType.CLEAR_PREVIOUS_SELECTION:
            case (int) TutorialHook.HookType.PREVENT_DRAGON_FILL:
            case (int) TutorialHook.HookType.FORCE_NAME_CHANGE:
            default:
                result = new TutorialHook();
                break;
        }

        // Populate reads from a fresh reader over the already-loaded JObject, since the original
        // reader has moved past it; fields absent from the JSON keep their defaults, such as
        // ignoreCompatibility false and delay 0.
        serializer.Populate(jhook.CreateReader(), result);
        return result;
    }

    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
    {
        throw new NotImplementedException();
    }
}
