using System;
using System.Collections.Generic;

/// <summary>
/// Description of a potential competition instance.
/// A CompetitionInstance is a recurrent event period defined by a CompetitionSchedule and
/// a Competition, but since it doesn't store any user-specific information, it's only a
/// potential for user information.
/// </summary>
public class CompetitionInstance
{
    /// <summary>
    /// Identity of the instance; Equals and GetHashCode compare only this value, so two instances
    /// with different dates but the same ID count as equal.
    /// </summary>
    public int instanceId;

    public CompetitionSchedule schedule;
    public Competition competition;

    /// <summary>
    /// Dates are integer timestamps passed to BaseUtility.TimestampToDateTime; a null end date
    /// means the phase has no end.
    /// </summary>
    public int visibleStartDate;
    public Nullable<int> visibleEndDate;
    public int progressionStartDate;
    public Nullable<int> progressionEndDate;
    public Nullable<int> rewardStartDate;
    public Nullable<int> rewardEndDate;
    public Nullable<int> cooldownEndDate;

    public int lastUpdatedDate;

    /// <summary>
    /// Local timestamp for when the model was last taken from server.
    /// E.g. used to determine when competition starts/ends.
    /// </summary>
    public DateTime modelUpdateTime;

    public CompetitionInstance()
    {
        // Captured at construction, so the "was...OnLastUpdate" properties compare against the
        // time the model was built rather than the current server time.
        this.modelUpdateTime = Singleton<TimeSyncStore>.Instance.CurrentServerTimeThreadSafe;
    }

    /// <summary>
    /// Signals whether the competition event is visible.
    /// </summary>
    public bool visible
    {
        get
        {
            TimeSyncStore timeSyncStore = Singleton<TimeSyncStore>.Instance;
            DateTime currentTime = timeSyncStore.CurrentServerTime;

            DateTime begin = BaseUtility.TimestampToDateTime(this.visibleStartDate);
            // With no visible end date the event stays visible forever once the start is reached.
            if (!this.visibleEndDate.HasValue)
            {
                return currentTime >= begin;
            }
            else
            {
                DateTime end = BaseUtility.TimestampToDateTime(this.visibleEndDate.Value);
                // Both bounds are inclusive, so the event is still visible at exactly the end
                // timestamp.
                return currentTime >= begin && currentTime <= end;
            }
        }
    }

    /// <summary>
    /// Time left until the start of the competition event.
    /// </summary>
    /// <returns>Time left until competition start</returns>
    public TimeSpan timeToStart()
    {
        TimeSyncStore timeSyncStore = Singleton<TimeSyncStore>.Instance;
        return timeSyncStore.TimeRemained(this.progressionStartDate);
    }

    /// <summary>
    /// Time left until the end of the competition event.
    /// </summary>
    /// <returns>Time left until competition end.</returns>
    public TimeSpan timeToEnd()
    {
        if (!this.progressionEndDate.HasValue)
        {
            // Endless competitions report TimeSpan.MaxValue; callers must not add to this value or
            // it will overflow.
            return TimeSpan.MaxValue;
        }

        TimeSyncStore timeSyncStore = Singleton<TimeSyncStore>.Instance;
        return timeSyncStore.TimeRemained(this.progressionEndDate.Value);
    }

    /// <summary>
    /// Time left until expiration of the competition (awarding).
    /// </summary>
    /// <returns>Time left until competition expiration.</returns>
    public TimeSpan timeToExpire()
    {
        if (!this.rewardEndDate.HasValue)
        {
            // With no reward end date the competition never expires, so TimeSpan.MaxValue is
            // returned.
            return TimeSpan.MaxValue;
        }

        TimeSyncStore timeSyncStore = Singleton<TimeSyncStore>.Instance;
        return timeSyncStore.TimeRemained(this.rewardEndDate.Value);
    }

    /// <summary>
    /// Signals whether the competition schedule has already started
    /// and users can compete.
    /// </summary>
    public bool started
    {
        get
        {
            TimeSyncStore timeSyncStore = Singleton<TimeSyncStore>.Instance;
            DateTime currentTime = timeSyncStore.CurrentServerTime;

            DateTime progressionStart = BaseUtility.TimestampToDateTime(this.progressionStartDate);
            return currentTime >= progressionStart;
        }
    }

    /// <summary>
    /// Checks if the competition has already ended (so users can no longer progress).
    /// </summary>
    public bool ended
    {
        get
        {
            if (!this.progressionEndDate.HasValue)
            {
                // Without a progression end date the competition can never end.
                return false;
            }

            TimeSyncStore timeSyncStore = Singleton<TimeSyncStore>.Instance;
            DateTime currentTime = timeSyncStore.CurrentServerTime;

            DateTime progressionEnd = BaseUtility.TimestampToDateTime(this.progressionEndDate.Value);
            return currentTime >= progressionEnd;
        }
    }

    /// <summary>
    /// Signals whether the competition has no progression end date,
    /// meaning it has no constraints regarding how long it lasts.
    /// </summary>
    public bool endless
    {
        get
        {
            return !this.progressionEndDate.HasValue;
        }
    }

