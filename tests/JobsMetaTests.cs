using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// The meta jobs (quests, inventory, chests, store, settings, tutorial, feedback, account links)
/// through the game's own services and controllers against the server stand-in, from the start.
/// </summary>
[Collection("Engine")]
public class JobsMetaTests
{
    private static JObject City(GameSession session)
    {
        return session.Server.State.Accounts.Single().City;
    }

    private static float Gold()
    {
        return Singleton<ResourceStore>.Instance.serverResources[1].amount;
    }

    [Fact]
    public void CollectingACompletedFeatGrantsItsRewardAndMovesTheFeatToItsNextLevel()
    {
        using var session = new GameSession();
        session.BootToCity();
        QuestStore quests = Singleton<QuestStore>.Instance;
        CityQuest feat = quests.FindQuest<CityQuest>(1);
        Assert.True(feat.rewardsPending);
        float gold = Gold();

        QuestService.CollectQuest(new GameObject("TaskInfo"), feat, null);

        Assert.True(GameSession.RunUntil(() => quests.FindQuest<CityQuest>(1).visibleLevel == 2, 20));
        Assert.Equal(gold + 500, Gold());
        Assert.False(quests.FindQuest<CityQuest>(1).rewardsPending);
        Assert.Equal(2, City(session)["quests"]["city_quests"][0].Value<int>("level"));
    }

    [Fact]
    public void AStartedTimerQuestTakesASlotAndCannotBeCollectedBeforeItsTimeIsUp()
    {
        using var session = new GameSession();
        session.BootToCity();
        QuestStore quests = Singleton<QuestStore>.Instance;
        int jewels = Singleton<BankStore>.Instance.bankAccountAmounts[2];

        QuestService.StartQuest(new GameObject("TaskInfo"), quests.FindQuest<CityTimerQuest>(2));
        Assert.True(GameSession.RunUntil(() => quests.FindQuest<CityTimerQuest>(2).started, 20));
        Assert.Equal(0, quests.cityTimerQuestSlotsRemaining);
        Assert.False(quests.FindQuest<CityTimerQuest>(2).completed);

        bool refused = false;
        QuestService.CollectQuest(new GameObject("TaskInfo"), quests.FindQuest<CityTimerQuest>(2), null, null, (data, error) => refused = true);

        Assert.True(GameSession.RunUntil(() => refused, 20));
        Assert.NotNull(quests.FindQuest<CityTimerQuest>(2));
        Assert.Equal(jewels, Singleton<BankStore>.Instance.bankAccountAmounts[2]);
        Assert.Equal(1, City(session)["quests"]["city_timer_quests"].Count());
    }
}
