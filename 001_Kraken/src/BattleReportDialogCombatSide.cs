/*
 * Fills one side of a battle report dialog, either attacker or defender, from processed combat
 * data. Setup first calls Clean to release the previous rows, then stores the side, the item pools
 * and the display flags in fields, and picks that side's collection, title and initiator name.
 * SetupTroops, SetupHeroes and SetupAllies read only those fields, so they must run after Setup
 * has filled them. Setup calls them itself unless isEmptyReport is set. When showStats is false,
 * every figure is replaced by a "???" placeholder instead of a real number.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Marked Serializable so that a plain class held as a field of a Unity component can have its
/// public UI references assigned in the inspector.
/// </summary>
[Serializable]
public class BattleReportDialogCombatSide
{
    public TMP_Text                             powerText;
    public StatLayoutController                 participantCountLayout;
    public TMP_Text                             initiatorText;
    public BattleReportDialogTroopGroupController totalTroopKilledLayout;
    public BattleReportDialogTroopGroupController totalTroopInjuredLayout;
    public BattleReportDialogTroopGroupController totalTroopSurvivedLayout;
    public BattleReportDialogTroopGroupController totalTroopGarrisonedLayout;
    public BattleReportDialogTroopGroupController soloTroopKilledLayout;
    public BattleReportDialogTroopGroupController soloTroopInjuredLayout;
    public BattleReportDialogTroopGroupController soloTroopSurvivedLayout;
    public BattleReportDialogTroopGroupController soloTroopGarrisonedLayout;
    public LayoutGroup heroLayout;
    public StatLayoutController heroStatLayout;
    public CombatAllyLayoutController allyLayout;

    /// <summary>
    /// The caller supplies these pools through Setup, where they default to null. SetupHeroes calls
    /// GetObject on the dragon pool without a check, so a non-empty report for a side that has
    /// heroes needs a real pool here.
    /// </summary>
    private ObjectPool managedTroopItemPool;
    private ObjectPool managedDragonItemPool;

    private CombatSide combatSide;
    private CombatSideCollection collection;
    /// <summary>
    /// Holds the per-player subset shown in the solo layouts: the viewing target on the user's own
    /// side, and the initiator on the other side.
    /// </summary>
    private CombatParticipantCollection soloCollection;
    private bool showStats;
    /// <summary>
    /// Records every dragon item taken from the pool, so that Clean can call Destroy on each one
    /// before the next Setup.
    /// </summary>
    private List<BattleReportDialogDragonItemController> dragonItems = new List<BattleReportDialogDragonItemController>();
    private bool isEmptyReport;

    public void Setup(Combat combat, ProcessedCombatData processedCombatData, CombatSide combatSide, ObjectPool troopItemPool = null, ObjectPool dragonItemPool = null, bool showStats = true, bool isEmptyReport = false, bool isAnimated = false)
    {
        string groupTitle;
        string groupName;
        string name;
        bool showInitiatorSoloReport = false;

        // Runs before any field is overwritten so that rows from an earlier Setup are released
        // first. Without this step, reopening the dialog would stack new troop and dragon items on
        // top of the old ones.
        Clean();

        this.combatSide             = combatSide;
        this.managedTroopItemPool   = troopItemPool;
        this.managedDragonItemPool  = dragonItemPool;
        this.showStats              = showStats;
        this.isEmptyReport          = isEmptyReport;

        if (combatSide == CombatSide.ATTACKER)
        {
            collection          = processedCombatData.attacker;
            // Uses the plural title whenever the count is not exactly 1, so an empty side also
            // reads "Attackers".
            groupTitle          = collection.participants.Count != 1 ? (string)new LocalizedString(" Attackers") : (string)new LocalizedString(" Attacker");
            groupName           = combat.attackerGroupName;
            name                = combat.attackerName;

            // The attacker's solo breakdown appears only in a rally combat where the attacking
            // group is the viewing player's own group.
            showInitiatorSoloReport = combat.IsRallyCombat && combat.attackerGroupId == Singleton<GroupStore>.Instance.groupId;
        }
        else
        {
            collection              = processedCombatData.defender;
            groupTitle              = collection.participants.Count != 1 ? (string)new LocalizedString(" Defenders") : (string)new LocalizedString(" Defender");
            groupName               = combat.defenderGroupName;
            name                    = combat.defenderName;

            // The defender's solo breakdown appears whenever the defender received any
            // reinforcements, that is, a reinforcement size above zero.
            showInitiatorSoloReport = combat.defenderReinforceSize > 0;
        }

        // Compares this side with the user's side to decide which participant subset the solo
        // layouts will show.
        var isUserSide          = combatSide == processedCombatData.userSide;
        soloCollection          = isUserSide ? collection.viewingTarget : collection.initiator;
        // The biome is looked up from the combat's map coordinates and then passed to both the
        // hero layout and the ally layout.
        var biome               = WorldService.GetBiomeName(combat.x, combat.y);

        participantCountLayout.statText     = string.Format("{0}", collection.participants.Count);
        participantCountLayout.labelText = groupTitle;
        initiatorText.text      = KrakenUtility.FormatUserName(name, null, groupName);

        if (showStats)
        {
            // Displays the side's combined attack total, taken from the aggregate collection, as
            // its power.
            powerText.text = KrakenUtility.FormatDecimal(collection.all.attackTotal, false, false);
        }
        else
        {
            powerText.text = (string)new LocalizedString("???");
        }

        // For an empty report the troop, hero and ally layouts stay as Clean left them, with their
        // earlier items already released.
        if (!this.isEmptyReport)
        {
            SetupTroops(showInitiatorSoloReport);
            SetupHeroes(biome);
            SetupAllies(biome);
        }
    }

    public void SetupTroops(bool showSolo)
    {
        totalTroopSurvivedLayout.Setup(collection.all.troopSurvivedList, managedTroopItemPool, showStats);
        totalTroopInjuredLayout.Setup(collection.all.troopInjuredList, managedTroopItemPool, showStats);
        // Only the killed group receives the killed flag and the side's total troop count, and it
        // shows that total as the section's total troop text.
        totalTroopKilledLayout.Setup(collection.all.troopKilledList, managedTroopItemPool, showStats, true, collection.all.troopTotalCount);

        // The attacker side has no garrison, so that group is switched to its empty view rather
        // than filled.
        if (combatSide == CombatSide.ATTACKER)
        {
            totalTroopGarrisonedLayout.isEmpty = true;
        }
        else
        {
            totalTroopGarrisonedLayout.Setup(collection.all.troopGarrisonedList, managedTroopItemPool, showStats);
        }

        if (showSolo)
        {
            soloTroopSurvivedLayout.Setup(soloCollection.troopSurvivedList, managedTroopItemPool, showStats);
            soloTroopInjuredLayout.Setup(soloCollection.troopInjuredList, managedTroopItemPool, showStats);
            // Passes the solo owner's name as the killed group's section title, so that the
            // section names whose troops are listed.
            soloTroopKilledLayout.Setup(soloCollection.troopKilledList, managedTroopItemPool, showStats, true, soloCollection.troopTotalCount, soloCollection.ownerName);
            
            if (combatSide == CombatSide.ATTACKER)
            {
                soloTroopGarrisonedLayout.isEmpty = true;
            }
            else
            {
                soloTroopGarrisonedLayout.Setup(soloCollection.troopGarrisonedList, managedTroopItemPool, showStats);
            }
        }
        else
        {
            // When there is no solo breakdown, all four solo groups show their empty views.
            soloTroopKilledLayout.isEmpty       = true;
            soloTroopInjuredLayout.isEmpty      = true;
            soloTroopSurvivedLayout.isEmpty     = true;
            soloTroopGarrisonedLayout.isEmpty   = true;
        }
    }

    public void SetupHeroes(string biome)
    {
        // Takes one pooled dragon item for each hero and parents it under the hero layout. Each
        // item is then recorded in dragonItems so that Clean can release it later.
        foreach (var combatHero in collection.all.heroes)
        {
            BattleReportDialogDragonItemController dragonItemController = managedDragonItemPool.GetObject().GetComponent<BattleReportDialogDragonItemController>();
            dragonItemController.Setup(combatHero, showStats);
            dragonItemController.transform.SetParent(heroLayout.transform);
            dragonItems.Add(dragonItemController);
        }

        // The biome is set whether or not stats are shown, so only the bonus figure is hidden.
        heroStatLayout.SetBiome(biome, true);

        if (showStats)
        {
            heroStatLayout.SetBonus(collection.all.heroAttackMultiplier);
        }
        else
        {
            heroStatLayout.statText = "???";
        }
    }

    public void SetupAllies(string biome)
    {
        // The ally layout receives the whole aggregate collection rather than a single list.
        allyLayout.Setup(collection.all, biome, showStats, true);
    }

    public void Clean()
    {
        // The null checks let Clean run even when some layout reference has not been assigned.
        if (totalTroopKilledLayout  != null) totalTroopKilledLayout.Clean();
        if (totalTroopInjuredLayout != null) totalTroopInjuredLayout.Clean();
        if (totalTroopSurvivedLayout    != null) totalTroopSurvivedLayout.Clean();
        if (totalTroopGarrisonedLayout  != null) totalTroopGarrisonedLayout.Clean();
        if (soloTroopSurvivedLayout != null) soloTroopSurvivedLayout.Clean();
        if (soloTroopInjuredLayout  != null) soloTroopInjuredLayout.Clean();
        if (soloTroopKilledLayout   != null) soloTroopKilledLayout.Clean();
        if (soloTroopGarrisonedLayout   != null) soloTroopGarrisonedLayout.Clean();
        if (allyLayout != null) allyLayout.Clean();

        foreach (var dragonItemController in dragonItems)
        {
            dragonItemController.Destroy();
        }

        // The list is cleared only after the loop, because removing entries during a foreach would
        // throw.
        dragonItems.Clear();
    }
}
