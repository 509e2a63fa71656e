using System;
using System.Collections.Generic;
using System.Linq;
using GameServerStandIn;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// The city's jobs through the game's own services against the server stand-in: buildings,
/// land clearing, resources, troops, research and speedups.
/// </summary>
[Collection("Engine")]
public class JobsCityTests : IDisposable
{
    private readonly GameSession session = new GameSession();

    public JobsCityTests()
    {
        session.BootToCity();
        FillNotificationStrings();
    }

    /// <summary>
    /// The notification strings asset holds one definition per toast and local notification kind
    /// (the enum's name as its placeholder text until real text is set); its content is not in the
    /// tree, so the blank asset the strings bundle gives gets those entries here.
    /// </summary>
    private static void FillNotificationStrings()
    {
        NotificationStringContainer strings = AssetStore.Instance.GetNotificationStrings(new object());
        strings.toastNotifications = Enum.GetValues(typeof(ToastType)).Cast<ToastType>().Distinct().Select(t => new ToastNotificationDefinition(t)
        {
            singular = new NotificationText(t.ToString(), string.Empty),
            plural = new NotificationText(t.ToString(), string.Empty),
            stack = new NotificationText(t.ToString(), string.Empty),
        }).ToArray();
        strings.localNotifications = Enum.GetValues(typeof(LocalNotificationType)).Cast<LocalNotificationType>().Distinct().Select(t => new LocalNotificationDefinition(t)).ToArray();
        strings.ReconstructDictionaries();
    }

    public void Dispose()
    {
        session.Dispose();
    }

    private Account Player
    {
        get { return session.Server.State.Accounts.First(a => a.UserId == UserStore.Instance.gameUser.userId); }
    }

    private JObject City
    {
        get { return Player.City; }
    }

    private double ServerAmount(int resource)
    {
        lock (session.Server.State)
        {
            return City["resources"][resource.ToString()].Value<double>("amount");
        }
    }

    private static GameObject Caller()
    {
        return new GameObject("requesting controller");
    }

    [Fact]
    public void UpgradingAFarmStartsItsConstructionAndTheSpeedupFinishesIt()
    {
        double gold = ServerAmount(1);

        LandService.ConstructionUpgrade(Caller(), 2);

        Assert.True(GameSession.RunUntil(() => LandStore.Instance.lands[2].construction != null, 20), session.Trace);
        Assert.Equal(2, LandStore.Instance.lands[2].construction.level);
        Assert.Equal(gold - 300, ServerAmount(1), 0);
        Assert.Equal(2, LandStore.Instance.GetConstructionLandID());

        var tracker = (ConstructionTimerTracker)TimerTrackingController.Instance.GetTracker(TimerType.CONSTRUCTION, 2);
        LandService.ConstructionSpeedup(Caller(), tracker);

        Assert.True(GameSession.RunUntil(() => LandStore.Instance.lands[2].construction == null, 20), session.Trace);
        Assert.Equal(2, LandStore.Instance.lands[2].userBuilding.level);
        Assert.Equal(2, RequirementStore.Instance.userRequirements[2002].level);
        Assert.True(BankStore.Instance.bankAccountAmounts[(int)BankAccountType.POINTS] < 100);
    }

    [Fact]
    public void TapsOnTheCityAddTheirResourcesWhenTheySync()
    {
        double gold = ServerAmount(1);

        // Each tap makes the town hall's res1_per_tap (2.5 gold); the sync sends what the taps made.
        for (int tap = 0; tap < 4; tap++)
        {
            ResourceUpdateController.Instance.CreateResource(ResourceType.GOLD);
        }
        Assert.Equal(10f, ResourceStore.Instance.modifiedResourceAmounts[1]);
        ResourceUpdateController.Instance.SyncCreatedResources();

        Assert.True(GameSession.RunUntil(() => ResourceStore.Instance.modifiedResourceAmounts[1] == 0f, 20), session.Trace);
        Assert.Equal(gold + 10, ServerAmount(1), 0);
        Assert.True(GameSession.RunUntil(() => ResourceStore.Instance.serverResources[1].amount >= gold + 10, 5), session.Trace);
    }

