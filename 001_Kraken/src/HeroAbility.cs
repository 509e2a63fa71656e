/*
 * Hero ability record. HeroRank matches its attribute keys against lower-case query keys, so those
 * keys must be lower case to match.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class HeroAbility {
    public bool isAbility = true;

    public int heroAbilityId;
    public string name;
    public string description;
    public string displayedAsset;

    public bool isGlobal;
    public bool active;

    public Dictionary<string, float> attributes;
}
