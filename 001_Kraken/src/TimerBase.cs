/// <summary>
/// Holds one timer as a type plus six generic integer fields, and reads them back by timer type.
/// The accessor properties map scopeType, scopeId, fireResultId and fireResultValue to named values
/// such as LandId or TroopId, and return null for timer types that do not use them. ActionName and
/// TargetName build localized display text from those accessors, looking up names in the tech tree
/// and the land store. A change to what a field means for a type has to be made in the accessor and
/// in the text builders.
/// </summary>
public class TimerBase
{
    /// <summary>
    /// What each raw field means depends on timerType. For example, fireResultId is a land id for
    /// exploration and city combat, a building id for construction, and otherwise a research,
    /// troop, equipment, chest instance or hero type id.
    /// </summary>
    public TimerType timerType;
    public int slot;
    public int? scopeType;
    public int? scopeId;
    public int? fireResultId;
    public int? fireResultValue;

    // ------------------------------------------------------------------
    // Derived
    // ------------------------------------------------------------------
    public string ActionName
    {
        // Picks a localized verb for each timer type; any type not listed returns an empty string.
        get
        {
            switch (timerType)
            {
                case TimerType.EXPLORATION:
                    return new LocalizedString("Explore");
                case TimerType.CONSTRUCTION:
					// A level above 1 reads as an upgrade; level 1 or a missing level reads as a
					// new build. Example: fireResultValue 3 on a construction timer gives Upgrade.
					return Level.HasValue && Level.Value > 1 ? new LocalizedString("Upgrade") : new LocalizedString("Build");
                case TimerType.RESEARCH:
                    return new LocalizedString("Research");
                case TimerType.CITY_COMBAT:
                    return new LocalizedString("Attack");
                case TimerType.TRAINING:
                    return new LocalizedString("Train");
                case TimerType.HEALING:
                    return new LocalizedString("Heal");
                case TimerType.CRAFTING:
                    return new LocalizedString("Craft");
                case TimerType.CHEST_UNLOCKING:
                    return new LocalizedString("Unlock");
                case TimerType.HERO_TIER:
					// A progression vector of 2 gives the same verb as a HERO_RANK timer; any
					// other or missing value gives the tier wording.
					return ProgressionVector.HasValue && ProgressionVector.Value == 2 ? new LocalizedString("Rank up") : new LocalizedString("Tier up");
				case TimerType.HERO_RANK:
					return new LocalizedString("Rank up");
                default:
                    return string.Empty;
            }
        }
    }

    public string TargetName
    {
        get
        {
			// The tech tree is read once up front for every type. The ids below are used directly
			// as keys into its buildings, requirements, troops, hero tier and hero rank tables.
			AccessibleTechTree techTree = TechTreeStore.Instance.techTree;
            switch (timerType)
            {
                case TimerType.EXPLORATION:
                    string landName = new LocalizedString("land");

                    // Without a land id the text stays the generic word; with one, LandStore
                    // formats the id.
                    if (LandId.HasValue)
                    {
                        landName = string.Format(new LocalizedString("land {0}"), LandStore.Instance.GetFormattedLandId(LandId.Value));
                    }

                    return landName;
                case TimerType.CONSTRUCTION:
                    // The level text needs both building id and level. Otherwise the land from
                    // scopeId is used, and with neither the result is empty.
                    if (BuildingId.HasValue && Level.HasValue)
                    {
                        return string.Format(new LocalizedString("lv {0} {1}"), Level.Value, techTree.buildings[BuildingId.Value].name);
                    }
                    else if (LandId.HasValue)
                    {
                        return string.Format(new LocalizedString("on land {0}"), LandStore.Instance.GetFormattedLandId(LandId.Value));
                    }

                    return string.Empty;
                case TimerType.RESEARCH:
                    // Research text needs both the research id and the level; if either is
                    // missing, the result is an empty string.
                    if (!ResearchId.HasValue || !Level.HasValue)
                        return string.Empty;

                    return string.Format(new LocalizedString("lv {0} {1}"), Level.Value, techTree.requirements[ResearchId.Value].name);
                case TimerType.CITY_COMBAT:
                    if (!LandId.HasValue)
                    {
                        return new LocalizedString("city monsters");
                    }

                    return string.Format(new LocalizedString("monsters on land {0}"), LandStore.Instance.GetFormattedLandId(LandId.Value));
                case TimerType.TRAINING:
                case TimerType.HEALING:
                    // Training and healing share this path. Example: Amount 5 with no TroopId
                    // yields 5 followed by the localized troops word.
                    string troop = null;

                    if (!TroopId.HasValue)
                    {
                        troop = new LocalizedString("troops");
                    }
                    else
                    {
                        troop = techTree.troops[TroopId.Value].name;
                    }

                    // The count is prefixed only for more than one unit, so a single unit shows
                    // just the troop name.
                    if (Amount.HasValue && Amount.Value > 1)
                    {
                        troop = string.Format(new LocalizedString("{0} {1}"), Amount.Value, troop);
                    }

                    return troop;
                case TimerType.CRAFTING:
                    return string.Empty;
                case TimerType.CHEST_UNLOCKING:
                    return string.Empty;
                case TimerType.HERO_TIER:
                    // A missing hero type or expected value falls back to a generic localized
                    // word.
                    if (!HeroType.HasValue || !ExpectedValue.HasValue)
                    {
                        return new LocalizedString("dragon");
                    }

					string heroName = null;
					string heroPositionFormat = null;

					// Vector 2 reads the name from heroRanks with rank wording; any other value
					// uses heroTiers with tier wording. Both tables are indexed by hero type, then
					// by ExpectedValue, which is also printed. Example: hero type 1, value 3,
					// vector 1 gives heroTiers[1][3].name with tier 3.
					if (ProgressionVector.HasValue && ProgressionVector.Value == 2)
					{
						heroName = techTree.heroRanks[HeroType.Value][ExpectedValue.Value].name;
						heroPositionFormat = new LocalizedString("{0} (rank {1})");
					}
					else
					{
						heroName = techTree.heroTiers[HeroType.Value][ExpectedValue.Value].name;
						heroPositionFormat = new LocalizedString("{0} (tier {1})");
					}

                    return string.Format(heroPositionFormat, heroName, ExpectedValue.Value);
                case TimerType.HERO_RANK:
                    if (!HeroType.HasValue || !ExpectedValue.HasValue)
                    {
						return new LocalizedString("dragon");
                    }

					// HERO_RANK always uses heroRanks and rank wording, whatever the progression
					// vector is.
					return string.Format(new LocalizedString("{0} (rank {1})"), techTree.heroRanks[HeroType.Value][ExpectedValue.Value].name, ExpectedValue.Value);
                default:
                    return string.Empty;
            }
        }
    }