    [Fact]
    public void TheServerCreditsNoMoreThanTheTapsCanMake()
    {
        double gold = ServerAmount(1);
        bool answered = false;

        ResourceManager.CreateResource(2, new Dictionary<int, float> { { 1, 1000f } }, data => answered = true);

        Assert.True(GameSession.RunUntil(() => answered, 20), session.Trace);
        Assert.Equal(gold + 5, ServerAmount(1), 0);
    }

    [Fact]
    public void TrainingTroopsTakesTheirCostAndTheSpeedupAddsThemToTheCity()
    {
        Troop spearman = TechTreeStore.Instance.techTree.troops[5001];
        double gold = ServerAmount(1);

        TroopService.TrainTroops(Caller(), spearman, 5);

        Assert.True(GameSession.RunUntil(() => TroopStore.Instance.troopTrainings.ContainsKey(5001), 20), session.Trace);
        Assert.Equal(5, TroopStore.Instance.troopTrainings[5001].amount);
        Assert.Equal(gold - 50, ServerAmount(1), 0);

        var tracker = (TrainingTimerTracker)TimerTrackingController.Instance.GetTracker(TimerType.TRAINING, 5001);
        TroopService.TrainingSpeedup(Caller(), tracker);

        Assert.True(GameSession.RunUntil(() => TroopStore.Instance.troopTrainings.Count == 0, 20), session.Trace);
        Assert.True(GameSession.RunUntil(() => TroopStore.Instance.cityTroops[5001] == 125UL, 5), session.Trace);
    }

    [Fact]
    public void TrainingMoreThanTheTrainingCapIsRefusedAndNothingTrains()
    {
        Troop spearman = TechTreeStore.Instance.techTree.troops[5001];
        double gold = ServerAmount(1);
        string failure = null;

        TroopService.TrainTroops(Caller(), spearman, 50, null, (data, message) => failure = message);

        Assert.True(GameSession.RunUntil(() => failure != null, 20), session.Trace);
        Assert.Empty(TroopStore.Instance.troopTrainings);
        Assert.Equal(gold, ServerAmount(1), 0);
        Assert.Equal(120UL, TroopStore.Instance.cityTroops[5001]);
    }

    [Fact]
    public void ResearchStartsForItsCostAndTheSpeedupRaisesItsLevelAndItsBonus()
    {
        double gold = ServerAmount(1);

        ResearchService.ResearchStart(Caller(), 3002, 1);

        Assert.True(GameSession.RunUntil(() => RequirementStore.Instance.researches.ContainsKey(3002), 20), session.Trace);
        Assert.Equal(gold - 150, ServerAmount(1), 0);

        var tracker = (ResearchTimerTracker)TimerTrackingController.Instance.GetTracker(TimerType.RESEARCH, 3002);
        ResearchService.ResearchSpeedup(Caller(), tracker);

        Assert.True(GameSession.RunUntil(() => RequirementStore.Instance.userRequirements.ContainsKey(3002), 20), session.Trace);
        Assert.Equal(1, RequirementStore.Instance.userRequirements[3002].level);
        Assert.Empty(RequirementStore.Instance.researches);
        // Agriculture's 5% food bonus on the farm's 600 a second.
        Assert.Equal(630f, ResourceStore.Instance.serverResources[2].rate);
    }

