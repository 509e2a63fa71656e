/*
 * Links a clan chest id to a world PvE id, and ClanChest resolves that chest from the tech tree.
 */
using System;

[Serializable]
public class ClanChestWorldPveDrop {
	public int clanChestId;
	public int worldPveId;

	public ClanChest ClanChest {
		get {
			return Singleton<TechTreeStore>.Instance.techTree.clanChests.GetValueOrDefault(clanChestId, false);
		}
	}
}
