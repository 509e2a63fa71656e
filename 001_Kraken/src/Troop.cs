/*
 * Describes a troop type's costs, training and healing values, and per-key stats. TroopStats sums
 * ability values from a loosely typed dictionary. GetAbility builds a key suffix from the
 * attribute and modifier. It then adds the values found under each connected context's key and,
 * when a biome is given, the value under the biome key.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class Troop
{
    public int id;
    public string name;
    public int sortRank;
    public int tier;

    public TroopType type;
    public TroopFormation formation;
    public bool allowInjury;
    public bool allowTraining;

    public string unlockHint;

    public int power;
    public int res1;
    public int res2;
    public int res3;
    public int res4;
    public float trainingTime;

    public int healingRes1;
    public int healingRes2;
    public int healingRes3;
    public int healingRes4;
    public float healingTime;
    
    public Dictionary<int, TroopStats> stats;
}

[Serializable]
public class TroopStats
{
    public string name;
    public string description;
    public string displayedAsset;

    public long attack;
    public long defence;
    public float load;
    public float marchSpeed;

    /// <summary>
    /// Values are read by composed string keys and unboxed with a long cast, so an entry must hold
    /// a boxed long to be read.
    /// </summary>
    public Dictionary<string, object> abilities;

    private float GetContextAbility(string suffix, AttributeContext context)
    {
        float value = 0;
        if (abilities != null)
        {
            foreach (AttributeContext connectedContext in context.GetConnectedValues())
            {
                // No separator is inserted: a context whose string value is "Foo", with suffix
                // "attack_bonus", looks up "fooattack_bonus".
                string abilityKey = connectedContext.GetStringValue().ToLower() + suffix;
                object abilityValue = 0f;
                if (abilities.TryGetValue(abilityKey, out abilityValue))
                {
                    value += (long) abilityValue;
                }
            }
        }
        return value;
    }

    private float GetBiomeAbility(string suffix, int biome)
    {
        float value = 0;
        if (abilities != null)
        {
            // Example: biome 3 with suffix "attack_affix" gives the key "biome3_attack_affix".
            string abilityKey = "biome" + biome + "_" + suffix;
            object abilityValue = 0f;
            if (abilities.TryGetValue(abilityKey, out abilityValue))
            {
                value += (long) abilityValue;
            }
        }
        return value;
    }

    public bool HasAbility(AttributeType attribute, AttributeContext context, int? biome)
    {
        // True when either the affix sum or the bonus sum is positive; if both are zero or
        // negative, the troop counts as having no ability.
        return GetAbility(attribute, context, AttributeModifier.AFFIX, biome) > 0 || GetAbility(attribute, context, AttributeModifier.BONUS, biome) > 0;
    }

    public float GetAbility(AttributeType attribute, AttributeContext context, AttributeModifier modifier, int? biome)
    {
        // An attribute outside the four handled ones leaves the suffix empty, so only the modifier
        // part, such as "_bonus", is used as the key ending.
        string suffix = String.Empty;

        if (attribute == AttributeType.ATTACK)
        {
            suffix = "attack";
        }
        else if (attribute == AttributeType.DEFENCE)
        {
            suffix = "defence";
        }
        else if (attribute == AttributeType.LOAD)
        {
            suffix = "load";
        }
        else if (attribute == AttributeType.MARCH_SPEED)
        {
            suffix = "march_speed";
        }

        if (modifier == AttributeModifier.AFFIX)
        {
            suffix += "_affix";
        }
        else if (modifier == AttributeModifier.BONUS)
        {
            suffix += "_bonus";
        }

        float result = GetContextAbility(suffix, context);

        if (biome != null)
        {
            result += GetBiomeAbility(suffix, (int) biome);
        }

        return result;
    }
}
