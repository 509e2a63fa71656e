/*
 * Wraps every collection of a loaded TechTree in a read-only TechTreeDictionary or TechTreeList,
 * so that lookups by id or index go through one guarded path instead of the raw collections. The
 * constructor builds each wrapper once from the matching TechTree member. Each wrapper gets a
 * short code for the missing-entry prompt key and a display name for the message shown to the
 * player. The wrappers hold the TechTree's own collections rather than copies. The version and
 * language properties likewise read through to the stored TechTree on each call.
 */
#region

using System.Collections.Generic;

#endregion


/// <summary>
///     Provide better indexing of techtrees contents
/// </summary>
public class AccessibleTechTree {
    /// <summary>
    /// Kept only so the version and language properties can read through to the source tree; the
    /// wrappers below hold its collections directly.
    /// </summary>
    TechTree techTree;
    /// <summary>
    /// Each dictionary field is keyed by the model's id. An indexer miss returns default(TValue)
    /// and prompts a restart, while TryGetValue and ContainsKey stay silent.
    /// </summary>
    public readonly TechTreeDictionary<int, Building>                                    buildings;
    public readonly TechTreeDictionary<int, Requirement>                                 requirements;
    /// <summary>
    /// List-backed members are addressed by position, so an index outside 0..Count-1 returns
    /// default and triggers the restart prompt.
    /// </summary>
    public readonly TechTreeList<RequirementCategory>                                    requirementCategories;
    public readonly TechTreeDictionary<int, Troop>                                       troops;
    public readonly TechTreeDictionary<int, ResourceNode>                                resourceNodes;
    public readonly TechTreeDictionary<int, Wonder>                                      wonders;
    public readonly TechTreeDictionary<int, WorldPve>                                    pves;
    public readonly TechTreeDictionary<int, LandPve>                                     landPves;
    public readonly TechTreeDictionary<int, LandDetail>                                  landDetails;
    public readonly TechTreeDictionary<int, CounterUnit>                                 items;
    /// <summary>
    /// The wrapper guards only the outer id lookup; the inner per-level dictionary is a plain
    /// Dictionary, so its misses follow normal Dictionary rules. The same holds for heroRanks and
    /// tutorials.
    /// </summary>
    public readonly TechTreeDictionary<int, Dictionary<int, HeroTier>>                   heroTiers;
    public readonly TechTreeDictionary<int, HeroLevelCurve>                              heroLevelCurves;
    public readonly TechTreeDictionary<int, Dictionary<int, HeroRank>>                   heroRanks;
    public readonly TechTreeDictionary<int, HeroAbility>                                 heroAbilities;
    public readonly TechTreeDictionary<int, ExperienceUnit>                              equipment;
    public readonly TechTreeDictionary<int, ExperienceUnitLevelCurve>                    equipmentCurves;
    public readonly TechTreeDictionary<int, AttributeCurve>                              attributeCurves;
    public readonly TechTreeDictionary<int, RewardContainer>                             rewardContainers;
    public readonly TechTreeDictionary<int, ClanChest>                                   clanChests;
    public readonly TechTreeList<ClanChestWorldPveDrop>                                 clanChestWorldPveDrops;
    public readonly TechTreeDictionary<int, TechTreeCityQuest>                           cityQuests;
    public readonly TechTreeDictionary<int, Dictionary<int, TutorialStage>> tutorials;
    /// <summary>
    /// Strings get their own AccessibleStringsTechTree wrapper rather than the generic dictionary
    /// or list wrapper.
    /// </summary>
    public readonly AccessibleStringsTechTree strings;
    /// <summary>
    /// Keyed by Role rather than an int id, so the prompt key embeds the Role value's string form.
    /// </summary>
    public readonly TechTreeDictionary<Role, List<Permission>> rolesAndPermissions;
    public readonly TechTreeList<Unfolding> unfoldings;


