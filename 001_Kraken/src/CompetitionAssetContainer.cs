/*
 * Holds sprite sets for reward tiers, in separate fixed-reward and leaderboard-reward level
 * arrays, plus two sprites for a completed tier. Both lookups clamp the level so any integer maps
 * to a configured entry.
 */
using UnityEngine;

[System.Serializable]
public class CompetitionAssetContainer : ScriptableObject
{
	[System.Serializable]
	public class FixedRewardLevel
	{
		public Sprite icon;
		public Sprite calloutIcon;
		public Sprite background;
		public Sprite hudIcon;
	}

	[System.Serializable]
	public class LeaderboardRewardLevel
	{
		public Sprite icon;
		public Sprite background;
		public Sprite gradient;
		public Sprite rankIcon;
		public Sprite leaderboardIcon;
		public Sprite hudIcon;
	}

	public FixedRewardLevel[] fixedRewardLevels;
	public LeaderboardRewardLevel[] leaderboardRewardLevels;

	public Sprite completedTierCalloutIcon;
	public Sprite completedTierIcon;

	public LeaderboardRewardLevel GetLeaderboardRewardLevel(int level)
	{
		// With 4 entries, level -1 returns entry 0 and level 9 returns entry 3. The array must
		// hold at least one entry, or the index access throws.
		level = Mathf.Clamp(level, 0, leaderboardRewardLevels.Length - 1);
		return leaderboardRewardLevels[level];
	}

	public FixedRewardLevel GetFixedRewardLevel(int level)
	{
		level = Mathf.Clamp(level, 0, fixedRewardLevels.Length - 1);
		return fixedRewardLevels[level];
	}

}