    [Fact]
    public void ClearingLandThenCollectingItsDropsMakesItBuildable()
    {
        LandService.ExplorationStart(Caller(), 6);

        Assert.True(GameSession.RunUntil(() => LandStore.Instance.userExplorations.ContainsKey(6), 20), session.Trace);
        Assert.Equal(70L, BankStore.Instance.bankAccountAmounts[(int)BankAccountType.POINTS]);

        var tracker = (ExplorationTimerTracker)TimerTrackingController.Instance.GetTracker(TimerType.EXPLORATION, 6);
        LandService.ExplorationSpeedup(Caller(), tracker);

        Assert.True(GameSession.RunUntil(() => LandStore.Instance.userLandStates[6].state == LandState.COLLECTABLE, 20), session.Trace);
        Assert.Equal(LandState.UNEXPLORED, LandStore.Instance.userLandStates[7].state);
        double gold = ServerAmount(1);

        LandService.ExplorationRewardCollect(Caller(), 6);

        Assert.True(GameSession.RunUntil(() => LandStore.Instance.userLandStates[6].state == LandState.UNBUILT, 20), session.Trace);
        Assert.Equal(gold + 300, ServerAmount(1), 0);
        Assert.True(LandService.ConstructionAvailableByLand(6));
    }

    [Fact]
    public void HealingTheInjuredTakesItsCostAndTheSpeedupReturnsThemToTheCity()
    {
        double gold = ServerAmount(1);
        Assert.Equal(20UL, TroopStore.Instance.cityInjuredTroops[5001]);

        TroopService.HealTroops(Caller());

        Assert.True(GameSession.RunUntil(() => TroopStore.Instance.troopHealings.Count == 1, 20), session.Trace);
        Assert.Equal(gold - 100, ServerAmount(1), 0);

        var tracker = (HealingTimerTracker)TimerTrackingController.Instance.GetTracker(TimerType.HEALING, 5001);
        TroopService.HealingSpeedup(Caller(), tracker);

        Assert.True(GameSession.RunUntil(() => TroopStore.Instance.troopHealings.Count == 0, 20), session.Trace);
        Assert.True(GameSession.RunUntil(() => TroopStore.Instance.cityTroops[5001] == 140UL, 5), session.Trace);
        Assert.False(TroopStore.Instance.cityInjuredTroops.ContainsKey(5001));
    }

    [Fact]
    public void HealingWithEnergyIsRefusedWithoutEnergyAndCostsNothing()
    {
        double gold = ServerAmount(1);
        string failure = null;

        TroopService.HealTroops(Caller(), null, 0, true, null, (data, message) => failure = message);

        Assert.True(GameSession.RunUntil(() => failure != null, 20), session.Trace);
        Assert.Empty(TroopStore.Instance.troopHealings);
        Assert.Equal(20UL, TroopStore.Instance.cityInjuredTroops[5001]);
        Assert.Equal(gold, ServerAmount(1), 0);
    }

    [Fact]
    public void TheWorldMapButtonGoesToTheRealmAndBackToTheCity()
    {
        NavigationController navigation = NavigationController.Instance;
        // The first trip to the city ends when its transition overlay has faded.
        Assert.True(GameSession.RunUntil(() => !navigation.inTransition, 20), session.Trace);

        navigation.NavigateToRealm();

        Assert.True(GameSession.RunUntil(() => navigation.currentState == NavigationController.NavigationState.IN_REALM && !navigation.inTransition, 30), session.Trace);
        Assert.True(UnityEngine.SceneManagement.SceneManager.GetSceneByName("Realm").isLoaded);
        // The realm shows the sites in view: the player's own city, with its badge.
        Site own = RealmStore.Instance.UserCitySite;
        SiteController city = null;
        Assert.True(GameSession.RunUntil(() => RealmController.Instance.siteControllers.TryGetValue(own.key, out city)
            && RealmController.Instance.siteCanvasControllers.ContainsKey(own.key), 10), session.Trace);
        Assert.True(city.gameObject.activeInHierarchy);
        Assert.Equal(own.x, city.site.x);

        navigation.NavigateToCity();

        Assert.True(GameSession.RunUntil(() => navigation.currentState == NavigationController.NavigationState.IN_CITY, 30), session.Trace);
        Assert.True(UnityEngine.SceneManagement.SceneManager.GetSceneByName("City").isLoaded);
        Assert.False(UnityEngine.SceneManagement.SceneManager.GetSceneByName("Realm").isLoaded);
        Assert.Empty(session.LoggedExceptions);
    }

