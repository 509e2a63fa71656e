/*
 * Tech-tree record for one tier of a hero type. It holds level limits, costs, attribute curves
 * keyed by name and relic slots keyed by id. GetHeroTier looks tiers up in
 * Singleton<TechTreeStore>, first by hero type and then by tier number. Each relic slot can
 * flatten its relic attributes into a plain name-to-value map.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class HeroTier {
    public int heroType;
    public int heroTier;
    public string name;
    public int biome;
    public string displayedAsset;

    public int levelCurveId;
    public int maxLevel;

    public int costTime;
    public int costRes1;
    public int costRes2;
    public int costRes3;
    public int costRes4;
    public int costPoints;

    public bool active;

    public Dictionary<string, HeroTierLevelAttribute> attributeCurves;
    public Dictionary<int, HeroTierRelicSlot> relicSlots;

    /// <summary>
    /// Returns null when the hero type has no tiers, when the tier number is absent, or when either
    /// stored entry is null.
    /// </summary>
    public static HeroTier GetHeroTier(int heroType, int heroTier) {
        Dictionary<int, HeroTier> tiers = null;
        if (!Singleton<TechTreeStore>.Instance.techTree.heroTiers.TryGetValue(heroType, out tiers) || tiers == null) {
            return null;
        }

        HeroTier tierInfo = null;
        if (!tiers.TryGetValue(heroTier, out tierInfo) || tierInfo == null) {
            return null;
        }

        return tierInfo;
    }
}

[Serializable]
public class HeroTierLevelAttribute {
    public string attribute;
    public int? attributeCurveId;
    public float addition;
    public bool isGlobal;
}

[Serializable]
public class HeroTierRelicSlot {
    public int slotId;
    public int relicId;
    public float levelRequired;

    public Dictionary<string, HeroTierRelicSlotAttribute> relicAttributes;

    /// <summary>
    /// Cache for SimpleAttributes; it is not serialized, so a deserialized copy builds its own.
    /// </summary>
    [NonSerialized]
    Dictionary<string, float> _SimpleAttributes;
    /// <summary>
    /// Built once by copying each relic attribute's value under its key, then reused; later changes
    /// to relicAttributes are not seen. A null relicAttributes throws on first read.
    /// </summary>
    public Dictionary<string, float> SimpleAttributes {
        get {
            if (_SimpleAttributes == null) {
                _SimpleAttributes = new Dictionary<string, float>();
                foreach (var kv in relicAttributes) {
                    _SimpleAttributes[kv.Key] = kv.Value.value;
                }
            }
            return _SimpleAttributes;
        }
        private set {}
    }
}

[Serializable]
public class HeroTierRelicSlotAttribute {
    public string attribute;
    public float value;
    public bool isGlobal;
}
