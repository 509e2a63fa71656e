/*
 * Adapts a competition instance and the user's progress on it to the ITaskViewAdapter interface
 * that task list cards read from. The constructor splits the competition's reward tiers into fixed
 * score tiers and leaderboard rank tiers, converts each one to a TaskViewRewardTier and indexes
 * them by level id. UpdateProgress then matches the user's rank to a leaderboard tier and raises
 * ProgressUpdated so subscribed views redraw. GetState picks the card state from the instance
 * flags and the progress. Collect claims the lowest uncollected level, then runs the animation and
 * the caller's cleanup.
 */
using System;
using System.Collections.Generic;
using JALMELIO.Extension;
using Newtonsoft.Json.Linq;
using UnityEngine;

public class CompetitionTaskViewAdapter : ITaskViewAdapter {
	private CompetitionInstance instance;
	private UserCompetition progress;

	private int maxFixedTierScore;
	private string userLeaderboardRewardTierAsset;

	private List<TaskViewRewardTier> fixedRewardTiers = new List<TaskViewRewardTier>();
	private List<TaskViewRewardTier> leaderboardRewardTiers = new List<TaskViewRewardTier>();

	/// <summary>
	/// Holds tiers from both lists keyed by level id; if an id appears in both lists, the
	/// leaderboard tier wins because it is added last.
	/// </summary>
	private Dictionary<int, TaskViewRewardTier> rewardTiersById = new Dictionary<int, TaskViewRewardTier>();

	public CompetitionTaskViewAdapter(CompetitionInstance instance, UserCompetition progress) {
		this.instance = instance;
		this.progress = progress;
		// With null progress the tier lists stay empty, so the UpdateProgress call below loops
		// over nothing and only raises ProgressUpdated.
		if (progress != null) {
			List<CompetitionReward> fixedTierRewards = new List<CompetitionReward>();
			List<CompetitionReward> leaderboardRewards = new List<CompetitionReward>();

			instance.GetCompetitionRewardTiers(
				progress,
				out this.maxFixedTierScore,
				fixedTierRewards,
				leaderboardRewards
			);

			this.fixedRewardTiers.Clear();
			this.leaderboardRewardTiers.Clear();
			this.rewardTiersById.Clear();

			foreach (CompetitionReward competitionReward in fixedTierRewards) {
				TaskViewRewardTier rewardTier = TaskViewRewardTier.CreateFromCompetitionReward(competitionReward);
				this.fixedRewardTiers.Add(rewardTier);
				this.rewardTiersById[rewardTier.id] = rewardTier;
			}

			foreach (CompetitionReward competitionReward in leaderboardRewards) {
				TaskViewRewardTier rewardTier = TaskViewRewardTier.CreateFromCompetitionReward(competitionReward);
				this.leaderboardRewardTiers.Add(rewardTier);
				this.rewardTiersById[rewardTier.id] = rewardTier;
			}
		}
		this.UpdateProgress(progress);
	}


	public event Action ProgressUpdated;

	/// <summary>
	/// Replaces the stored progress and recomputes the matched leaderboard tier. The first tier in
	/// list order whose range holds the rank wins, and a null thresholdMax means there is no upper
	/// bound. For example, a tier from 1 to 10 matches rank 4, and a tier from 11 with no max
	/// matches rank 500. A null rank leaves the asset name null.
	/// </summary>
	public void UpdateProgress(UserCompetition data) {
		this.progress = data;

		this.userLeaderboardRewardTierAsset = null;
		foreach (TaskViewRewardTier tier in this.leaderboardRewardTiers) {
			if (this.progress.rank != null &&
				tier.thresholdMin <= this.progress.rank &&
				(tier.thresholdMax == null || (tier.thresholdMax >= this.progress.rank))
			) {
				this.userLeaderboardRewardTierAsset = tier.assetName;
				break;
			}
		}

		if(this.ProgressUpdated != null){
			this.ProgressUpdated();
		}
	}

	public string GetThemeAssetName() {
		return this.instance.competition.properties.themeAsset;
	}

	public string GetCharacterAssetName() {
		return this.instance.competition.properties.questGiverAsset;
	}

	public string GetTitle() {
		return this.instance.competition.title;
	}

	public bool GetBadgeShown() {
        return this.progress != null && this.progress.HasRewardsPending();
	}

	public AbstractTimerTracker GetTimer() {
		TimerTrackingController timerController = SingletonBehaviour<TimerTrackingController>.Instance;
		return timerController.GetTracker(TimerType.COMPETITION, this.instance.instanceId);
	}

	public TimeSpan GetTimeToStart() {
		return this.instance.timeToStart();
	}

	public TimeSpan GetTimeToEnd() {
		return this.instance.timeToEnd();
	}

    public TimeSpan GetTimeToExpiry() {
        return this.instance.timeToExpire();
    }