    /// <summary>
    /// When the model was updated from the server, checks if the competition
    /// had started.
    /// </summary>
    public bool wasStartedOnLastUpdate
    {
        get
        {
            DateTime progressionStart = BaseUtility.TimestampToDateTime(this.progressionStartDate);
            // Uses the snapshot time rather than the live server time, so the result does not
            // change until the model is reloaded.
            return this.modelUpdateTime >= progressionStart;
        }
    }

    /// <summary>
    /// Signals whether the competition has been completed, so no further progression is
    /// possible for users. It doesn't indicate whether awarding has already taken place.
    /// </summary>
    public bool completed
    {
        get
        {
            // Same rule as ended: an endless competition is never completed.
            if (!this.progressionEndDate.HasValue)
            {
                return false;
            }

            TimeSyncStore timeSyncStore = Singleton<TimeSyncStore>.Instance;
            DateTime currentTime = timeSyncStore.CurrentServerTime;

            DateTime progressionEnd = BaseUtility.TimestampToDateTime(this.progressionEndDate.Value);
            return currentTime >= progressionEnd;
        }
    }

    /// <summary>
    /// Returns whether the competition was completed the last time
    /// the model was updated from the server.
    /// </summary>
    public bool wasCompletedOnLastUpdate
    {
        get
        {
            if (!this.progressionEndDate.HasValue)
            {
                return false;
            }

            DateTime progressionEnd = BaseUtility.TimestampToDateTime(this.progressionEndDate.Value);
            return this.modelUpdateTime >= progressionEnd;
        }
    }

    /// <summary>
    /// Signals whether the competition is finished and no longer awarding rewards.
    /// </summary>
    public bool expired
    {
        get
        {
            if (!this.rewardEndDate.HasValue)
            {
                return false;
            }

            DateTime currentTime = Singleton<TimeSyncStore>.Instance.CurrentServerTime;

            DateTime rewardEnd = BaseUtility.TimestampToDateTime(this.rewardEndDate.Value);
            return currentTime >= rewardEnd;
        }
    }

    /// <summary>
    /// Returns whether the competition was expired on last update
    /// from the server.
    /// </summary>
    public bool wasExpiredOnLastUpdate
    {
        get
        {
            if (!this.rewardEndDate.HasValue)
            {
                return false;
            }

            DateTime rewardEnd = BaseUtility.TimestampToDateTime(this.rewardEndDate.Value);
            return this.modelUpdateTime >= rewardEnd;
        }
    }

    /// <summary>
    /// The instance itself is not used; the answer depends only on the user's uncollected levels,
    /// which must not be null.
    /// </summary>
    public bool HasRewardsPending(UserCompetition userCompetition)
    {
        return userCompetition.uncollectedLevels.Count > 0;
    }

    /// <summary>
    /// Returns a breakdown of the reward tiers.
    /// Score based tiers are returned and leaderboard rank based
    /// tiers are returned seperately, sorted by their ranking.
    /// </summary>
    public void GetCompetitionRewardTiers(UserCompetition progress,
        out int maxFixedTierScore,
        List<CompetitionReward> fixedTiers,
        List<CompetitionReward> leaderboardTiers)
    {
        // The output lists are cleared first, so callers can reuse the same lists across calls.
        fixedTiers.Clear();
        leaderboardTiers.Clear();
        maxFixedTierScore = 0;

        // Fetch competition reward tiers and sort them per category
        if (this.competition.rewards.ContainsKey(progress.classId))
        {
            foreach (CompetitionReward reward in this.competition.rewards[progress.classId])
            {
                switch (reward.thresholdType)
                {
                    case CompetitionRewardThresholdType.SCORE_ABSOLUTE:
                        fixedTiers.Add(reward);
                        // Tracks the highest score threshold; for example, tiers at 100, 500 and
                        // 250 give 500.
                        if (reward.thresholdMin > maxFixedTierScore)
                        {
                            maxFixedTierScore = reward.thresholdMin;
                        }
                        break;
                    // Threshold types other than SCORE_ABSOLUTE and RANK are dropped from both
                    // lists.
                    case CompetitionRewardThresholdType.RANK:
                        leaderboardTiers.Add(reward);
                        break;
                }
            }
        }

        // Sort reward tiers (score-based ascending, rank-based descending)
        fixedTiers.Sort((x, y) => x.thresholdMin.CompareTo(y.thresholdMin));
        // Rank tiers are ordered by descending thresholdMin, so for example ranks 50, 10 and 1
        // come out in that order.
        leaderboardTiers.Sort((x, y) => y.thresholdMin.CompareTo(x.thresholdMin));
    }

    public CompetitionReward GetCompetitionReward(int classId, int level)
    {
        List<CompetitionReward> rewardTiers;
        // Returns the first tier with a matching level, or null if the class or the level is
        // missing.
        if (this.competition.rewards.TryGetValue(classId, out rewardTiers))
        {
            foreach (CompetitionReward reward in rewardTiers)
            {
                if (reward.level == level)
                {
                    return reward;
                }
            }
        }

        return null;
    }

    public override bool Equals(object obj)
    {
        CompetitionInstance other = obj as CompetitionInstance;
        if (other == null)
        {
            return false;
        }

        return other.instanceId == this.instanceId;
    }

    public override int GetHashCode()
    {
        // Kept consistent with Equals, which compares only instanceId.
        return this.instanceId;
    }
}