    [Fact]
    public void ASpeedupTokenTakesItsMinutesOffTheTrainingAndIsUsedUp()
    {
        const int FIVE_MINUTES = 1903000001;
        Troop spearman = TechTreeStore.Instance.techTree.troops[5001];
        TroopService.TrainTroops(Caller(), spearman, 10);
        Assert.True(GameSession.RunUntil(() => TroopStore.Instance.troopTrainings.ContainsKey(5001), 20), session.Trace);

        var tracker = (TrainingTimerTracker)TimerTrackingController.Instance.GetTracker(TimerType.TRAINING, 5001);
        TroopService.TrainingSpeedupToken(Caller(), tracker, FIVE_MINUTES, 1);

        Assert.True(GameSession.RunUntil(() => TroopStore.Instance.troopTrainings.Count == 0, 20), session.Trace);
        Assert.True(GameSession.RunUntil(() => TroopStore.Instance.cityTroops[5001] == 130UL, 5), session.Trace);
        Assert.Equal(2, ItemStore.Instance.userItems[FIVE_MINUTES].count);
        Assert.Equal(100L, BankStore.Instance.bankAccountAmounts[(int)BankAccountType.POINTS]);
    }

    /// <summary>A call of another player's device, straight to the server.</summary>
    private JObject CallAs(Account account, string path, params (string key, object value)[] fields)
    {
        var form = fields.ToDictionary(f => f.key, f => new List<string> { Convert.ToString(f.value, System.Globalization.CultureInfo.InvariantCulture) });
        Reply reply = session.Server.Dispatch(new Request(path, form, account));
        Assert.True(reply.Status == 200, reply.Body.ToString());
        return reply.Body;
    }

    [Fact]
    public void ClanMatesAskForHelpOnTheirTimersAndHelpingShortensThem()
    {
        bool founded = false;
        GroupManager.CreateGroup("Helpers", "HLP", "", true, true, false, packet => founded = true, (data, message) => founded = true);
        Assert.True(GameSession.RunUntil(() => founded && GroupStore.Instance.isInGroup, 20), session.Trace);
        Account mate;
        lock (session.Server.State)
        {
            mate = session.Server.State.CreateAccount("Mate");
            mate.City["group_info"] = City["group_info"].DeepClone();
            mate.City["group_info"]["role"] = 3;
        }
        CallAs(mate, "game/city/start_building_construction/", ("land_id", 1), ("building_id", 1001), ("building_level", 3), ("use_points", "True"));
        CallAs(mate, "game/timer/request_timer_helps/", ("timer_type", 0));
        int mateCompletion = mate.City["constructions"]["1"].Value<int>("completion_date");

        LandService.ConstructionUpgrade(Caller(), 2);
        Assert.True(GameSession.RunUntil(() => LandStore.Instance.userConstructions.ContainsKey(2), 20), session.Trace);
        var tracker = (ConstructionTimerTracker)TimerTrackingController.Instance.GetTracker(TimerType.CONSTRUCTION, 2);
        TimerService.RequestConstructionTimerHelp(Caller(), tracker);
        Assert.True(GameSession.RunUntil(() => TimerStore.Instance.userHelpRequests.Count == 1, 20), session.Trace);
        Assert.True(LandStore.Instance.userConstructions[2].helpRequested);

        TimerManager.GetTimerHelpRequests(null);
        Assert.True(GameSession.RunUntil(() => TimerStore.Instance.groupHelpRequests.Count == 1, 20), session.Trace);
        // The clan help dialog pages through our own request and lists the mate's, whose help button helps it.
        KrakenScreenController.Instance.ShowDialog<ClanHelpRequestDialogController>();
        ClanHelpRequestDialogController dialog = null;
        Assert.True(GameSession.RunUntil(() => (dialog = UnityEngine.Object.FindObjectOfType<ClanHelpRequestDialogController>()) != null, 5));
        Assert.Single(dialog.scrollView.GetComponentsInChildren<ClanHelpRequestPanelItemViewController>());
        ((ClanHelpRequestListItemViewController)dialog.tableView.GetCellAtRow(0)).OnHelpButtonClicked();

        Assert.True(GameSession.RunUntil(() => TimerStore.Instance.groupHelpRequests.Values.All(h => h.HelpCount == 1), 20), session.Trace);
        Assert.Equal(mateCompletion - 60, mate.City["constructions"]["1"].Value<int>("completion_date"));
        // A request is helped once by each mate.
        Assert.Equal(400, session.Server.Dispatch(new Request("game/timer/send_timer_helps/", new Dictionary<string, List<string>>
        {
            { "recipient_id", new List<string> { mate.UserId.ToString() } }, { "timer_type", new List<string> { "0" } }, { "slot", new List<string> { "0" } },
        }, Player)).Status);
        Assert.True(session.Errors.Length == 0, session.Trace);
    }