    // ------------------------------------------------------------------
    // Scope/Target info
    // ------------------------------------------------------------------
    public int? LandId
    {
        // Construction keeps the land in scopeId, while exploration and city combat keep it in
        // fireResultId.
        get
        {
            switch (timerType)
            {
                case TimerType.CONSTRUCTION:
                    return scopeId;
                case TimerType.EXPLORATION:
                case TimerType.CITY_COMBAT:
                    return fireResultId;
                default:
                    return null;
            }
        }
    }

    /// <summary>
    /// Construction and research both keep the target level in fireResultValue.
    /// </summary>
    public int? Level
    {
        get
        {
            switch (timerType)
            {
                case TimerType.CONSTRUCTION:
                case TimerType.RESEARCH:
                    return fireResultValue;
                default:
                    return null;
            }
        }
    }

    public int? BuildingId
    {
        get
        {
            switch (timerType)
            {
                case TimerType.CONSTRUCTION:
                    return fireResultId;
                default:
                    return null;
            }
        }
    }

    public int? ResearchId
    {
        get
        {
            switch (timerType)
            {
                case TimerType.RESEARCH:
                    return fireResultId;
                default:
                    return null;
            }
        }
    }

    /// <summary>
    /// Training and healing keep a pool type in scopeType and a pool id in scopeId; the display
    /// text above uses neither.
    /// </summary>
    public int? PoolType
    {
        get
        {
            switch (timerType)
            {
                case TimerType.TRAINING:
                case TimerType.HEALING:
                    return scopeType;
                default:
                    return null;
            }
        }
    }

    public int? PoolId
    {
        get
        {
            switch (timerType)
            {
                case TimerType.TRAINING:
                case TimerType.HEALING:
                    return scopeId;
                default:
                    return null;
            }
        }
    }

    /// <summary>
    /// TroopId and Amount share the training and healing cases and read fireResultId and
    /// fireResultValue.
    /// </summary>
    public int? TroopId
    {
        get
        {
            switch (timerType)
            {
                case TimerType.TRAINING:
                case TimerType.HEALING:
                    return fireResultId;
                default:
                    return null;
            }
        }
    }

    public int? Amount
    {
        get
        {
            switch (timerType)
            {
                case TimerType.TRAINING:
                case TimerType.HEALING:
                    return fireResultValue;
                default:
                    return null;
            }
        }
    }

    /// <summary>
    /// For city combat, scopeId holds this instance id, while the land comes from fireResultId.
    /// </summary>
    public int? CombatInstanceId
    {
        get
        {
            switch (timerType)
            {
                case TimerType.CITY_COMBAT:
                    return scopeId;
                default:
                    return null;
            }
        }
    }

    /// <summary>
    /// Crafting timers report the equipment id and, below, the equipment level from the two
    /// fireResult fields; TargetName shows nothing for crafting.
    /// </summary>
    public int? EquipmentId
    {
        get
        {
            switch (timerType)
            {
                case TimerType.CRAFTING:
                    return fireResultId;
                default:
                    return null;
            }
        }
    }

    public int? EquipmentLevel
    {
        get
        {
            switch (timerType)
            {
                case TimerType.CRAFTING:
                    return fireResultValue;
                default:
                    return null;
            }
        }
    }

    /// <summary>
    /// Chest unlocking keeps the container instance in fireResultId; no other field is read for it.
    /// </summary>
    public int? RewardContainerInstanceId
    {
        get
        {
            switch (timerType)
            {
                case TimerType.CHEST_UNLOCKING:
                    return fireResultId;
                default:
                    return null;
            }
        }
    }

    /// <summary>
    /// Both hero timer types keep the progression vector in scopeType; for HERO_TIER, the value 2
    /// switches both text builders to rank wording.
    /// </summary>
    public int? ProgressionVector
    {
        get
        {
            switch (timerType)
            {
                case TimerType.HERO_RANK:
                case TimerType.HERO_TIER:
                    return scopeType;
                default:
                    return null;
            }
        }
    }

    public int? HeroType
    {
        get
        {
            switch (timerType)
            {
                case TimerType.HERO_RANK:
                case TimerType.HERO_TIER:
                    return fireResultId;
                default:
                    return null;
            }
        }
    }

    /// <summary>
    /// Read from fireResultValue; TargetName uses it as the second table index and also prints it.
    /// </summary>
    public int? ExpectedValue
    {
        get
        {
            switch (timerType)
            {
                case TimerType.HERO_RANK:
                case TimerType.HERO_TIER:
                    return fireResultValue;
                default:
                    return null;
            }
        }
    }
}
