/*
 * Defines tutorial triggers, their type codes and their JSON loading, in the same shape as the
 * hooks. TutorialStage.CanStart and TutorialSubStep.AreTriggersMet match each trigger against a
 * HashSet of active triggers. Equals and GetHashCode therefore decide what counts as met: the type
 * and any parameters must match. The converter picks a subclass by trigger_type and then populates
 * it, while ShouldIgnore and IsCompatible report whether the type code is one the enum defines.
 */
using System.Collections.Generic;
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// Trigger is a tutorial's IF (predicate) block, whereas the hook is the statement executed if the TRIGGER is triggered.
/// This should work pretty much like Requirements.
/// </summary>
[Serializable]
[JsonConverter(typeof(TutorialTriggerConverter))]
public class TutorialTrigger : IEquatable<TutorialTrigger>
{
    /// <summary>
    /// Filled on first use by triggerKeys with every defined TriggerType value.
    /// </summary>
    private static HashSet<int> _triggerKeys = null;

    /// <summary>
    /// Codes are spaced in groups with gaps, such as 1011 or 1013, that are not members, so a code
    /// read from JSON is checked against triggerKeys and not by range.
    /// </summary>
    public enum TriggerType
    {
        UI_TRIGGER = 1000,
        NAVIGATION_TRIGGER = 1001,
        UI_STACK_TRIGGER = 1010,
        MENU_STACK_TRIGGER = 1012,
        DIALOG_STACK_TRIGGER = 1014,
        MODAL_STACK_TRIGGER = 1015,
        POPUP_STACK_TRIGGER = 1017,
        TIMER_TRIGGER = 2000,
        CITY_SELECTION_TRIGGER = 2001,
        CURRENT_TASK_TRIGGER = 2101,
        FOCUSED_TASK_TRIGGER = 2102,
        COLLECTABLE_TASK_TRIGGER = 2103,
        TUTORIAL_CHECKPOINT_TRIGGER = 3000,
        HERO_SELECTION_TRIGGER = 5000,
        TROOP_SELECTION_MAX_TRIGGER = 5010,
        TROOP_SELECTION_ID_TRIGGER = 5011,
        ADVENTURE_STATE_TRIGGER = 5020,
        RESEARCH_SELECTION_TRIGGER = 5030,
        MARCH_READY_TRIGGER = 5040,
        FREE_HEAL_TRIGGER = 5050,
        PAID_HEAL_TRIGGER = 5051
    }

    public static HashSet<int> triggerKeys
    {
        get
        {
            if (_triggerKeys == null)
            {
                TriggerType[] triggerKeyEnums = Enum.GetValues(typeof(TriggerType)) as TriggerType[];

                _triggerKeys = new HashSet<int>();
                for (int i = 0; i < triggerKeyEnums.Length; i++)
                {
                    _triggerKeys.Add((int) triggerKeyEnums[i]);
                }
            }

            return _triggerKeys;
        }
    }

    public TriggerType triggerType;
    /// <summary>
    /// Flips the match: an inverted trigger is met when no equal trigger is in the active set, and
    /// a plain one is met when an equal one is.
    /// </summary>
    public bool inverted;
    public bool ignoreCompatibility;

    public bool IsCompatible()
    {
        // An unknown type is incompatible unless ignoreCompatibility is set; a flagged unknown
        // trigger counts as compatible, but ShouldIgnore still reports true for it.
        return ignoreCompatibility || !ShouldIgnore();
    }

    public bool ShouldIgnore()
    {
        // True for codes outside the enum. TutorialSubStep.AreTriggersMet skips such triggers when
        // judging a sub-step, while TutorialStage.CanStart does not consult this.
        return !triggerKeys.Contains((int) triggerType);
    }

    /// <summary>
    /// Hashes only the type, and the subclasses add their parameters, so equal triggers always land
    /// in the same HashSet bucket.
    /// </summary>
    public override int GetHashCode()
    {
        int ret = 17;
        ret = ret * 23 + triggerType.GetHashCode();
        return ret;
    }

    public override bool Equals(object obj)
    {
        if (obj == null) return false;

        TutorialTrigger t = obj as TutorialTrigger;
        if (t == null) return false;

        return Equals(t);
    }

    /// <summary>
    /// Compares by type only; the subclass overrides add their parameters on top of this check.
    /// </summary>
    public virtual bool Equals(TutorialTrigger other)
    {
        if (other == null)
        {
            return false;
        }

        return triggerType == other.triggerType;
    }
}

[Serializable]
public class IntTutorialTrigger : TutorialTrigger
{
    public int intParameter;


