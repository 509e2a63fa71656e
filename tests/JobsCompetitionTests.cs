using System;
using System.Collections.Generic;
using System.Linq;
using GameServerStandIn;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// Competitions (timed events) through the game's own stores, managers and task view against the
/// server stand-in: the running event arrives with the poll, taps score in it, reached levels'
/// rewards are collected, leaderboards rank the players taking part.
/// </summary>
[Collection("Engine")]
public class JobsCompetitionTests
{
    /// <summary>The seed's harvest event (schedule 1): its first cycle's instance.</summary>
    private const int HARVEST = 100000;

    private static CompetitionStore Store
    {
        get { return Singleton<CompetitionStore>.Instance; }
    }

    private static UserCompetition Progress
    {
        get { return Store.competitionProgresses.GetValueOrNull(HARVEST); }
    }

    private static float Gold()
    {
        return Singleton<ResourceStore>.Instance.serverResources[1].amount;
    }

    /// <summary>Boots to the city with the running event and the player's place in it (the sign-in's game state, then the polls).</summary>
    private static GameSession BootWithTheEvent()
    {
        var session = new GameSession();
        session.BootToCity();
        Assert.True(GameSession.RunUntil(() => Store.competitionInstances.ContainsKey(HARVEST) && Progress != null, 20), string.Join("\n", session.ServerLog));
        return session;
    }

    /// <summary>Taps gold as the city does (2.5 a tap) and syncs; waits for the progress the answer carries.</summary>
    private static void TapGold(int taps, long score)
    {
        for (int tap = 0; tap < taps; tap++)
        {
            ResourceUpdateController.Instance.CreateResource(ResourceType.GOLD);
        }
        ResourceUpdateController.Instance.SyncCreatedResources();
        Assert.True(GameSession.RunUntil(() => Progress.score == score, 20));
    }

    [Fact]
    public void TapsScoreInTheRunningEventAndAReachedLevelsRewardIsCollected()
    {
        using GameSession session = BootWithTheEvent();
        CompetitionInstance harvest = Store.competitionInstances[HARVEST];
        Assert.True(harvest.visible && harvest.started && !harvest.ended);
        Assert.True(harvest.competition.isResourceCreationCompetition);
        Assert.Equal(0, Progress.score);

        TapGold(4, 10);

        Assert.Equal(new[] { 1 }, Progress.uncollectedLevels);
        Assert.Equal(1, Progress.rank);
        var task = new CompetitionTaskViewAdapter(harvest, Progress);
        Assert.Equal(TaskListItemState.COLLECTABLE, task.GetState());
        float gold = Gold();
        RewardCollectingPacket collected = null;

        // The card collects its lowest reached level (the game screen then bursts the rewards).
        CompetitionManager.CollectRewards(HARVEST, Progress.participantId.Value, task.GetCollectableLevel().id, data => collected = data);

        Assert.True(GameSession.RunUntil(() => collected != null && Progress.levelsCollected.Contains(1), 20));
        Assert.Equal(new Reward(Reward.Type.RESOURCE, 1, 500), collected.collectedRewards.Single());
        Assert.Equal(gold + 500, Gold());
        Assert.Empty(Progress.uncollectedLevels);
        Assert.Equal(new[] { 1 }, session.Server.State.Accounts.Single().City["competition_progresses"][HARVEST.ToString()]["levels_collected"].Values<int>());
        Assert.Empty(session.LoggedExceptions);
    }

    private static Reply Dispatch(GameSession session, Account account, string path, params (string key, string value)[] fields)
    {
        var form = fields.ToDictionary(f => f.key, f => new List<string> { f.value });
        return session.Server.Dispatch(new Request(path, form, account));
    }

