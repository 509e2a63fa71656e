/*
 * Maps the four resource types to fixed name identifiers and holds the identifier strings for
 * reward descriptions. Both GetResourceName overloads end in the same enum switch, so an int and
 * its matching ResourceType give the same answer.
 */
using System;

[Serializable]
public class GenericStrings
{

    /// <summary>
    /// Points have a name identifier here but no case in GetResourceName, so no resource type ever
    /// resolves to it.
    /// </summary>
    public static readonly string RESOURCE_POINTS_NAME = "name_points";
    public static readonly string RESOURCE_RES1_NAME = "resource_res1_name";
    public static readonly string RESOURCE_RES2_NAME = "resource_res2_name";
    public static readonly string RESOURCE_RES3_NAME = "resource_res3_name";
    public static readonly string RESOURCE_RES4_NAME = "resource_res4_name";

    /// <summary>
    /// Nothing in this class reads the reward description identifiers; they are only exposed as
    /// fields.
    /// </summary>
    public static readonly string REWARD_DESCRIPTION_POINTS = "reward_description_points";
    public static readonly string REWARD_DESCRIPTION_RES1 = "reward_description_res1";
    public static readonly string REWARD_DESCRIPTION_RES2 = "reward_description_res2";
    public static readonly string REWARD_DESCRIPTION_RES3 = "reward_description_res3";
    public static readonly string REWARD_DESCRIPTION_RES4 = "reward_description_res4";
    public static readonly string REWARD_DESCRIPTION_USER_ENERGY = "reward_description_user_energy";
    public static readonly string REWARD_DESCRIPTION_HERO_UNLOCK = "reward_description_hero_unlock";
    public static readonly string REWARD_DESCRIPTION_HERO_HIRE = "reward_description_hero_hire";
    public static readonly string REWARD_DESCRIPTION_HERO_SHARDS = "reward_description_hero_shard";
    public static readonly string REWARD_DESCRIPTION_HERO_EXP = "reward_description_hero_exp";
    public static readonly string REWARD_DESCRIPTION_CLAN_CHEST_KEYS = "reward_description_clan_chest_keys";
    public static readonly string REWARD_DESCRIPTION_CLAN_CHEST_EXPERIENCE = "reward_description_clan_chest_experience";
    public static readonly string REWARD_DESCRIPTION_CLAN_ONLY_CHEST = "reward_description_clan_only_chest";
    public static readonly string REWARD_DESCRIPTION_CLAN_SHARED_CHEST = "reward_description_clan_shared_chest";
    public static readonly string REWARD_DESCRIPTION_TROOPS = "reward_description_troops";

    public static string GetResourceName(int resourceType)
    {
        // Casts the raw number straight to the enum, so a value that is not one of the four
        // handled members, such as 99, reaches the default case and yields an empty string.
        return GetResourceName((ResourceType)resourceType);
    }

    public static string GetResourceName(ResourceType resourceType)
    {
        // GOLD, FOOD, STONE and EVENT map in that order to res1 through res4; every other member
        // returns string.Empty instead of throwing, so callers must treat empty as no name.
        switch (resourceType)
        {
            case ResourceType.GOLD:
                return RESOURCE_RES1_NAME;
            case ResourceType.FOOD:
                return RESOURCE_RES2_NAME;
            case ResourceType.STONE:
                return RESOURCE_RES3_NAME;
            case ResourceType.EVENT:
                return RESOURCE_RES4_NAME;
            default:
                return string.Empty;
        }
    }
}