    public override int GetHashCode()
    {
        int ret = base.GetHashCode();
        ret = ret * 23 + intParameter.GetHashCode();
        return ret;
    }

    public override bool Equals(TutorialTrigger other)
    {
        IntTutorialTrigger t = other as IntTutorialTrigger;
        // Equal only with the same type and intParameter, so an active NAVIGATION_TRIGGER with 5
        // satisfies a required one with 5 but not one with 6.
        return base.Equals(other) && intParameter == t.intParameter;
    }
}

[Serializable]
public class TwoIntTutorialTrigger : TutorialTrigger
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

    public override bool Equals(TutorialTrigger other)
    {
        TwoIntTutorialTrigger t = other as TwoIntTutorialTrigger;
        // Both parameters must match in position, so (1, 2) and (2, 1) differ.
        return base.Equals(other) && intParameter1 == t.intParameter1 && intParameter2 == t.intParameter2;
    }
}

[Serializable]
public class StringTutorialTrigger : TutorialTrigger
{
    public string strParameter;

    public override int GetHashCode()
    {
        int ret = base.GetHashCode();
        ret = ret * 23 + strParameter.GetHashCode();
        return ret;
    }

    public override bool Equals(TutorialTrigger other)
    {
        StringTutorialTrigger t = other as StringTutorialTrigger;
        // String == compares by ordinal value, so a difference in letter case makes two triggers
        // unequal.
        return base.Equals(other) && strParameter == t.strParameter;
    }
}

public class TutorialTriggerConverter : JsonConverter
{
    public override bool CanConvert(Type objectType)
    {
        return typeof(TutorialTrigger).IsAssignableFrom(objectType);
    }

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
        JObject jtrigger = JObject.Load(reader);

        // The code is read before populating because it picks the concrete class; an undefined
        // code still yields a base trigger.
        int triggerType = (int) jtrigger["trigger_type"];

        object result = GetTriggerObject((TutorialTrigger.TriggerType) triggerType);
        // Fills the chosen instance from a new reader over the loaded JObject, so fields missing
        // from the JSON keep their defaults.
        serializer.Populate(jtrigger.CreateReader(), result);
        return result;
    }

    /// <summary>
    /// Also usable without JSON to get an empty trigger of the right subclass. UI_TRIGGER takes a
    /// string; the task, selection, heal, navigation, city and checkpoint types take one int; timer
    /// and adventure state take two ints.
    /// </summary>
    public static TutorialTrigger GetTriggerObject(TutorialTrigger.TriggerType triggerType)
    {
        switch (triggerType)
        {
            case TutorialTrigger.TriggerType.UI_TRIGGER:
                return new StringTutorialTrigger();
            case TutorialTrigger.TriggerType.CURRENT_TASK_TRIGGER:
            case TutorialTrigger.TriggerType.FOCUSED_TASK_TRIGGER:
            case TutorialTrigger.TriggerType.COLLECTABLE_TASK_TRIGGER:
            case TutorialTrigger.TriggerType.NAVIGATION_TRIGGER:
            case TutorialTrigger.TriggerType.CITY_SELECTION_TRIGGER:
            case TutorialTrigger.TriggerType.TROOP_SELECTION_MAX_TRIGGER:
            case TutorialTrigger.TriggerType.TROOP_SELECTION_ID_TRIGGER:
            case TutorialTrigger.TriggerType.FREE_HEAL_TRIGGER:
            case TutorialTrigger.TriggerType.PAID_HEAL_TRIGGER:
            case TutorialTrigger.TriggerType.TUTORIAL_CHECKPOINT_TRIGGER:
            case TutorialTrigger.TriggerType.HERO_SELECTION_TRIGGER:
            case TutorialTrigger.TriggerType.RESEARCH_SELECTION_TRIGGER:
                return new IntTutorialTrigger();
            case TutorialTrigger.TriggerType.TIMER_TRIGGER:
            case TutorialTrigger.TriggerType.ADVENTURE_STATE_TRIGGER:
                return new TwoIntTutorialTrigger();
            // Fallthrough is intentional. There is no need for unique comparisons with no variables. 
            case TutorialTrigger.TriggerType.UI_STACK_TRIGGER:
            case TutorialTrigger.TriggerType.MENU_STACK_TRIGGER:
            case TutorialTrigger.TriggerType.DIALOG_STACK_TRIGGER:
            case TutorialTrigger.TriggerType.MODAL_STACK_TRIGGER:
            case TutorialTrigger.TriggerType.POPUP_STACK_TRIGGER:
            case TutorialTrigger.TriggerType.MARCH_READY_TRIGGER:
            default:
                return new TutorialTrigger();
        }
    }

    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
    {
        throw new NotImplementedException();
    }
}