	/// <summary>
	/// Checks run in priority order. An unstarted instance is always UNSTARTED, and missing or
	/// LOCKED progress on an uncompleted instance gives a locked state. Pending rewards are checked
	/// before the ended flag, so an ended competition with unclaimed rewards still shows as
	/// COLLECTABLE.
	/// </summary>
	public TaskListItemState GetState() {
		if (!this.instance.started) {
			return TaskListItemState.UNSTARTED;
		}
		if (!this.instance.completed && (this.progress == null || this.progress.state == UserCompetition.State.LOCKED)) {
			if (this.instance.competition.isGroupCompetition) {
				return TaskListItemState.LOCKED_JOIN_CLAN;
			} else {
				return TaskListItemState.LOCKED;
			}
		} else if (this.progress != null && this.progress.HasRewardsPending()) {
			return TaskListItemState.COLLECTABLE;
		} else if (this.instance.ended) {
			return TaskListItemState.FINISHED;
		} else if (this.progress != null && this.progress.progress.rank != null) {
			return TaskListItemState.ONGOING_LEADERBOARD;
		} else {
			return TaskListItemState.ONGOING;
		}
	}

	/// <summary>
	/// Gets the maximum possible score in the fixed tier progress bar.
	/// </summary>
	public long GetProgressBarMax() {
		return this.maxFixedTierScore;
	}

	public List<TaskViewRewardTier> GetFixedRewardTiers() {
		return this.fixedRewardTiers;
	}

	public List<TaskViewRewardTier> GetLeaderboardRewardTier() {
		return this.leaderboardRewardTiers;
	}

	/// <summary>
	/// Gets current user score.
	/// </summary>
	public long GetUserProgress() {
		// Dereferences progress, so it is only valid once progress has been set.
		return this.progress.score;
	}

	/// <summary>
	/// Gets the asset name of the leaderboard reward tier the user's rank falls into, or null if there is none.
	/// </summary>
	public string GetUserLeaderboardTierAssetName() {
        return this.userLeaderboardRewardTierAsset;
	}

	public string GetUserLeaderboardRank() {
		// A null rank is shown as rank 0.
		return string.Format(new LocalizedString("Rank {0}"), this.progress.rank ?? 0);
	}

	/// <summary>
	/// Gets the reward tier of the lowest uncollected level, or null if no rewards are pending.
	/// </summary>
	public TaskViewRewardTier GetCollectableLevel() {
        if(this.progress != null && this.progress.HasRewardsPending()) {
            return this.rewardTiersById.GetValueOrNull(this.progress.uncollectedLevels[0]); // Use the lowest level to get rewards from
        } else {
            return null;
        }
	}

    public int GetNumCollectableLevels() {
        if(this.progress != null && this.progress.HasRewardsPending()) {
            return this.progress.uncollectedLevels.Count;
        } else {
            return 0;
        }
    }

	/// <summary>
	/// Needs pending rewards and a participant id, because GetCollectableLevel returns null
	/// otherwise and participantId.Value throws on a null id. On success the collect sound plays
	/// and the burst animation runs, with cleanupCallback firing when it ends, or at once if there
	/// is no packet or driver; ProgressUpdated is raised afterwards. On failure competitions are
	/// polled again before cleanupCallback runs, so the caller's cleanup runs in both outcomes.
	/// </summary>
	public void Collect(RewardBurstingCollectingAnimationControllerDriver rewardBurstingDriver, Action cleanupCallback) {
		GameObject animationElement = rewardBurstingDriver.gameObject;
		ActivityIndicatorController.StartActivityIndicator(animationElement, true);

		CompetitionManager.CollectRewards(
			competitionInstanceId: this.instance.instanceId,
            participantId: progress.participantId.Value,
			level: this.GetCollectableLevel().id,
			success: KrakenUtility.GetDefaultSuccessCallback(
				feedbackObject: animationElement,
				callback: delegate(RewardCollectingPacket data){
					AudioController.Instance.PlayInterfaceCityCollect();
					if(data != null && rewardBurstingDriver != null){
						rewardBurstingDriver.PlayBurstingCollectingAnimation(
                            data.collectedRewards,
							false,
							delegate{
								cleanupCallback();
							}
						);
					} else {
						cleanupCallback();
					}

					if(this.ProgressUpdated != null){
						this.ProgressUpdated();
					}
				}
			),
			failure: KrakenUtility.GetDefaultFailureCallback(
				feedbackObject: animationElement,
				callback: delegate(JObject data, string message) {
                    PollManager.PollCompetitions(failure: KrakenUtility.GetDefaultFailureCallback());
                    cleanupCallback();
				},
				toastPreset: null,
				isCancellable: false
			),
			isSilentConnection: true
		);
	}

	public void ViewDetails() {
		AudioController.Instance.PlayInterfaceTasksViewDetailsButton();
		KrakenScreenController.Instance.ShowDialog<CompetitionDetailDialogController>(this.instance.instanceId);
	}
}
