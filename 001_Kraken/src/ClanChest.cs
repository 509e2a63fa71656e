/*
 * Serializable clan chest definition with display data and reward descriptions. DropsFromWorldPve
 * asks the tech tree store for the world PvEs that drop this chest's id, and it treats both a null
 * result and an empty list as no drops.
 */
using System;
using System.Collections.Generic;
using Kraken;

[Serializable]
public class ClanChest {
    public int id;
    public string name;
    public string displayedAsset;
    public string description;
    public List<RewardDescription> rewardDescriptions;

	public bool DropsFromWorldPve {
		get {
			var worldPveIds = Singleton<TechTreeStore>.Instance.WorldPveDropsForClanChest(id);
			return worldPveIds != null && worldPveIds.Count > 0;
		}
	}
}
