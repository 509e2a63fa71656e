using System;
using System.Collections.Generic;
using System.Linq;
using GameServerStandIn;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// The city's jobs against the server stand-in: the plots' jobs from a tap on the plot (buildings,
/// their speedups, resource taps, land clearing, the camp), the others through the game's own
/// services (troops and their speedups).
/// </summary>
[Collection("Engine")]
public class JobsCityTests : IDisposable
{
    private readonly GameSession session = new GameSession();

    public JobsCityTests()
    {
        session.BootToCity();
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

    /// <summary>A tap on a plot (on its ground or its bubble), once the city's layout shows it; -1 taps beside the plots.</summary>
    private void Tap(int landId)
    {
        Assert.True(GameSession.RunUntil(() => CityLayoutController.Instance != null && (landId < 0
            || CityLayoutController.Instance.GetLandController(landId).State != CityLayoutLandController.OwnedState.UNKNOWN), 20), session.Trace);
        CityLayoutController.Instance.OnLandClicked(landId);
    }

    /// <summary>The dialog on top once it has opened.</summary>
    private T Shown<T>() where T : JALMELIO.UI.AbstractDialogController
    {
        Assert.True(GameSession.RunUntil(() => KrakenScreenController.Instance.TopDialog is T, 5), session.Trace);
        return (T)KrakenScreenController.Instance.TopDialog;
    }

    /// <summary>The button of the selected plot's menu that reads the given text.</summary>
    private static CityContextControlButton MenuButton(string text)
    {
        return KrakenScreenController.Instance.cityMenu.buttonParent.GetComponentsInChildren<CityContextControlButton>().Single(b => b.buttonTextView.text == text);
    }

    /// <summary>The plot's menu's upgrade, confirmed; the plot tapped again, its menu shows the upgrade's timer.</summary>
    private void UpgradeFromItsMenu(int land)
    {
        Tap(land);
        MenuButton("Upgrade").OnClick();
        Shown<BuildingActionDialogController>().OnUpgradeConfirmed();
        Assert.True(GameSession.RunUntil(() => LandStore.Instance.userConstructions.ContainsKey(land), 20), session.Trace);
        Tap(-1);
        Tap(land);
    }

    /// <summary>The speed-up tab of the inventory dialog a timer button opened.</summary>
    private SpeedupInventoryController SpeedupInventory()
    {
        Shown<InventoryDialogController>();
        SpeedupInventoryController speedups = null;
        Assert.True(GameSession.RunUntil(() => (speedups = UnityEngine.Object.FindObjectOfType<SpeedupInventoryController>()) != null && speedups.gameObject.activeInHierarchy, 5), session.Trace);
        return speedups;
    }

    [Fact]
    public void TheAcademysMenuUpgradesItAndItsTimerButtonOpensTheSpeedups()
    {
        double gold = ServerAmount(1);

        // Its dialog lists what the next level needs, the town hall's second level, which stands.
        Tap(4);
        MenuButton("Upgrade").OnClick();
        BuildingActionDialogController dialog = Shown<BuildingActionDialogController>();
        Assert.Equal("Lv 2 Town Hall", dialog.prerequisiteDisplay.GetComponentInChildren<PrerequisiteBasicDisplay>().nameDisplay.text);
        dialog.OnUpgradeConfirmed();

        Assert.True(GameSession.RunUntil(() => LandStore.Instance.lands[4].construction != null, 20), session.Trace);
        Assert.Equal(2, LandStore.Instance.lands[4].construction.level);
        Assert.Equal(gold - 900, ServerAmount(1), 0);
        Assert.Equal(4, LandStore.Instance.GetConstructionLandID());
        Assert.Equal(CityLayoutLandController.OwnedState.CONSTRUCTING, CityLayoutController.Instance.GetLandController(4).State);

        // The plot's menu now shows the construction's timer, whose button offers the speedups.
        Tap(-1);
        Tap(4);
        KrakenScreenController.Instance.cityMenu.upgradeSpeedupButton.OnClick();
        SpeedupInventory().speedupButton.OnClick();

        Assert.True(GameSession.RunUntil(() => LandStore.Instance.lands[4].construction == null, 20), session.Trace);
        Assert.Equal(2, LandStore.Instance.lands[4].userBuilding.level);
        Assert.Equal(2, RequirementStore.Instance.userRequirements[2004].level);
        Assert.True(BankStore.Instance.bankAccountAmounts[(int)BankAccountType.POINTS] < 100);
        Assert.Empty(session.Errors);
    }

    [Fact]
    public void AFarmsUpgradeThatEndsWhileItsSpeedupsAreOpenStillShowsItsToast()
    {
        // The farm's 40-second upgrade: its timer button, not yet free, opens the speed-ups, left open until the
        // timer runs out and the tab closes itself.
        UpgradeFromItsMenu(2);
        KrakenScreenController.Instance.cityMenu.upgradeSpeedupButton.OnClick();
        SpeedupInventory();
        Assert.True(GameSession.RunUntil(() => !(KrakenScreenController.Instance.TopDialog is InventoryDialogController), 60), session.Trace);

        // The farm stands at its new level, and its toast tells so.
        Assert.True(GameSession.RunUntil(() => LandStore.Instance.lands[2].userBuilding?.level == 2, 20), session.Trace);
        KrakenToastOverlayController toast = KrakenScreenController.Instance.toastOverlay;
        Assert.True(GameSession.RunUntil(() => toast.toastWrapper.activeSelf && toast.toastSubtitle.text == "Your Farm is now level 2.", 10), toast.toastSubtitle.text + session.Trace);
        Assert.Empty(session.Errors);
    }

    [Fact]
    public void ALockedPlotBubbleSetUpForItsBuildingStaysHidden()
    {
        // The Barracks' bubble (its training action), locked as another plot's selection locks it.
        LandContextBubble bubble = null;
        Assert.True(GameSession.RunUntil(() => (bubble = CityLayoutController.Instance.GetLandController(3).GetComponentInChildren<LandContextBubble>(true)) != null && bubble.gameObject.activeSelf, 20), session.Trace);
        bubble.Locked = true;

        bubble.Setup(3);

        Assert.False(bubble.gameObject.activeSelf);
    }

    [Fact]
    public void TheGoldMinesTapsAddItsGoldWhenTheySync()
    {
        double gold = ServerAmount(1);

        // The mine's menu shows its resource's button, which opens the panel whose taps make the
        // mine's res1_per_tap (2.5 gold); a tap beside the plot ends its selection and syncs them.
        Tap(9);
        MenuButton("Get Gold").OnClick();
        CityCreationControlController taps = KrakenScreenController.Instance.cityCreation;
        Assert.True(GameSession.RunUntil(() => taps.gameObject.activeInHierarchy, 5), session.Trace);
        for (int tap = 0; tap < 4; tap++)
        {
            taps.OnClick();
        }
        Assert.Equal(10f, ResourceStore.Instance.modifiedResourceAmounts[1]);
        Tap(-1);

        Assert.True(GameSession.RunUntil(() => ResourceStore.Instance.modifiedResourceAmounts[1] == 0f, 20), session.Trace);
        Assert.Equal(gold + 10, ServerAmount(1), 0);
        Assert.True(GameSession.RunUntil(() => ResourceStore.Instance.serverResources[1].amount == gold + 10, 5), session.Trace);
        Assert.Empty(session.Errors);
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
        // The cap the client reckons is the one the server keeps: one more is refused, the cap trains.
        int cap = (int)AttributeStore.Instance.Query(AttributeType.TRAINING_CAP);
        double gold = ServerAmount(1);
        string failure = null;

        TroopService.TrainTroops(Caller(), spearman, cap + 1, null, (data, message) => failure = message);

        Assert.True(GameSession.RunUntil(() => failure != null, 20), session.Trace);
        Assert.Empty(TroopStore.Instance.troopTrainings);
        Assert.Equal(gold, ServerAmount(1), 0);
        Assert.Equal(120UL, TroopStore.Instance.cityTroops[5001]);

        TroopService.TrainTroops(Caller(), spearman, cap);
        Assert.True(GameSession.RunUntil(() => TroopStore.Instance.troopTrainings.ContainsKey(5001), 20), session.Trace);
    }

    [Fact]
    public void ClearingLandThenCollectingItsDropsMakesItBuildable()
    {
        Tap(6);
        KrakenScreenController.Instance.cityMenu.OnExplorePressed();

        Assert.True(GameSession.RunUntil(() => LandStore.Instance.userExplorations.ContainsKey(6), 20), session.Trace);
        Assert.Equal(70L, BankStore.Instance.bankAccountAmounts[(int)BankAccountType.POINTS]);
        Assert.Equal(CityLayoutLandController.OwnedState.EXPLORING, CityLayoutController.Instance.GetLandController(6).State);

        // The plot's timer button opens the speedups, whose own button spends jewels on the rest.
        Tap(-1);
        Tap(6);
        KrakenScreenController.Instance.cityMenu.exploreSpeedupButton.OnClick();
        SpeedupInventory().speedupButton.OnClick();

        Assert.True(GameSession.RunUntil(() => CityLayoutController.Instance.GetLandController(6).State == CityLayoutLandController.OwnedState.COLLECTABLE, 20), session.Trace);
        Assert.True(BankStore.Instance.bankAccountAmounts[(int)BankAccountType.POINTS] < 70);
        Assert.Equal(LandState.UNEXPLORED, LandStore.Instance.userLandStates[7].state);
        // The next plot opens for clearing with no land update of its own, so the client drops none.
        Assert.Empty(session.Errors);
        double gold = ServerAmount(1);

        // A tap on the cleared plot collects what the clearing dropped.
        Tap(6);

        Assert.True(GameSession.RunUntil(() => LandStore.Instance.userLandStates[6].state == LandState.UNBUILT, 20), session.Trace);
        Assert.Equal(gold + 300, ServerAmount(1), 0);
        Assert.True(LandService.ConstructionAvailableByLand(6));
        Assert.Equal(CityLayoutLandController.OwnedState.AVAILABLE, CityLayoutController.Instance.GetLandController(6).State);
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
    public void HealingWithEnergyIsRefusedShortOfEnergyAndCostsNothing()
    {
        double gold = ServerAmount(1);
        string failure = null;

        // All 20 injured spearmen (an attack of 10 each) would take 200 energy; the city has 100.
        TroopService.HealTroops(Caller(), null, 0, true, null, (data, message) => failure = message);

        Assert.True(GameSession.RunUntil(() => failure != null, 20), session.Trace);
        Assert.Empty(TroopStore.Instance.troopHealings);
        Assert.Equal(20UL, TroopStore.Instance.cityInjuredTroops[5001]);
        Assert.Equal(gold, ServerAmount(1), 0);
        Assert.Equal(100, ResourceStore.Instance.userEnergy[(int)EnergyType.TROOP_HEAL].DisplayedAmount);
    }

    [Fact]
    public void TheRealmButtonGoesToTheRealmWhoseWorldMapButtonShowsTheMapAndBackToTheCity()
    {
        NavigationController navigation = NavigationController.Instance;
        // The first trip to the city ends when its transition overlay has faded.
        Assert.True(GameSession.RunUntil(() => !navigation.inTransition, 20), session.Trace);

        KrakenScreenController.Instance.bottomHud.realmMenuButton.OnClick();

        Assert.True(GameSession.RunUntil(() => navigation.currentState == NavigationController.NavigationState.IN_REALM && !navigation.inTransition, 30), session.Trace);
        Assert.True(UnityEngine.SceneManagement.SceneManager.GetSceneByName("Realm").isLoaded);
        // The realm shows the sites in view: the player's own city, with its badge.
        Site own = RealmStore.Instance.UserCitySite;
        SiteController city = null;
        Assert.True(GameSession.RunUntil(() => RealmController.Instance.siteControllers.TryGetValue(own.key, out city)
            && RealmController.Instance.siteCanvasControllers.ContainsKey(own.key), 10), session.Trace);
        Assert.True(city.gameObject.activeInHierarchy);
        Assert.Equal(own.x, city.site.x);
        // A resource node's badge shows the icon of its resource, each resource's its own.
        var nodeIcons = new Dictionary<int, Sprite>();
        foreach (Site node in RealmStore.Instance.sites.Values.Where(s => s.siteType == SiteType.RESOURCE_NODE).ToList())
        {
            navigation.realmCameraController.CenterAt(node.x, node.y, false);
            SiteCanvasController badge = null;
            Assert.True(GameSession.RunUntil(() => RealmController.Instance.siteCanvasControllers.TryGetValue(node.key, out badge), 10), session.Trace);
            Assert.NotSame(badge.defaultRewardSprite, badge.icon.overrideSprite);
            nodeIcons[node.resourceNode.rewardId] = badge.icon.overrideSprite;
        }
        Assert.Equal(3, nodeIcons.Values.Distinct().Count());

        // Scrolled away, the home marker stands at the screen's edge on the way to the city, with the march time there;
        // tapped, it takes the view back to the city and opens the city's menu.
        navigation.realmCameraController.CenterAt(own.x + 30, own.y, false);
        RealmDiscoveryIndicatorController home = GameSession.Shown<RealmDiscoveryIndicatorController>();
        Assert.True(GameSession.RunUntil(() => home.distanceLabel.text.EndsWith("s") && home.distanceLabel.text != "< 1s", 5), home.distanceLabel.text);
        Vector2 edge = ((RectTransform)home.transform).anchoredPosition;
        Assert.Equal(0f, edge.x);
        Assert.InRange(edge.y, Screen.height / 4f, Screen.height * 3 / 4f + 120f);
        home.OnClick();
        RealmContextControlController menu = KrakenScreenController.Instance.realmContextControl;
        Assert.True(GameSession.RunUntil(() => menu.gameObject.activeInHierarchy && own.key.Equals(menu.site?.key), 10), session.Trace);

        // The world map button shows the world's map, the own city marked on it; a finger dragged across it
        // moves the map and its marker, the map no further than its edge; its back button closes it.
        KrakenScreenController.Instance.worldMapButton.OnButtonClicked();
        WorldMapMenuController map = GameSession.Shown<WorldMapMenuController>();
        Assert.Equal("[WorldMap]_realm_1", map.mapImage.sprite.name);
        var marker = (RectTransform)Assert.Single(map.POIContainer.GetComponentsInChildren<RealmDiscoveryIndicatorController>()).transform;
        Vector2 markedAt = marker.anchoredPosition;
        Vector2 screen = ((RectTransform)map.transform).rect.size;
        Assert.True(markedAt.x > 0f && markedAt.x < screen.x && markedAt.y > 0f && markedAt.y < screen.y, markedAt.ToString());
        Vector3 mapAt = map.mapImage.transform.localPosition;
        GameSession.Touch(new Vector2(900f, 500f), new Vector2(600f, 400f), new Vector2(600f, 400f));
        Vector3 moved = map.mapImage.transform.localPosition - mapAt;
        Assert.Equal(-100f, moved.y);
        Assert.True(moved.x < 0f && moved.x > -300f, moved.ToString());
        Assert.Equal(screen.x, map.mapImage.rectTransform.rect.width + map.mapImage.transform.localPosition.x);
        Assert.Equal(markedAt + (Vector2)moved, marker.anchoredPosition);
        map.OnBackButtonClick();

        // A tap on the map takes the realm's camera to the tile tapped, closing the map: one up and right of the
        // city's place, then, on the map opened there, one on the place the marker's pin (55 above it) stands on.
        RealmCameraController camera = navigation.realmCameraController;
        RealmCoordinate TapFromCity(Vector2 fromCity)
        {
            KrakenScreenController.Instance.worldMapButton.OnButtonClicked();
            map = GameSession.Shown<WorldMapMenuController>();
            marker = (RectTransform)Assert.Single(map.POIContainer.GetComponentsInChildren<RealmDiscoveryIndicatorController>()).transform;
            Vector2 place = marker.anchoredPosition - new Vector2(0f, 55f) + Vector2.one + fromCity;
            GameSession.Touch(place, place);
            Assert.True(GameSession.RunUntil(() => !map.gameObject.activeSelf && !camera.IsTranslationAnimating, 10), session.Trace);
            return camera.currentUiCenter;
        }
        RealmCoordinate tapped = TapFromCity(new Vector2(300f, 300f));
        Assert.True(tapped.x > own.x + 50 && tapped.y > own.y + 50, tapped.ToString());
        Assert.Equal(new RealmCoordinate(own.x, own.y), TapFromCity(Vector2.zero));

        KrakenScreenController.Instance.bottomHud.realmMenuButton.OnClick();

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
        session.ClearServerLog();
        GroupManager.CreateGroup("Helpers", "HLP", "", true, true, false, packet => founded = true, (data, message) => founded = true);
        // The game fetches the new clan's help requests as it subscribes to its chat.
        Assert.True(GameSession.RunUntil(() => founded && GroupStore.Instance.isInGroup && session.Answered("game/timer/get_timer_help_requests/")
            && session.ServerLog.Any(l => l.StartsWith("websocket SUBSCRIBE /game/subscribe/group_chat/")), 20), session.Trace);
        session.ClearServerLog();
        // A mate joins the open clan and asks for help on a construction of its own.
        Account mate = session.Server.State.CreateAccount("Mate");
        CallAs(mate, "game/group/request_join/", ("group_id", GroupStore.Instance.groupInfo.val.ActiveGroupId));
        CallAs(mate, "game/city/start_building_construction/", ("land_id", 1), ("building_id", 1001), ("building_level", 3), ("use_points", "True"));
        CallAs(mate, "game/timer/request_timer_helps/", ("timer_type", 0));
        int mateCompletion = mate.City["constructions"]["1"].Value<int>("completion_date");

        // The town hall's upgrade, and the help its timer button asks for from the plot's menu.
        void UpgradeAndTapItsTimer(int land)
        {
            UpgradeFromItsMenu(land);
            KrakenScreenController.Instance.cityMenu.upgradeSpeedupButton.OnClick();
        }
        UpgradeAndTapItsTimer(1);
        Assert.True(GameSession.RunUntil(() => TimerStore.Instance.userHelpRequests.Count == 1, 20), session.Trace);
        Assert.True(LandStore.Instance.userConstructions[1].helpRequested);

        // The mate's ask came with the clan's push, no poll of the requests made.
        Assert.True(GameSession.RunUntil(() => TimerStore.Instance.groupHelpRequests.Count == 1, 20), session.Trace);
        Assert.False(session.ServerLog.Any(l => l.StartsWith("game/timer/get_timer_help_requests/")), session.Trace);
        // The clan help dialog pages through our own request and lists the mate's, whose help button helps it.
        KrakenScreenController.Instance.bottomHud.clanHelpButton.OnButtonClick();
        ClanHelpRequestDialogController dialog = null;
        Assert.True(GameSession.RunUntil(() => (dialog = UnityEngine.Object.FindObjectOfType<ClanHelpRequestDialogController>()) != null, 5));
        Assert.Single(dialog.scrollView.GetComponentsInChildren<ClanHelpRequestPanelItemViewController>());
        // A second mate's help on the mate's request comes to its row with the clan's push, no poll made.
        Account second = session.Server.State.CreateAccount("Second");
        CallAs(second, "game/group/request_join/", ("group_id", GroupStore.Instance.groupInfo.val.ActiveGroupId));
        CallAs(second, "game/timer/send_timer_helps/", ("recipient_id", mate.UserId), ("timer_type", 0), ("slot", 0));
        Assert.True(GameSession.RunUntil(() => (dialog.tableView.GetCellAtRow(0) as ClanHelpRequestListItemViewController)?.progressName.text == "1/5", 20), session.Trace);
        Assert.False(session.ServerLog.Any(l => l.StartsWith("game/timer/get_timer_help_requests/")), session.Trace);
        ((ClanHelpRequestListItemViewController)dialog.tableView.GetCellAtRow(0)).OnHelpButtonClicked();

        Assert.True(GameSession.RunUntil(() => TimerStore.Instance.groupHelpRequests.Values.All(h => h.HelpCount == 2), 20), session.Trace);
        Assert.Equal(mateCompletion - 120, mate.City["constructions"]["1"].Value<int>("completion_date"));
        // A request is helped once by each mate; helping all again leaves the open request listed.
        Assert.Equal(400, session.Server.Dispatch(new Request("game/timer/send_timer_helps/", new Dictionary<string, List<string>>
        {
            { "recipient_id", new List<string> { mate.UserId.ToString() } }, { "timer_type", new List<string> { "0" } }, { "slot", new List<string> { "0" } },
        }, Player)).Status);
        bool again = false;
        TimerService.SendTimerHelpsAll(Caller(), data => again = true);
        Assert.True(GameSession.RunUntil(() => again, 20), session.Trace);
        Assert.Equal(2, TimerStore.Instance.groupHelpRequests.Values.Single().HelpCount);

        // The mate's help reaches the player's own timer.
        int completion = LandStore.Instance.userConstructions[1].completionDate;
        CallAs(mate, "game/timer/send_timer_helps/", ("recipient_id", Player.UserId), ("timer_type", 0), ("slot", 0));
        Assert.True(GameSession.RunUntil(() => LandStore.Instance.userConstructions[1].completionDate == completion - 60, 20), session.Trace);
        Assert.Equal(1, TimerStore.Instance.userHelpRequests.Values.Single().HelpCount);

        // A token from the timer's speed-up tab finishes the upgrade, and its request goes with it.
        KrakenScreenController.Instance.HideDialog<ClanHelpRequestDialogController>();
        Tap(-1);
        Tap(1);
        KrakenScreenController.Instance.cityMenu.upgradeSpeedupButton.OnClick();
        InventoryItemController token = null;
        Assert.True(GameSession.RunUntil(() => (token = SpeedupInventory().GetComponentInChildren<InventoryItemController>()) != null, 5), session.Trace);
        token.Use();
        GameSession.Shown<InventoryStackModalController>().Use();
        Assert.True(GameSession.RunUntil(() => !LandStore.Instance.userConstructions.ContainsKey(1), 20), session.Trace);
        Assert.True(GameSession.RunUntil(() => TimerStore.Instance.userHelpRequests.Count == 0, 20), session.Trace);

        // The mate finishes its own upgrade with jewels: its request leaves the player's list with the clan's push, no poll made.
        session.ClearServerLog();
        CallAs(mate, "game/city/speedup_building_construction/", ("land_id", 1));
        Assert.True(GameSession.RunUntil(() => TimerStore.Instance.groupHelpRequests.Count == 0, 20), session.Trace);
        Assert.False(session.ServerLog.Any(l => l.StartsWith("game/timer/get_timer_help_requests/")), session.Trace);
        // The mate's farm asks for help and ends on its own, no call made about it: its request leaves the list too.
        CallAs(mate, "game/city/start_building_construction/", ("land_id", 5), ("building_id", 1002), ("building_level", 1), ("use_points", "True"));
        CallAs(mate, "game/timer/request_timer_helps/", ("timer_type", 0));
        Assert.True(GameSession.RunUntil(() => TimerStore.Instance.groupHelpRequests.Count == 1, 20), session.Trace);
        Assert.True(GameSession.RunUntil(() => TimerStore.Instance.groupHelpRequests.Count == 0, 20), session.Trace);
        Assert.False(session.ServerLog.Any(l => l.StartsWith("game/timer/get_timer_help_requests/")), session.Trace);
        // The mate's 21 riders (past its barracks' second level, raised with jewels) ask for help; five more mates use up
        // its helps before the training ends: the request leaves the player's list too.
        CallAs(mate, "game/city/start_building_construction/", ("land_id", 3), ("building_id", 1003), ("building_level", 2), ("use_points", "True"));
        CallAs(mate, "game/city/speedup_building_construction/", ("land_id", 3));
        CallAs(mate, "game/purchase/buy_troops/", ("troop_id", 5003), ("amount", 21));
        CallAs(mate, "game/timer/request_timer_helps/", ("timer_type", 2));
        Assert.True(GameSession.RunUntil(() => TimerStore.Instance.groupHelpRequests.Count == 1, 20), session.Trace);
        foreach (Account helper in Enumerable.Range(1, 5).Select(n => session.Server.State.CreateAccount("Helper" + n)))
        {
            CallAs(helper, "game/group/request_join/", ("group_id", GroupStore.Instance.groupInfo.val.ActiveGroupId));
            CallAs(helper, "game/timer/send_timer_helps/");
        }
        Assert.NotNull(mate.City["troop_training"] as JObject);
        Assert.True(GameSession.RunUntil(() => TimerStore.Instance.groupHelpRequests.Count == 0, 20), session.Trace);

        // The academy's upgrade asks for help in turn; then its timer button opens the speed-ups.
        Tap(-1);
        UpgradeAndTapItsTimer(4);
        Assert.True(GameSession.RunUntil(() => LandStore.Instance.userConstructions[4].helpRequested, 20), session.Trace);
        Assert.Equal(4, TimerStore.Instance.userHelpRequests.Values.Single().scopeId);
        KrakenScreenController.Instance.cityMenu.upgradeSpeedupButton.OnClick();
        SpeedupInventory();
        Assert.True(session.Errors.Length == 0, session.Trace);
    }

    [Fact]
    public void AFarmBuiltOnAnEmptyPlotStandsOnceItsTimerHasRunOut()
    {
        // A second Barracks (1 of 1 stands) is refused; the plot stays free.
        LandService.ConstructionStart(Caller(), 5, 1003);
        Assert.True(GameSession.RunUntil(() => session.ServerLog.Any(l => l.StartsWith("game/city/start_building_construction/ ") && l.Contains("-> 400")), 20), session.Trace);
        Assert.False(LandStore.Instance.userConstructions.ContainsKey(5));

        // The empty plot's tap lists what it can take; the farm's row opens its building dialog.
        Tap(5);
        Shown<BuildingListDialogController>().listView.GetComponentsInChildren<BuildingListDialogItemController>().Single(i => i.nameText.text == "Farm").Build();
        Shown<BuildingActionDialogController>().OnUpgradeConfirmed();

        Assert.True(GameSession.RunUntil(() => LandStore.Instance.userConstructions.ContainsKey(5), 20), session.Trace);
        // The plot's bar counts the time left down.
        BuildingProgressBarController bar = null;
        Assert.True(GameSession.RunUntil(() => (bar = CityLayoutController.Instance.GetLandController(5).GetComponentInChildren<BuildingProgressBarController>()) != null, 5), session.Trace);
        Assert.True(GameSession.RunUntil(() => bar.styleController.internalValueText.text == "0:05", 10), bar.styleController.internalValueText.text);
        // Ten seconds of building, then the poll that the finished timer sends.
        Assert.True(GameSession.RunUntil(() => LandStore.Instance.lands[5].userBuilding != null, 40), session.Trace);
        Assert.Equal(1002, LandStore.Instance.lands[5].userBuilding.levelRegenUnitId);
        Assert.Null(LandStore.Instance.lands[5].construction);
        Assert.Equal(LandState.BUILT, LandStore.Instance.userLandStates[5].state);
        Assert.Equal(2, RequirementStore.Instance.userRequirements[2102].level);
        Assert.True(session.Answered("game/city/poll_land/"));
        Assert.Equal(CityLayoutLandController.OwnedState.CONSTRUCTED, CityLayoutController.Instance.GetLandController(5).State);
        // Its toast tells which building was finished and its level.
        KrakenToastOverlayController toast = KrakenScreenController.Instance.toastOverlay;
        Assert.True(GameSession.RunUntil(() => toast.toastWrapper.activeSelf && toast.toastTitle.text == "Construction Complete", 10), toast.toastTitle.text + session.Trace);
        Assert.Equal("Your Farm is now level 1.", toast.toastSubtitle.text);
        Assert.Empty(session.Errors);
    }

    [Fact]
    public void AFarmsBuildInTheTownHallsFreePeriodIsFinishedFromThePlotsMenuForNoJewelsAsIsAnUpgradeTappedTheMomentItTurnsFree()
    {
        // The farm's 10 seconds are within the town hall's 30 free ones: the plot's timer button offers it free.
        Tap(5);
        Shown<BuildingListDialogController>().listView.GetComponentsInChildren<BuildingListDialogItemController>().Single(i => i.nameText.text == "Farm").Build();
        BuildingActionDialogController dialog = Shown<BuildingActionDialogController>();
        dialog.OnUpgradeConfirmed();
        Assert.True(GameSession.RunUntil(() => LandStore.Instance.userConstructions.ContainsKey(5) && !dialog.gameObject.activeInHierarchy, 20), session.Trace);
        Tap(-1);
        Tap(5);
        ButtonStyleTimerDriver timer = KrakenScreenController.Instance.cityMenu.upgradeSpeedupButton;
        Assert.Equal("FREE!", timer.tmpContent.text);
        timer.OnClick();

        Assert.True(GameSession.RunUntil(() => LandStore.Instance.lands[5].userBuilding != null, 5), session.Trace);
        Assert.True(session.Answered("game/city/speedup_building_construction/"));
        Assert.Equal(100L, BankStore.Instance.bankAccountAmounts[(int)BankAccountType.POINTS]);
        lock (session.Server.State) Assert.Equal(100, City["bank_account"].Value<int>("points"));

        // Both farms' 40-second upgrades: FREE!, tapped the moment the timer button shows it, costs no jewels either.
        foreach (int land in new[] { 2, 5 })
        {
            Tap(-1);
            UpgradeFromItsMenu(land);
            Assert.NotEqual("FREE!", timer.tmpContent.text);
            Assert.True(GameSession.RunUntil(() => timer.tmpContent.text == "FREE!", 20), timer.tmpContent.text);
            timer.OnClick();
            Assert.True(GameSession.RunUntil(() => LandStore.Instance.lands[land].userBuilding?.level == 2, 5), session.Trace);
            Assert.Equal(100L, BankStore.Instance.bankAccountAmounts[(int)BankAccountType.POINTS]);
        }
        lock (session.Server.State) Assert.Equal(100, City["bank_account"].Value<int>("points"));
        Assert.True(session.Errors.Length == 0, session.Trace);
    }

    [Fact]
    public void TheRecoveryPackOfAnAttackedCityIsClaimedOnce()
    {
        // A rival next door attacks with all its troops and wins: what it took is pushed as the city's pack.
        Site own = RealmStore.Instance.UserCitySite;
        Account rival;
        int arrival;
        lock (session.Server.State)
        {
            rival = session.Server.State.CreateAccount("Rival");
            Jobs.RealmOf(rival)["x"] = own.x + 1;
            Jobs.RealmOf(rival)["y"] = own.y + 1;
        }
        var form = new Dictionary<string, List<string>>
        {
            { "target_type", new List<string> { "100" } }, { "target_id", new List<string> { own.objectId.ToString() } },
            { "target_x", new List<string> { own.x.ToString() } }, { "target_y", new List<string> { own.y.ToString() } },
            { "heroes", new List<string> { "[]" } }, { "troops", new List<string> { "{\"5001\":120,\"5002\":60,\"5003\":10}" } }, { "departure_delay", new List<string> { "0" } },
        };
        Assert.Equal(200, session.Server.Dispatch(new Request("game/world/send_user_offensive_march", form, rival)).Status);
        lock (session.Server.State)
        {
            arrival = ((JObject)rival.Realm["marches"]).Properties().Single().Value.Value<int>("destination_time");
        }
        Assert.True(GameSession.RunUntil(() => ServerState.Now >= arrival, 30));
        Assert.Equal(200, session.Server.Dispatch(new Request("game/world/get_user_city", new Dictionary<string, List<string>>(), rival)).Status);

        // The bottom HUD's notification lights up; its alert's collect claims the pack, and the button goes dark.
        var button = KrakenScreenController.Instance.bottomHud.notificationMenuController.buttons.OfType<SlidingNotificationRecoveryResourcesButtonController>().Single();
        Assert.True(GameSession.RunUntil(() => button.State == SlidingNotificationButtonController.VisibilityState.HIGHLIGHT, 20), session.Trace);
        float[] pack = ResourceStore.Instance.recoveryResources.val.resources;
        Assert.True(pack[0] > 0);
        double gold = ServerAmount(1);
        button.OnClick();
        AlertModalController alert = GameSession.Shown<AlertModalController>();
        Assert.StartsWith("You've been attacked!", alert.message.text);
        alert.OnContinueButtonClicked();
        Assert.True(GameSession.RunUntil(() => button.State == SlidingNotificationButtonController.VisibilityState.NORMAL, 20), session.Trace);
        Assert.InRange(ServerAmount(1), gold + pack[0], gold + pack[0] + 1);
        // The client's pack is what is left of it: nothing.
        Assert.Equal(new float[4], ResourceStore.Instance.recoveryResources.val.resources);
        Assert.True(session.Errors.Length == 0, session.Trace);
    }

    [Fact]
    public void TroopsSentAgainstAPlotsCampBeatItAndComeHome()
    {
        // The camp's tap shows its preview (the camp's land named), whose attack button sets up the march.
        Tap(8);
        PvePreviewDialogController preview = Shown<PvePreviewDialogController>();
        Assert.Equal("Grasslands", preview.type.text);
        preview.OnAttackButtonClicked();
        SetupMarchDialogController march = Shown<SetupMarchDialogController>();
        march.UpdateSelectedTroop(TechTreeStore.Instance.techTree.troops[5001], 50);
        march.OnAttackPressed();

        Assert.True(GameSession.RunUntil(() => LandStore.Instance.userCityCombats.ContainsKey(8), 20), session.Trace);
        Assert.Equal(70UL, TroopStore.Instance.cityTroops[5001]);
        Assert.NotNull(LandStore.Instance.lands[8].landCombat);

        // The fight lasts ten seconds; the poll after it brings the troops home, some injured.
        Assert.True(GameSession.RunUntil(() => !LandStore.Instance.userCityCombats.ContainsKey(8), 40), session.Trace);
        Assert.True(GameSession.RunUntil(() => TroopStore.Instance.cityTroops[5001] == 115UL, 5), session.Trace);
        Assert.Equal(25UL, TroopStore.Instance.cityInjuredTroops[5001]);
        Assert.Equal(LandState.UNEXPLORED, LandStore.Instance.userLandStates[8].state);
        // With the camp gone the plot holds nothing until it is cleared.
        Assert.False(LandStore.Instance.lands.ContainsKey(8));
        Assert.True(GameSession.RunUntil(() => CityLayoutController.Instance.GetLandController(8).State == CityLayoutLandController.OwnedState.UNEXPLORED, 5), session.Trace);

        // A tap on the plot now offers its clearing, whose button starts it.
        Tap(8);
        Assert.True(KrakenScreenController.Instance.cityMenu.exploreStartButton.gameObject.activeSelf);
        KrakenScreenController.Instance.cityMenu.OnExplorePressed();
        Assert.True(GameSession.RunUntil(() => LandStore.Instance.userExplorations.ContainsKey(8), 20), session.Trace);
        Assert.Empty(session.Errors);
    }
}
