/*
 * Tech-tree definition of an equipment or dragonstone item: display data, level limits, the slots
 * it fits, attribute values and resource values. Its level curve is looked up lazily from
 * Singleton<TechTreeStore> by levelCurveId. The two static sets group slot values into equipment
 * slots and dragonstone slots.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class ExperienceUnit {
	public int id;
	public ExperienceUnitType type;

	public int sortType;

	public int rarity;
	public int levelRequirement;
	public bool hidden;

	public string name;
	public string description;
	public string assetName;

	public int levelCurveId;

	public int? maxExperience;
	public int? maxLevel;

	public List<ExperienceUnitLocation> validSlots;

	public Dictionary<string, float> attributes;
	public Dictionary<string, int> attributeCurves;

	public int? valueRes1;
	public int? valueRes2;
	public int? valueRes3;
	public int? valueRes4;
	public int? valuePoints;

	private ExperienceUnitLevelCurve _levelCurve;
	public ExperienceUnitLevelCurve LevelCurve {
		get {
			// If levelCurveId is not in equipmentCurves, TryGetValue leaves the field null, so the
			// lookup is tried again on each later access.
			if (_levelCurve == null) {
				Singleton<TechTreeStore>.Instance.techTree.equipmentCurves.TryGetValue(levelCurveId, out _levelCurve);
			}
			return _levelCurve;
		}
		private set {}
	}

	[NonSerialized]
	public static HashSet<ExperienceUnitSlot> EQUIPMENT_SLOTS = new HashSet<ExperienceUnitSlot> { ExperienceUnitSlot.HEAD, ExperienceUnitSlot.BELLY, ExperienceUnitSlot.WINGS, ExperienceUnitSlot.TAIL, ExperienceUnitSlot.FEET };
	[NonSerialized]
	public static HashSet<ExperienceUnitSlot> DRAGONSTONE_SLOTS = new HashSet<ExperienceUnitSlot> { ExperienceUnitSlot.RESEARCH, ExperienceUnitSlot.BUILDING, ExperienceUnitSlot.HEALING, ExperienceUnitSlot.TRAINING, ExperienceUnitSlot.EXPLORING, ExperienceUnitSlot.CRAFTING };

    /// <summary>
    /// Returns the slot of the first entry in validSlots, or BELLY when the list is empty. A null
    /// list throws in the foreach.
    /// </summary>
    public ExperienceUnitSlot GetValidSlot() {
    	ExperienceUnitSlot slot = ExperienceUnitSlot.BELLY;
    	foreach (ExperienceUnitLocation location in validSlots) {
    		slot = location.slot;
    		break;
    	}
    	return slot;
    }
}