    [Fact]
    public void ALevelNotReachedIsRefusedAndTheLeaderboardRanksTheParticipantsByScore()
    {
        using GameSession session = BootWithTheEvent();
        TapGold(4, 10);
        int participant = Progress.participantId.Value;
        float gold = Gold();
        string refusal = null;

        CompetitionManager.CollectRewards(HARVEST, participant, 2, data => { }, (data, message) => refusal = message);

        Assert.True(GameSession.RunUntil(() => refusal != null, 20));
        Assert.Equal("You have not reached this reward yet.", refusal);
        Assert.Equal(new[] { 1 }, Progress.uncollectedLevels);
        Assert.Empty(Progress.levelsCollected);
        Assert.Equal(gold, Gold());

        // A rival joins with a poll and taps more gold; the own player drops to second place.
        Account rival = session.Server.State.CreateAccount("Rival");
        Assert.Equal(200, Dispatch(session, rival, "game/poll/competitions/").Status);
        Assert.Equal(200, Dispatch(session, rival, "game/resource/create_resources/", ("total_taps", "8"), ("creations_by_type", "{\"1\": 20}")).Status);
        CompetitionLeaderboard board = null;

        CompetitionManager.GetLeaderboard(HARVEST, Progress.classId, Progress.divisionId, CompetitionManager.DEFAULT_LEADERBOARD_TYPE, response => board = response.response);

        Assert.True(GameSession.RunUntil(() => board != null, 20));
        Assert.Equal(new[] { "Rival", session.Server.State.Accounts.First().Username }, board.leaderboard.Select(i => i.participantName));
        Assert.Equal(new long[] { 20, 10 }, board.leaderboard.Select(i => i.score));
        Assert.Equal(new[] { 1, 2 }, board.leaderboard.Select(i => i.rank));
        Assert.Equal(new bool?[] { false, true }, board.leaderboard.Select(i => i.isOwnParticipant));
        PollManager.PollCompetitions();
        Assert.True(GameSession.RunUntil(() => Progress.rank == 2, 20));
        CompetitionParticipantContributionLeaderboard contributions = null;

        CompetitionManager.GetParticipantContributions(HARVEST, participant, CompetitionManager.PARTICIPANT_CONTRIBUTION_SCOPE_USER, response => contributions = response);

        Assert.True(GameSession.RunUntil(() => contributions != null, 20));
        Assert.Equal(10, contributions.leaderboard.Single().amount);
        Assert.True(contributions.leaderboard.Single().isOwnContribution);
    }

    /// <summary>Moves the server's competition cycles back, as if the given seconds had passed since they began.</summary>
    private static void Elapse(GameSession session, int seconds)
    {
        lock (session.Server.State)
        {
            JObject competitions = (JObject)session.Server.State.Shared["competitions"];
            competitions["epoch"] = competitions.Value<int>("epoch") - seconds;
        }
    }

    [Fact]
    public void RankRewardsComeWhenTheProgressionEndsAndTheNextCycleReplacesTheEvent()
    {
        using GameSession session = BootWithTheEvent();
        TapGold(4, 10);
        Assert.Equal(new[] { 1 }, Progress.uncollectedLevels);

        // Past the progression (22 hours of the day's cycle): the best ranked may collect the champion's tier.
        Elapse(session, 80000);
        PollManager.PollCompetitions();
        Assert.True(GameSession.RunUntil(() => Progress.uncollectedLevels.Contains(11), 20));
        Assert.Equal(new[] { 1, 11 }, Progress.uncollectedLevels);
        int jewels = Singleton<BankStore>.Instance.bankAccountAmounts[(int)BankAccountType.POINTS];
        RewardCollectingPacket collected = null;

        CompetitionManager.CollectRewards(HARVEST, Progress.participantId.Value, 11, data => collected = data);

        Assert.True(GameSession.RunUntil(() => collected != null && Progress.levelsCollected.Contains(11), 20));
        Assert.Equal(jewels + 100, Singleton<BankStore>.Instance.bankAccountAmounts[(int)BankAccountType.POINTS]);
        // Taps after the progression count for nothing.
        ResourceUpdateController.Instance.CreateResource(ResourceType.GOLD);
        ResourceUpdateController.Instance.SyncCreatedResources();
        Assert.True(GameSession.RunUntil(() => ResourceStore.Instance.modifiedResourceAmounts[1] == 0f, 20));
        Assert.Equal(10, Progress.score);

        // The next day's cycle: the client's instance is over and the next one takes its place.
        Elapse(session, 86400 - 80000);
        PollManager.PollCompetitions();
        Assert.True(GameSession.RunUntil(() => Store.competitionInstances.ContainsKey(HARVEST + 1) && !Store.competitionInstances.ContainsKey(HARVEST), 20));
        Assert.Null(Progress);
        Assert.True(GameSession.RunUntil(() => Store.competitionProgresses.ContainsKey(HARVEST + 1), 20));
        Assert.Equal(0, Store.competitionProgresses[HARVEST + 1].score);
    }
}
