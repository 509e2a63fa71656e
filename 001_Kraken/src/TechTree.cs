/*
 * Holds the deserialized game data tables keyed by integer id, along with strings, role
 * permissions and unfoldings, and checks them after loading. Validate first rejects data whose
 * data model version differs from the configured one. It then swaps each null collection for an
 * empty one and finally requires unfoldings to be present. Readers can rely on non-null top-level
 * tables only after Validate has returned.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class TechTree
{
    // Data management on the client side
    public int version;
    /// <summary>
    /// Compared against KrakenConfig.Instance.techTreeDataModelVersion in Validate; any difference,
    /// lower or higher, throws.
    /// </summary>
    public int dataModelVersion;
    public string techTreeLanguage;

    public Dictionary<int, Building> buildings = new Dictionary<int, Building>();
    public Dictionary<int, Requirement> requirements = new Dictionary<int, Requirement>();
    public List<RequirementCategory> requirementCategories = new List<RequirementCategory>();
    public Dictionary<int, Troop> troops = new Dictionary<int, Troop>();
    public Dictionary<int, ResourceNode> resourceNodes = new Dictionary<int, ResourceNode>();
    public Dictionary<int, Wonder> wonders = new Dictionary<int, Wonder>();
    public Dictionary<int, WorldPve> pves = new Dictionary<int, WorldPve>();
    public Dictionary<int, LandPve> landPves = new Dictionary<int, LandPve>();
    public Dictionary<int, LandDetail> landDetails = new Dictionary<int, LandDetail>();
    public Dictionary<int, CounterUnit> items = new Dictionary<int, CounterUnit>();

    /// <summary>
    /// Two-level table: the outer int key selects an inner dictionary of HeroTier with its own int
    /// keys. Validate only guarantees that the outer dictionary is non-null, not the inner ones.
    /// </summary>
    public Dictionary<int, Dictionary<int, HeroTier>> heroTiers = new Dictionary<int, Dictionary<int, HeroTier>>();
    public Dictionary<int, HeroLevelCurve> heroLevelCurves = new Dictionary<int, HeroLevelCurve>();
    public Dictionary<int, Dictionary<int, HeroRank>> heroRanks = new Dictionary<int, Dictionary<int, HeroRank>>();
    public Dictionary<int, HeroAbility> heroAbilities = new Dictionary<int, HeroAbility>();

    public Dictionary<int, ExperienceUnit> equipment = new Dictionary<int, ExperienceUnit>();
    public Dictionary<int, ExperienceUnitLevelCurve> equipmentCurves = new Dictionary<int, ExperienceUnitLevelCurve>();

    public Dictionary<int, AttributeCurve> attributeCurves = new Dictionary<int, AttributeCurve>();

    public Dictionary<int, RewardContainer> rewardContainers = new Dictionary<int, RewardContainer>();
    public Dictionary<int, ClanChest> clanChests = new Dictionary<int, ClanChest>();
    public List<ClanChestWorldPveDrop> clanChestWorldPveDrops = new List<ClanChestWorldPveDrop>();
    public Dictionary<int, TechTreeCityQuest> cityQuests = new Dictionary<int, TechTreeCityQuest>();
    /// <summary>
    /// As with heroTiers and heroRanks, Validate replaces only a null outer dictionary; a null
    /// inner stage dictionary is left as it is.
    /// </summary>
    public Dictionary<int, Dictionary<int, TutorialStage>> tutorials = new Dictionary<int, Dictionary<int, TutorialStage>>();

    /// <summary>
    /// Each role maps to a list of permissions; Validate neither adds missing roles nor replaces
    /// null lists.
    /// </summary>
    public Dictionary<Role, List<Permission>> rolesAndPermissions = new Dictionary<Role, List<Permission>>();

    public StringsTechTree strings = new StringsTechTree();

    public List<Unfolding> unfoldings = new List<Unfolding>();

    /// <summary>
    /// Failures throw a plain Exception. If the version check fails, nothing has been changed yet.
    /// The null replacements happen before the unfoldings check, so that check's exception leaves
    /// the tables already normalized.
    /// </summary>
    public void Validate()
    {
        // Checked before anything else so that data built for another model is rejected untouched.
        if (dataModelVersion != KrakenConfig.Instance.techTreeDataModelVersion)
        {
            throw new Exception("Deserialized Data Model Out Of Date!");
        }
        // Each null-coalescing assignment keeps an existing collection and only creates an empty
        // one where the field is null.
        buildings = buildings ?? new Dictionary<int, Building>();
        requirements = requirements ?? new Dictionary<int, Requirement>();
        requirementCategories = requirementCategories ?? new List<RequirementCategory>();
        troops = troops ?? new Dictionary<int, Troop>();
        resourceNodes = resourceNodes ?? new Dictionary<int, ResourceNode>();
        wonders = wonders ?? new Dictionary<int, Wonder>();
        pves = pves ?? new Dictionary<int, WorldPve>();
        landPves = landPves ?? new Dictionary<int, LandPve>();
        landDetails = landDetails ?? new Dictionary<int, LandDetail>();
        items = items ?? new Dictionary<int, CounterUnit>();
        heroTiers = heroTiers ?? new Dictionary<int, Dictionary<int, HeroTier>>();
        heroLevelCurves = heroLevelCurves ?? new Dictionary<int, HeroLevelCurve>();
        heroRanks = heroRanks ?? new Dictionary<int, Dictionary<int, HeroRank>>();
        heroAbilities = heroAbilities ?? new Dictionary<int, HeroAbility>();
        equipment = equipment ?? new Dictionary<int, ExperienceUnit>();
        equipmentCurves = equipmentCurves ?? new Dictionary<int, ExperienceUnitLevelCurve>();
        attributeCurves = attributeCurves ?? new Dictionary<int, AttributeCurve>();
        rewardContainers = rewardContainers ?? new Dictionary<int, RewardContainer>();
        clanChests = clanChests ?? new Dictionary<int, ClanChest>();
        clanChestWorldPveDrops = clanChestWorldPveDrops ?? new List<ClanChestWorldPveDrop>();
        cityQuests = cityQuests ?? new Dictionary<int, TechTreeCityQuest>();
        tutorials = tutorials ?? new Dictionary<int, Dictionary<int, TutorialStage>>();
        strings = strings ?? new StringsTechTree();
        rolesAndPermissions = rolesAndPermissions ?? new Dictionary<Role, List<Permission>>();

        // Unlike every other table, a missing unfoldings list is an error instead of being
        // defaulted to empty.
        if (unfoldings == null)
        {
            throw new Exception("Missing unfoldings");
        }
    }
}
