/*
 * Converts a CompetitionReward into the flat tier record the task views read, keeping its level,
 * asset, rewards and threshold range and building a localized reward name from the tier's rank
 * name.
 */
using System.Collections.Generic;

public class TaskViewRewardTier {
	public enum ThresholdType {
		SCORE_ABSOLUTE = 1,
		RANK = 2
	}

	public int id;
	public string rewardName { get; private set; }
	public string assetName { get; private set;}
	public List<Reward> rewards;
	public ThresholdType thresholdType;
	public int thresholdMin;
	public int? thresholdMax;

	/// <summary>
	/// Score tiers read "{0} Complete!" and every other type reads "{0} Achieved!", filled with the
	/// rank name. The reward level becomes the id used for lookups by level. The enum cast carries
	/// the numeric value across, so members match only where both enums use the same numbers.
	/// </summary>
	public static TaskViewRewardTier CreateFromCompetitionReward(CompetitionReward competitionReward) {
        string calloutFormat;
        if(competitionReward.thresholdType == CompetitionRewardThresholdType.SCORE_ABSOLUTE) {
            calloutFormat = new LocalizedString("{0} Complete!");
        } else {
            calloutFormat = new LocalizedString("{0} Achieved!");
        }
		return new TaskViewRewardTier(
			competitionReward.level,
			competitionReward.properties.assetName,
			competitionReward.rewards,
			(ThresholdType)competitionReward.thresholdType,
			competitionReward.thresholdMin,
			competitionReward.thresholdMax,
            string.Format(calloutFormat, competitionReward.properties.rankName)
		);
	}

	public TaskViewRewardTier(int id, string assetName, List<Reward> rewards, ThresholdType thresholdType, int thresholdMin, int? thresholdMax, string rewardName){
		this.id = id;
		this.assetName = assetName;
		this.rewards = rewards;
		this.thresholdType = thresholdType;
		this.thresholdMin = thresholdMin;
		this.thresholdMax = thresholdMax;
		this.rewardName = rewardName;
	}

	
}