    /// <summary>
    /// techTree must be non-null, because the first wrapper line already dereferences it. Each
    /// wrapper is handed the TechTree's collection reference as is.
    /// </summary>
    public AccessibleTechTree(TechTree techTree) {
        this.techTree = techTree;
        // The second argument is the code used in the prompt key and the third is the display
        // name. A missing building 42 produces the key tech_tree_access_missing_building_42 and a
        // message naming the localized Building label.
        buildings = new TechTreeDictionary<int, Building>(techTree.buildings, "building", (string)new LocalizedString("Building"));
        requirements = new TechTreeDictionary<int, Requirement>(techTree.requirements, "requirement", (string)new LocalizedString("Research"));
        requirementCategories = new TechTreeList<RequirementCategory>(techTree.requirementCategories, "requirement_category", (string)new LocalizedString("Research Category"));
        troops = new TechTreeDictionary<int, Troop>(techTree.troops, "troop", (string)new LocalizedString("Troop"));
        resourceNodes = new TechTreeDictionary<int, ResourceNode>(techTree.resourceNodes, "resource_node", (string)new LocalizedString("Resource Node"));
        wonders = new TechTreeDictionary<int, Wonder>(techTree.wonders, "wonder", (string)new LocalizedString("Wonder"));
        pves = new TechTreeDictionary<int, WorldPve>(techTree.pves, "pve", (string)new LocalizedString("Realm Monster"));
        landPves = new TechTreeDictionary<int, LandPve>(techTree.landPves, "land_pve", (string)new LocalizedString("City Monster"));
        landDetails = new TechTreeDictionary<int, LandDetail>(techTree.landDetails, "land_details", (string)new LocalizedString("Land Details"));
        items = new TechTreeDictionary<int, CounterUnit>(techTree.items, "item", (string)new LocalizedString("Item"));
        // Dragon Tier is passed as a plain string rather than through LocalizedString, as are the
        // Dragon Rank, Tutorials and Clan Role names below, so these reach the message as written.
        heroTiers = new TechTreeDictionary<int, Dictionary<int, HeroTier>>(techTree.heroTiers, "hero_tier", "Dragon Tier");
        heroLevelCurves = new TechTreeDictionary<int, HeroLevelCurve>(techTree.heroLevelCurves, "hero_level_curve", (string)new LocalizedString("Dragon Level Curve"));
        heroRanks = new TechTreeDictionary<int, Dictionary<int, HeroRank>>(techTree.heroRanks, "hero_rank", "Dragon Rank");
        heroAbilities = new TechTreeDictionary<int, HeroAbility>(techTree.heroAbilities, "hero_ability", (string)new LocalizedString("Dragon Ability"));
        equipment = new TechTreeDictionary<int, ExperienceUnit>(techTree.equipment, "equipment", (string)new LocalizedString("Equipment"));
        equipmentCurves = new TechTreeDictionary<int, ExperienceUnitLevelCurve>(techTree.equipmentCurves, "equipment_curve", (string)new LocalizedString("Equipment Curve"));
        attributeCurves = new TechTreeDictionary<int, AttributeCurve>(techTree.attributeCurves, "attribute_curve", (string)new LocalizedString("Attribute Curve"));
        rewardContainers = new TechTreeDictionary<int, RewardContainer>(techTree.rewardContainers, "reward_container", (string)new LocalizedString("Chest"));
        clanChests = new TechTreeDictionary<int, ClanChest>(techTree.clanChests, "clan_chest", (string)new LocalizedString("Clan Chest"));
        clanChestWorldPveDrops = new TechTreeList<ClanChestWorldPveDrop>(techTree.clanChestWorldPveDrops, "clan_chest_world_pve_drop", (string)new LocalizedString("Clan Chest Drop"));
        cityQuests = new TechTreeDictionary<int, TechTreeCityQuest>(techTree.cityQuests, "city_quest", (string)new LocalizedString("City Quest"));
        tutorials = new TechTreeDictionary<int, Dictionary<int, TutorialStage>>(techTree.tutorials, "tutorials", "Tutorials");
        strings = new AccessibleStringsTechTree(techTree.strings);
        rolesAndPermissions = new TechTreeDictionary<Role, List<Permission>>(techTree.rolesAndPermissions, "role", "Clan Role");
        unfoldings = new TechTreeList<Unfolding>(techTree.unfoldings, "unfoldings", (string)new LocalizedString("Unfolding"));

    }

    /// <summary>
    /// Evaluated on each access, so these report the stored TechTree's current values.
    /// </summary>
    public int version => techTree.version;
    public int dataModelVersion => techTree.dataModelVersion;
    public string techTreeLanguage => techTree.techTreeLanguage;
}
