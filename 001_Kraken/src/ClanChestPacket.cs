/// <summary>
/// Packet carrying a group's clan chest reward stats: experience, the level's experience bounds
/// with an optional end, level, keys and an asset.
/// </summary>
public class ClanChestPacket {
	public ClanChestRewardStats userClanChestRewardStats;
}

public class ClanChestRewardStats {
	public int groupId;
	public long experience;
	public long levelExperienceStart;
	public long? levelExperienceEnd;
	public int level;
	public int keys;
	public string displayedAsset;
}
