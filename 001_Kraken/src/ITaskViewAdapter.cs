/*
 * Adapter that feeds a task list row. It supplies title and asset names, state, a timer and time
 * spans, and progress against a bar maximum. It also gives fixed and leaderboard reward tiers and
 * the collectable level. Collect takes a reward animation driver and a cleanup callback, and
 * ProgressUpdated announces progress changes.
 */
using System;
using System.Collections.Generic;
using HutongGames.PlayMaker;

public interface ITaskViewAdapter
{
    event Action ProgressUpdated;

    void Collect(RewardBurstingCollectingAnimationControllerDriver rewardBurstingDriver, Action cleanupCallback);

    void ViewDetails();

    string GetThemeAssetName();

    string GetCharacterAssetName();

    string GetTitle();

    bool GetBadgeShown();

    AbstractTimerTracker GetTimer();

    TimeSpan GetTimeToStart();

    TimeSpan GetTimeToEnd();

    TimeSpan GetTimeToExpiry();

    TaskListItemState GetState();

    long GetProgressBarMax();

    List<TaskViewRewardTier> GetFixedRewardTiers();

    List<TaskViewRewardTier> GetLeaderboardRewardTier();

    long GetUserProgress();

    string GetUserLeaderboardRank();

    string GetUserLeaderboardTierAssetName();

    TaskViewRewardTier GetCollectableLevel();

    int GetNumCollectableLevels();
}
