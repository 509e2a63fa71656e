using System.Collections.Generic;

/// <summary>
/// The rewards that a user will receive separated by different
/// levels/ambits.
/// </summary>
public class CompetitionReward
{
    /// <summary>
    /// Tiers are looked up by classId and then by level in CompetitionInstance.
    /// </summary>
    public int classId;
    public int level;
    public CompetitionRewardThresholdType thresholdType;
    /// <summary>
    /// For SCORE_ABSOLUTE tiers this is a minimum score; for RANK tiers it is used as a rank bound.
    /// </summary>
    public int thresholdMin;
    /// <summary>
    /// Null means the tier has no upper bound.
    /// </summary>
    public int? thresholdMax;
    public CompetitionRewardCollectableMode collectableMode;
    public CompetitionRewardProperties properties;
    public List<Reward> rewards;

    public class CompetitionRewardProperties
    {
        public string rankName; // Used for leaderboard rank based rewards

        // Asset name, e.g. a token ID for token rewards (level-based rewards)
        // or a mission name for leaderboard-based rewards.
        public string assetName;
    }
}