    [Fact]
    public void ANewFarmStandsOnceItsTimerHasRunOut()
    {
        LandService.ConstructionStart(Caller(), 5, 1002);

        Assert.True(GameSession.RunUntil(() => LandStore.Instance.userConstructions.ContainsKey(5), 20), session.Trace);
        // Ten seconds of building, then the poll that the finished timer sends.
        Assert.True(GameSession.RunUntil(() => LandStore.Instance.lands[5].userBuilding != null, 40), session.Trace);
        Assert.Equal(1002, LandStore.Instance.lands[5].userBuilding.levelRegenUnitId);
        Assert.Null(LandStore.Instance.lands[5].construction);
        Assert.Equal(LandState.BUILT, LandStore.Instance.userLandStates[5].state);
        Assert.Equal(2, RequirementStore.Instance.userRequirements[2102].level);
        Assert.True(session.Answered("game/city/poll_land/"));
    }

    [Fact]
    public void TheRecoveryPackOfAnAttackedCityIsClaimedOnce()
    {
        lock (session.Server.State)
        {
            City["recovery_resources"] = new JObject { ["res1"] = 500, ["res2"] = 0, ["res3"] = 200, ["res4"] = 0 };
        }
        double gold = ServerAmount(1);
        string failure = null;
        bool claimed = false;

        ResourceManager.ClaimRecoveryResources(data => claimed = true);
        Assert.True(GameSession.RunUntil(() => claimed, 20), session.Trace);
        ResourceManager.ClaimRecoveryResources(null, (data, message) => failure = message);

        Assert.True(GameSession.RunUntil(() => failure != null, 20), session.Trace);
        Assert.Equal(gold + 500, ServerAmount(1), 0);
        Assert.Null(ResourceStore.Instance.recoveryResources.val);
    }

    [Fact]
    public void TroopsSentAgainstAPlotsCampBeatItAndComeHome()
    {
        bool sent = false;

        // What the march setup's attack button sends for a plot's camp.
        CityManager.AttackLandPve(8, new List<int>(), new Dictionary<int, ulong> { { 5001, 50 } }, data => sent = true);

        Assert.True(GameSession.RunUntil(() => sent && LandStore.Instance.userCityCombats.ContainsKey(8), 20), session.Trace);
        Assert.Equal(70UL, TroopStore.Instance.cityTroops[5001]);
        Assert.NotNull(LandStore.Instance.lands[8].landCombat);

        // The fight lasts ten seconds; the poll after it brings the troops home, some injured.
        Assert.True(GameSession.RunUntil(() => !LandStore.Instance.userCityCombats.ContainsKey(8), 40), session.Trace);
        Assert.True(GameSession.RunUntil(() => TroopStore.Instance.cityTroops[5001] == 115UL, 5), session.Trace);
        Assert.Equal(25UL, TroopStore.Instance.cityInjuredTroops[5001]);
        Assert.Equal(LandState.UNEXPLORED, LandStore.Instance.userLandStates[8].state);
        // With the camp gone the plot holds nothing until it is cleared.
        Assert.False(LandStore.Instance.lands.ContainsKey(8));
    }
}
