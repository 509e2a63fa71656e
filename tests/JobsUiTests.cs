using System;
using System.Collections.Generic;
using System.Linq;
using GameServerStandIn;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;
using static GameSession;

/// <summary>
/// The jobs' dialogs and timer displays as the game's UI opens them (blank prefab content, art a
/// blank placeholder), through to the server stand-in.
/// </summary>
[Collection("Engine")]
public class JobsUiTests : IDisposable
{
    private readonly GameSession session = new GameSession();

    public JobsUiTests()
    {
        session.BootToCity();
    }

    public void Dispose()
    {
        session.Dispose();
    }

    private Account Player(string name, int x, int y)
    {
        lock (session.Server.State)
        {
            Account player = session.Server.State.CreateAccount(name);
            Jobs.RealmOf(player)["x"] = x;
            Jobs.RealmOf(player)["y"] = y;
            return player;
        }
    }

    /// <summary>A request of another player's, straight to the server.</summary>
    private JObject Send(Account player, string path, params (string key, object value)[] fields)
    {
        Reply reply = session.Server.Dispatch(new Request(path, fields.ToDictionary(f => f.key, f => new List<string> { f.value.ToString() }), player));
        Assert.Equal(200, reply.Status);
        return reply.Body;
    }

    /// <summary>Another player's city at (x, y), in view on the realm map as the player goes to the realm and scrolls there.</summary>
    private Site RivalCity(int x, int y)
    {
        Account rival = Player("Rival", x, y);
        ToTheRealm();
        // The realm view polls the map around its camera as it moves there.
        NavigationController.Instance.realmCameraController.CenterAt(x, y);
        var key = RealmObject.GetObjectKey((int)SiteType.USER_CITY, rival.UserId);
        Assert.True(GameSession.RunUntil(() => RealmStore.Instance.sites.ContainsKey(key), 10), session.Trace);
        return RealmStore.Instance.sites[key];
    }

    [Fact]
    public void TheMarchDialogOpensOnARivalsCityAndItsAttackSetsOut()
    {
        Site own = RealmStore.Instance.UserCitySite;
        Site target = RivalCity(own.x + 2, own.y);

        // The rival's city menu's attack button opens it.
        KrakenScreenController.Instance.ShowRealmMenu(target, true);
        KrakenScreenController.Instance.realmContextControl.contextMenuItems.OfType<RealmContextControlSiteButtonItemController>().Single().OnAttackButtonClicked();
        SetupMarchDialogController dialog = Shown<SetupMarchDialogController>();
        ulong before = Singleton<TroopStore>.Instance.cityTroops[5001];

        // The spearmen's row picks 100 of them, and the attack button sends the march.
        dialog.UpdateSelectedTroop(TechTreeStore.Instance.techTree.troops[5001], 100);
        dialog.OnAttackPressed();

        Assert.True(GameSession.RunUntil(() => RealmStore.Instance.userMarches.Values.Any(m => m.destinationSiteObjectId == target.objectId), 10), session.Trace);
        March march = RealmStore.Instance.userMarches.Values.Single(m => m.destinationSiteObjectId == target.objectId);
        Assert.Equal(MarchType.USER_OFFENSIVE_STATIC, march.marchType);
        Assert.Equal(before - 100, Singleton<TroopStore>.Instance.cityTroops[5001]);

        Assert.True(session.Errors.Length == 0, session.Trace);

        // Sent: the dialog closes to follow the march on the realm map.
        Assert.True(GameSession.RunUntil(() => dialog == null || !dialog.gameObject.activeInHierarchy, 5));
        Assert.False(SingletonBehaviour<NavigationController>.Instance.inCityView);
    }

    [Fact]
    public void TheRallyDialogShowsAClanMatesRallyAndItsJoinSendsTroopsToIt()
    {
        Site own = RealmStore.Instance.UserCitySite;
        Account mate = Player("Mate", own.x + 2, own.y);
        int groupId = Send(mate, "game/group/create_group/", ("name", "Rallies"), ("tag", "RLY"), ("description", "we rally"),
            ("auto_accept_join", "True"), ("allow_join", "True"), ("use_points", "True"))["group_info"].Value<int>("group_id");
        Account rival = Player("Rival", own.x + 4, own.y);
        int rallyId = Send(mate, "game/world/send_user_offensive_march", ("target_type", (int)SiteType.USER_CITY), ("target_id", session.Server.State.CitySiteId(rival)),
            ("target_x", own.x + 4), ("target_y", own.y), ("heroes", "[]"), ("troops", "{\"5001\":100}"), ("departure_delay", 0), ("rally_duration", 300))
            .Value<int>("request_march_id");
        // Joining the mate's clan, the game's clan rally poll shows it.
        GroupManager.RequestJoin(groupId, null, null);
        Assert.True(GameSession.RunUntil(() => GroupStore.Instance.isInGroup, 20), session.Trace);
        Activity rally = null;
        Assert.True(GameSession.RunUntil(() => (rally = RealmStore.Instance.activities.GetValueOrDefault(RealmObject.GetObjectKey((int)ActivityType.OFFENSIVE_REINFORCE, rallyId))) != null, 10), session.Trace);
        March initiator = RealmStore.Instance.marches[RealmObject.GetObjectKey((int)MarchType.USER_OFFENSIVE_STATIC, rallyId)];

        // The HUD's activity button opens the clan's rallies, whose row's view button opens it.
        KrakenScreenController.Instance.bottomHud.troopActivityButton.OnButtonClick();
        TroopActivityDialogRallyItemController row = null;
        Assert.True(GameSession.RunUntil(() => (row = Shown<TroopActivityDialogController>().GetComponentInChildren<TroopActivityDialogRallyItemController>()) != null, 5), session.Trace);
        // The enemies' rallies tab, tapped, holds none of it; the clan's, tapped again, lists it.
        TroopActivityDialogController activity = Shown<TroopActivityDialogController>();
        Tap(activity.enemyRalliesTab.tab);
        Assert.True(GameSession.RunUntil(() => activity.GetComponentInChildren<TroopActivityDialogRallyItemController>() == null, 2) && !activity.clanRalliesTab.isOn, session.Trace);
        Tap(activity.clanRalliesTab.tab);
        Assert.True(GameSession.RunUntil(() => (row = activity.GetComponentInChildren<TroopActivityDialogRallyItemController>()) != null, 2) && !activity.enemyRalliesTab.isOn, session.Trace);
        row.OnViewButtonClicked();
        TroopActivityRallyInfoDialogController info = Shown<TroopActivityRallyInfoDialogController>();
        Assert.True(GameSession.RunUntil(() => info.rallyAction.text == initiator.shortAction, 2), session.Trace);

        // Its join button opens the march dialog for the rally; the troops picked there join it.
        info.OnJoinClicked();
        SetupMarchDialogController dialog = Shown<SetupMarchDialogController>();
        dialog.UpdateSelectedTroop(TechTreeStore.Instance.techTree.troops[5001], 50);
        ulong before = Singleton<TroopStore>.Instance.cityTroops[5001];
        dialog.OnRallyJoinPressed();
        Assert.True(GameSession.RunUntil(() => RealmStore.Instance.userMarches.Values.Any(m => m.marchType == MarchType.USER_RALLY_JOIN && m.targetActivityId == rallyId), 10), session.Trace);
        Assert.Equal(before - 50, Singleton<TroopStore>.Instance.cityTroops[5001]);
        Assert.True(session.Errors.Length == 0, session.Trace);
    }

    [Fact]
    public void ARallyStartedFromACitysMenuCountsDownInTheRallyDialog()
    {
        Site own = RealmStore.Instance.UserCitySite;
        Site target = RivalCity(own.x + 2, own.y);
        int duration = Singleton<ConfigStore>.Instance.GameConfig.val.rallyDurations.First();

        // The rival's city menu's rally button asks for the rally's duration (the first is chosen), then opens the march dialog.
        KrakenScreenController.Instance.ShowRealmMenu(target, true);
        KrakenScreenController.Instance.realmContextControl.contextMenuItems.OfType<RealmContextControlSiteButtonItemController>().Single().OnRallyButtonClicked();
        RallyTimeModalController durations = Shown<RallyTimeModalController>();
        Assert.Equal(Singleton<ConfigStore>.Instance.rallyDurations.Count(), durations.rallyTimeList.GetComponentsInChildren<RallyTimeItemController>().Length);
        durations.OnContinueButtonClicked();
        SetupMarchDialogController dialog = Shown<SetupMarchDialogController>();
        dialog.UpdateSelectedTroop(TechTreeStore.Instance.techTree.troops[5001], 100);
        dialog.OnAttackPressed();
        March rally = null;
        Assert.True(GameSession.RunUntil(() => (rally = RealmStore.Instance.userMarches.Values.FirstOrDefault(m => m.isRallyInitiator)) != null, 10), session.Trace);
        Assert.True(rally.delayed);
        Assert.True(session.Errors.Length == 0, session.Trace);

        // The game, following its march, shows the rally; the rally dialog, as the rallies list opens it, counts its wait down.
        Activity reinforce = null;
        Assert.True(GameSession.RunUntil(() => (reinforce = RealmStore.Instance.activities.GetValueOrDefault(RealmObject.GetObjectKey((int)ActivityType.OFFENSIVE_REINFORCE, rally.objectId))) != null, 10), session.Trace);
        Activity combat = RealmStore.Instance.activities[RealmObject.GetObjectKey((int)ActivityType.COMBAT, rally.objectId)];
        KrakenScreenController.Instance.ShowDialog<TroopActivityRallyInfoDialogController>(combat, reinforce, RealmStore.Instance.marches[rally.key]);
        TroopActivityRallyInfoDialogController info = Shown<TroopActivityRallyInfoDialogController>();
        TimeSpan left = TimeSpan.Zero;
        Assert.True(GameSession.RunUntil(() => TimeSpan.TryParse(info.timer.text, out left) && left > TimeSpan.Zero, 5), info.timer.text + session.Trace);
        Assert.True(left <= TimeSpan.FromSeconds(duration));
        TimeSpan later = left;
        Assert.True(GameSession.RunUntil(() => TimeSpan.TryParse(info.timer.text, out later) && later < left, 5), info.timer.text);
    }

    private Account Me
    {
        get { return session.Server.State.Accounts.First(a => a.UserId == UserStore.Instance.gameUser.userId); }
    }

    private double ServerGold
    {
        get { lock (session.Server.State) return Me.City["resources"]["1"].Value<double>("amount"); }
    }

    [Fact]
    public void TheBuildingDialogsUpgradeButtonStartsTheConstructionWhoseTimerItThenShows()
    {
        double gold = ServerGold;

        // As the farm's menu opens it, then its upgrade button.
        LandService.BuildingUpgradeLink(2);
        BuildingActionDialogController dialog = Shown<BuildingActionDialogController>();
        dialog.OnUpgradeConfirmed();

        Assert.True(GameSession.RunUntil(() => LandStore.Instance.lands[2].construction != null, 10), session.Trace);
        Assert.Equal(2, LandStore.Instance.lands[2].construction.level);
        Assert.Equal(gold - 300, ServerGold, 0);
        Assert.True(GameSession.RunUntil(() => dialog == null || !dialog.gameObject.activeInHierarchy, 5));

        // Opened again, it shows the construction's timer instead of the upgrade button.
        LandService.BuildingDetailLink(2);
        dialog = Shown<BuildingActionDialogController>();
        Assert.True(GameSession.RunUntil(() => dialog.gameObject.activeInHierarchy, 5));
        Assert.True(dialog.timerContainer.activeSelf);
        Assert.False(dialog.upgradeContainer.activeSelf);
        Assert.Empty(session.LoggedExceptions);
    }

    [Fact]
    public void TheGoldMinesUpgradeShortOfGoldOpensItsDialogWhoseButtonOffersTheGoldPouches()
    {
        // The mine's next level costs 6000 gold, more than the city's 5000: its dialog opens as the mine's menu opens it.
        LandService.BuildingUpgradeLink(9);
        BuildingActionDialogController dialog = Shown<BuildingActionDialogController>();
        Assert.True(GameSession.RunUntil(() => dialog.gameObject.activeInHierarchy, 5));
        Assert.True(dialog.upgradeContainer.activeSelf);
        Assert.Empty(session.LoggedExceptions);

        // Its upgrade button offers the gold it lacks: the inventory's gold tab, with the pouches owned.
        dialog.OnUpgradeConfirmed();
        Assert.Equal("Gold Pouch", Shown<InventoryItemController>().nameText.text);
        Assert.Null(LandStore.Instance.lands[9].construction);
        Assert.Empty(session.LoggedExceptions);
    }

    [Fact]
    public void TheBarracksUpgradeWhileTheFarmIsBuiltOpensItsSpeedupMenuWhoseItemButtonSpendsAToken()
    {
        LandService.ConstructionUpgrade(new GameObject("Farm"), 2);
        Assert.True(GameSession.RunUntil(() => LandStore.Instance.lands[2].construction != null, 10), session.Trace);

        // The builder is busy: the Barracks' upgrade button offers the speed-up menu of the farm's timer.
        LandService.BuildingDetailLink(3);
        Shown<BuildingActionDialogController>().OnUpgradeConfirmed();
        SpeedupModalController menu = Shown<SpeedupModalController>();
        Assert.Equal("Speed Up Construction", menu.titleText.text);
        Assert.Equal("Construction: Farm", menu.contentText.text);

        // Its item button opens the inventory's speed-up tokens: three are owned, one is used.
        menu.Speedup();
        InventoryItemController token = null;
        Assert.True(GameSession.RunUntil(() => (token = UnityEngine.Object.FindObjectOfType<SpeedupInventoryController>()?.GetComponentInChildren<InventoryItemController>()) != null, 5));
        token.Use();
        Shown<InventoryStackModalController>().Use();

        Assert.True(GameSession.RunUntil(() => LandStore.Instance.lands[2].construction == null, 10), session.Trace);
        Assert.Equal(2, ItemStore.Instance.GetOwnedCount(1903000001));
        Assert.Empty(session.LoggedExceptions);
    }

    /// <summary>The activity menu's row of that title, as the left HUD's activity button opens the menu.</summary>
    private ActivityMenuItem ActivityRow(string title)
    {
        ActivityMenuButtonController activity = KrakenScreenController.Instance.bottomHud.leftHud.activityMenuButtonController;
        activity.OnButtonClick();
        ActivityMenuItem row = null;
        Assert.True(GameSession.RunUntil(() => (row = activity.activityMenuController.menuContentContainer.GetComponentsInChildren<ActivityMenuItem>()
            .FirstOrDefault(item => item.activityName.text == title)) != null, 5), session.Trace);
        return row;
    }

    /// <summary>Whether a timer's bar shows the time its tracker has left.</summary>
    private static bool ShowsTimeLeft(Component bar, AbstractTimerTracker tracker)
    {
        return bar.GetComponent<ProgressBarStyleController>().internalValueText.text == KrakenUtility.FormatTimeSpan(TimeSpan.FromSeconds(tracker.GetTimeRemaining()));
    }

    /// <summary>
    /// The bottom HUD's training button opens the dialog. The archers' page is shown first, ready to train; the player
    /// pages on to the spearmen, slides to 5 and presses train, and the training is in the store.
    /// </summary>
    TroopTrainingDialogController TrainFiveSpearmen()
    {
        KrakenScreenController.Instance.bottomHud.actionMenuController.OnTrainingButtonClick();
        TroopTrainingDialogController dialog = Shown<TroopTrainingDialogController>();
        Assert.True(GameSession.RunUntil(() => dialog.trainingLabelText.text == "Train Archer: " && dialog.trainButton.gameObject.activeSelf, 5), dialog.trainingLabelText.text + session.Trace);
        dialog.scrollView.OnNextPage();
        Assert.True(GameSession.RunUntil(() => dialog.trainingLabelText.text == "Train Spearman: " && dialog.trainButton.gameObject.activeSelf && dialog.trainButton.Actionable, 5), dialog.trainingLabelText.text + session.Trace);
        dialog.sliderMenu.currentValue = 5;
        dialog.OnTrainClicked();
        Assert.True(GameSession.RunUntil(() => TroopStore.Instance.troopTrainings.ContainsKey(5001), 10), session.Trace);
        return dialog;
    }

    [Fact]
    public void TheTrainingDialogTrainsTheChosenCountOfTheShownTroop()
    {
        double gold = ServerGold;

        TroopTrainingDialogController dialog = TrainFiveSpearmen();
        Assert.Equal(5, TroopStore.Instance.troopTrainings[5001].amount);
        Assert.Equal(gold - 50, ServerGold, 0);
        // The dialog's bar, and the activity menu's training row, count the training's time left down.
        AbstractTimerTracker training = TimerTrackingController.Instance.GetTracker(TimerType.TRAINING, 5001);
        Assert.True(GameSession.RunUntil(() => ShowsTimeLeft(dialog.progressDriver, training) && training.GetTimeRemaining() < 30, 10), session.Trace);
        ActivityMenuItem row = ActivityRow("Training");
        Assert.True(GameSession.RunUntil(() => ShowsTimeLeft(row.progressBarDriver, row.tracker), 5), session.Trace);
        // The riders' page comes last, waiting for the research that unlocks them.
        dialog.scrollView.OnNextPage();
        Assert.True(GameSession.RunUntil(() => dialog.lockedMessageText.text == "Requires Research: Drill", 5), dialog.lockedMessageText.text + session.Trace);
        Assert.Empty(session.LoggedExceptions);
    }

    [Fact]
    public void TheHospitalDialogHealsWithItsEnergyAsManyOfTheInjuredAsItPaysFor()
    {
        double gold = ServerGold;

        // The left HUD's activity button opens its menu, whose healing row (the city has injured) opens the hospital.
        ActivityRow("Heal").button.OnClick();
        TroopHospitalDialogController dialog = Shown<TroopHospitalDialogController>();
        Assert.True(GameSession.RunUntil(() => dialog.healButton.Actionable && dialog.freeHealButton.gameObject.activeSelf, 5), session.Trace);
        // The injured against the hospital's room, the town hall's healing cap.
        Assert.Equal("20/200", dialog.capacityText.text);
        // The healing energy (100) pays for 10 spearmen (an attack of 10 each), healed for no gold and at once.
        Assert.Equal(10, dialog.sliderMenu.currentValue);
        Assert.Equal("0s", dialog.healingTimeText.text);
        dialog.OnHealClicked();

        Assert.True(GameSession.RunUntil(() => TroopStore.Instance.cityTroops[5001] == 130UL, 10), session.Trace);
        Assert.Equal(10UL, TroopStore.Instance.cityInjuredTroops[5001]);
        Assert.Empty(TroopStore.Instance.troopHealings);
        Assert.Equal(gold, ServerGold, 0);
        Assert.Equal(0, ResourceStore.Instance.userEnergy[(int)EnergyType.TROOP_HEAL].DisplayedAmount);
        Assert.Empty(session.LoggedExceptions);
    }

    [Fact]
    public void TheActivityMenuRebuiltByAHealWhileTheTrainingRowShowsItsDescriptionStillShowsEveryRowsTitleOrDescription()
    {
        // Five spearmen in training give the activity menu's training row a description, which the open menu fades in
        // over the row's title.
        TrainFiveSpearmen();
        ActivityMenuItem row = ActivityRow("Training");
        Assert.Equal("5 Spearman", row.description.text);
        Assert.True(GameSession.RunUntil(() => row.description.canvasRenderer.GetColor().a == 1f && row.activityName.canvasRenderer.GetColor().a == 0f, 10), session.Trace);

        // Meanwhile the menu's healing row opens the hospital, whose heal rebuilds the menu's rows from their pool: each
        // row still shows its title, or its description.
        ActivityMenuController menu = KrakenScreenController.Instance.bottomHud.leftHud.activityMenuButtonController.activityMenuController;
        menu.menuContentContainer.GetComponentsInChildren<ActivityMenuItem>().Single(item => item.activityName.text == "Heal").button.OnClick();
        TroopHospitalDialogController hospital = Shown<TroopHospitalDialogController>();
        Assert.True(GameSession.RunUntil(() => hospital.healButton.Actionable, 5), session.Trace);
        hospital.OnHealClicked();
        Assert.True(GameSession.RunUntil(() => TroopStore.Instance.cityInjuredTroops[5001] == 10UL, 10), session.Trace);
        Assert.Equal(BaseMovingHUDController.State.OPEN, menu.GetState());
        Assert.All(menu.menuContentContainer.GetComponentsInChildren<ActivityMenuItem>(), item =>
            Assert.True(item.activityName.canvasRenderer.GetColor().a == 1f || item.description.canvasRenderer.GetColor().a == 1f, item.activityName.text));
        Assert.Empty(session.LoggedExceptions);
    }

    [Fact]
    public void TheResearchTrayStartsAResearchForItsCostAndASecondOnesSpeedupOfferFinishesItWithItsBonus()
    {
        double gold = ServerGold;

        // The bottom HUD's research button opens the menu, whose Economy row opens its tree; Agriculture (row 1,
        // column 2) is picked and the tray's research button pressed.
        KrakenScreenController.Instance.bottomHud.actionMenuController.OnResearchButtonClick();
        ResearchMenuController menu = Shown<ResearchMenuController>();
        // Only the categories' rows show: the row they are copied from is not one.
        Assert.DoesNotContain(menu.GetComponentsInChildren<ResearchMenuItemController>(), row => row.nameText.text == "");
        menu.listView.GetComponentsInChildren<ResearchMenuItemController>().First(item => item.nameText.text == "Economy").DisplayResearchTreeMenuOrSpeedUp();
        ResearchTreeDialogController tree = Shown<ResearchTreeDialogController>();
        // The tree slides over the menu, which hides once covered.
        Assert.True(GameSession.RunUntil(() => !menu.gameObject.activeSelf, 5), session.Trace);
        Action<int, string> research = (item, name) =>
        {
            tree.OnItemSelected(item);
            // The tray shows the research once its panel's clip ends.
            Assert.True(GameSession.RunUntil(() => tree.trayDisplay.titleText.text.Contains(name), 5), tree.trayDisplay.titleText.text + session.Trace);
            tree.trayDisplay.OnResearchPressed();
        };
        research(1, "Agriculture");
        Assert.True(GameSession.RunUntil(() => RequirementStore.Instance.researches.ContainsKey(3002), 10), session.Trace);
        Assert.Equal(gold - 150, ServerGold, 0);
        // The tray's bar and the activity menu's row count its time left down.
        AbstractTimerTracker agriculture = TimerTrackingController.Instance.GetTracker(TimerType.RESEARCH, 3002);
        Assert.True(GameSession.RunUntil(() => ShowsTimeLeft(tree.trayDisplay.progressBarDriver, agriculture) && agriculture.GetTimeRemaining() < 60, 10), session.Trace);
        ActivityMenuItem row = ActivityRow("Researching");
        Assert.True(GameSession.RunUntil(() => ShowsTimeLeft(row.progressBarDriver, row.tracker), 5), session.Trace);
        // So does the research menu's row of it, its only ongoing one, once the tree has slid away; the Economy row
        // opens the tree again.
        tree.OnBackButtonClicked();
        Assert.True(GameSession.RunUntil(() => !tree.gameObject.activeSelf && menu.listView.GetComponentsInChildren<ResearchMenuItemController>()
            .Where(item => item.ongoingResearchDisplay.activeSelf).ToArray() is var ongoing && ongoing.Length == 1
            && ongoing[0].speedupText.text == "Agriculture Lv. 1" && ShowsTimeLeft(ongoing[0].progressBarDriver, agriculture), 5), session.Trace);
        menu.listView.GetComponentsInChildren<ResearchMenuItemController>().First(item => item.nameText.text == "Economy").DisplayResearchTreeMenuOrSpeedUp();
        Assert.True(GameSession.RunUntil(() => !menu.gameObject.activeSelf, 5), session.Trace);

        // Masonry's second level while Agriculture runs: the speed-up offer shows the running research,
        // and its jewel button finishes it, then starts Masonry.
        research(0, "Masonry");
        SpeedupModalController offer = Shown<SpeedupModalController>();
        Assert.True(offer.researchWidget.gameObject.activeSelf);
        offer.Purchase();

        Assert.True(GameSession.RunUntil(() => RequirementStore.Instance.researches.ContainsKey(3001), 10), session.Trace);
        Assert.Equal(1, RequirementStore.Instance.userRequirements[3002].level);
        // Agriculture's 5% food bonus on the farm's 6 a second (600 hundredths), the rate the client's attributes give.
        Assert.Equal(6.3f, ResourceStore.Instance.serverResources[2].rate);
        Assert.Equal(AttributeStore.Instance.Query(AttributeType.RES2_PRODUCTION), ResourceStore.Instance.serverResources[2].rate, 3);
        Assert.Empty(session.LoggedExceptions);
    }

    [Fact]
    public void TheResearchTrayListsDrillsMissingBarracksLevelWhoseLinkGoesToTheBarracksAndItsButtonTellsWhyItCannotStart()
    {
        // The Military row's tree, its Drill picked: the tray lists the Barracks' second level it needs.
        KrakenScreenController.Instance.bottomHud.actionMenuController.OnResearchButtonClick();
        Shown<ResearchMenuController>().listView.GetComponentsInChildren<ResearchMenuItemController>().First(item => item.nameText.text == "Military").DisplayResearchTreeMenuOrSpeedUp();
        ResearchTreeDialogController tree = Shown<ResearchTreeDialogController>();
        tree.OnItemSelected(0);
        Assert.True(GameSession.RunUntil(() => tree.trayDisplay.titleText.text.Contains("Drill"), 5), tree.trayDisplay.titleText.text + session.Trace);
        PrerequisiteBasicDisplay barracks = tree.trayDisplay.requirementDisplay.GetComponentInChildren<PrerequisiteBasicDisplay>();
        Assert.Equal("Lv 2 Barracks", barracks.nameDisplay.text);

        // Its research button tells what is missing and starts nothing; the row's link goes to the Barracks.
        tree.trayDisplay.researchButtonController.OnClick();
        Assert.Equal("Missing Prerequisite:\n   Barracks lvl 2", Shown<AlertModalController>().message.text);
        Assert.False(session.ServerLog.Any(line => line.StartsWith("game/purchase/buy_research/")));
        barracks.OnHotlinkClick();
        Assert.True(GameSession.RunUntil(() => KrakenScreenController.Instance.cityMenu.gameObject.activeInHierarchy && KrakenScreenController.Instance.cityMenu.nameView.text == "BARRACKS", 5), session.Trace);
        Assert.Empty(session.LoggedExceptions);
    }

    [Fact]
    public void TheCityDefenceDialogSetsTheDragonPickedFromItsGridToDefend()
    {
        const int emberwing = 1;
        // The first feat's dragon egg with its shards, hatched.
        GameSession.CollectTheFirstFeat();
        HeroManager.HireHero(emberwing, data => { });
        Assert.True(GameSession.RunUntil(() => HeroStore.Instance.userHeroes.GetValueOrDefault(emberwing)?.active == true, 10), session.Trace);

        // The wall's bubble opens it: the dragon's grid item is tapped, and closing the dialog saves the choice.
        Assert.True(Shown<WallContextBubble>().OnClick());
        CityDefenceDialogController dialog = Shown<CityDefenceDialogController>();
        Assert.Equal(1, dialog.GetItemCount());
        dialog.OnItemSelected(0);
        // The city's power with the dragon, as the server counts it.
        Assert.True(GameSession.RunUntil(() => dialog.powerText.text != "" && dialog.powerText.text != "0", 5), dialog.powerText.text + session.Trace);
        dialog.SaveAssignedHeroes();

        Assert.True(GameSession.RunUntil(() => HeroStore.Instance.userHeroes[emberwing].defending, 10), session.Trace);
        lock (session.Server.State) Assert.True(Me.City["user_heroes"]["1"].Value<bool>("defending"));
        Assert.Empty(session.LoggedExceptions);
    }

    [Fact]
    public void AClanMatesReinforcementsToastOpensTheCityDefencesReinforcementsWhoseTabFromTheWallsBubbleListsItToSendBack()
    {
        Site own = RealmStore.Instance.UserCitySite;
        Account mate = Player("Mate", own.x + 2, own.y);
        int groupId = Send(mate, "game/group/create_group/", ("name", "Wardens"), ("tag", "WRD"), ("description", "we guard"),
            ("auto_accept_join", "True"), ("allow_join", "True"), ("use_points", "True"))["group_info"].Value<int>("group_id");
        GroupManager.RequestJoin(groupId, null, null);
        Assert.True(GameSession.RunUntil(() => GroupStore.Instance.isInGroup, 20), session.Trace);
        int marchId = Send(mate, "game/world/send_user_defensive_march", ("target_type", (int)SiteType.USER_CITY), ("target_id", own.objectId), ("target_x", own.x), ("target_y", own.y),
            ("heroes", "[]"), ("troops", "{\"5001\":100}"), ("departure_delay", 0)).Value<int>("request_march_id");
        RealmKey key = RealmObject.GetObjectKey((int)MarchType.USER_DEFENSIVE, marchId);
        Func<CityDefenceDialogController, TableViewMarchItemController> row = dialog =>
            dialog.GetComponentsInChildren<TableViewMarchItemController>().FirstOrDefault(r => r.March != null && r.March.key.Equals(key));

        // Its toast, tapped, opens the city defence on its reinforcements, listing it.
        KrakenToastOverlayController toast = KrakenScreenController.Instance.toastOverlay;
        Assert.True(GameSession.RunUntil(() => toast.toastWrapper.activeSelf && toast.toastTitle.text == "Incoming Defensive Reinforcements", 20), toast.toastTitle.text + session.Trace);
        toast.OnToastClick();
        CityDefenceDialogController defence = Shown<CityDefenceDialogController>();
        Assert.True(GameSession.RunUntil(() => row(defence) != null, 5) && defence.reinforcementsTab.isOn && !defence.overviewTab.isOn, session.Trace);
        defence.OnBackButtonClicked();

        // From the wall's bubble it opens on its overview; a tap on the reinforcements tab lists the stationed
        // reinforcement, whose row's send back button sends it home.
        Assert.True(GameSession.RunUntil(() => RealmStore.Instance.marches.GetValueOrDefault(key)?.inSite == true, 20), session.Trace);
        Assert.True(Shown<WallContextBubble>().OnClick());
        Assert.True(GameSession.RunUntil(() => (defence = UnityEngine.Object.FindObjectOfType<CityDefenceDialogController>()) != null && defence.gameObject.activeInHierarchy && defence.overviewTab.isOn && row(defence) == null, 5), session.Trace);
        Tap(defence.reinforcementsTab.tab);
        Assert.True(GameSession.RunUntil(() => row(defence) != null, 5) && defence.reinforcementsTab.isOn && !defence.overviewTab.isOn, session.Trace);
        row(defence).OnSendbackButtonClicked();
        Assert.True(GameSession.RunUntil(() => RealmStore.Instance.marches.GetValueOrDefault(key)?.returning != false, 10), session.Trace);
        Assert.Empty(session.LoggedExceptions);
    }

    private const int EMBERWING = 1;

    /// <summary>
    /// The player's Emberwing egg with the shards of two ranks, five roast boars, three Ember Claws (the
    /// first slot's relic, and the second's recipe) and a Stone of Study, by play: the first feat's egg and
    /// the Dragon Hoard's rest.
    /// </summary>
    private static void WithEggAndStone()
    {
        GameSession.CollectTheFirstFeat();
        GameSession.BuyTheDragonHoard();
    }

    private static UserHero Dragon
    {
        get { return HeroStore.Instance.userHeroes[EMBERWING]; }
    }

    [Fact]
    public void TheDragonSpireHatchesTheEggFeedsTheDragonAndRanksItUp()
    {
        WithEggAndStone();

        // The action menu's dragon button opens it: the egg's page, whose hatch button hatches it; once
        // the egg's clip has hatched it, the hatchling's page names its biome.
        KrakenScreenController.Instance.bottomHud.actionMenuController.OnDragonButtonClick();
        DragonSpireDialogController spire = Shown<DragonSpireDialogController>();
        spire.OnDragonHatchButtonClicked();
        Assert.True(GameSession.RunUntil(() => Dragon.active, 10), session.Trace);
        Assert.True(GameSession.RunUntil(() => spire.dragonType.text == "Badlands", 5), spire.dragonType.text);

        // The feeding tab, tapped, shows its panel in the stats' place: it lists the food held; five boars
        // (250 experience) fed take it to level 3.
        Tap(spire.feedingToggle);
        Assert.True(spire.feedingPanel.activeSelf && !spire.statsPanel.activeSelf);
        spire.GetComponentInChildren<DragonSpireDialogFoodItemController>().sliderMenu.currentValue = 5;
        spire.OnFeedButtonClicked();
        Assert.True(GameSession.RunUntil(() => Dragon.level == 3, 10), session.Trace);
        Assert.Equal(0, ItemStore.Instance.GetOwnedCount(1010000001));
        Tap(spire.statsToggle);
        Assert.True(spire.statsPanel.activeSelf && !spire.feedingPanel.activeSelf);
        // The level-up modal's item, once shown, rolls its experience bar up to the 250 experience in level
        // 3's range, up to level 4's 500.
        DragonLevelUpItemController levelUp = Shown<DragonLevelUpModalController>().itemControllers.Single();
        Assert.True(GameSession.RunUntil(() => levelUp.progressBar.internalValueTextTMP.text == "250/500", 5), levelUp.progressBar.internalValueTextTMP.text);

        // The rank button's tray confirms the rank-up, whose timer is then sped up for jewels.
        int jewels = BankStore.Instance.bankAccountAmounts[2];
        spire.OnRankUpClicked();
        Assert.True(GameSession.RunUntil(() => spire.contextTray.header.text == "Evolve To Rank 2?", 5), spire.contextTray.header.text);
        spire.OnRankUpConfirmed();
        Assert.True(GameSession.RunUntil(() => HeroStore.Instance.IsProgressTimerRunning() && spire.rankSpeedupButton.gameObject.activeSelf, 10), session.Trace);
        spire.rankSpeedupButton.OnClick();
        Assert.True(GameSession.RunUntil(() => Dragon.heroRank == 2, 10), session.Trace);
        Assert.True(BankStore.Instance.bankAccountAmounts[2] < jewels);
        lock (session.Server.State) Assert.Equal(2, Me.City["user_heroes"]["1"].Value<int>("hero_rank"));
        Assert.Empty(session.LoggedExceptions);
    }

    [Fact]
    public void AToastThatArrivesBehindTheDragonLevelUpModalShowsOnceTheModalIsClosed()
    {
        // The egg and the hoard's toasts shown and gone, the hatched dragon fed up two levels shows the level-up modal.
        WithEggAndStone();
        KrakenToastOverlayController toast = KrakenScreenController.Instance.toastOverlay;
        Assert.True(GameSession.RunUntil(() => toast.GetToastQueueCount() == 0 && !toast.toastWrapper.activeSelf, 40), toast.toastTitle.text + session.Trace);
        HeroManager.HireHero(EMBERWING, data => HeroManager.FeedHero(EMBERWING, new Dictionary<int, int> { { 1010000001, 5 } }, fed => { }));
        Shown<DragonLevelUpModalController>();

        // Meanwhile a farm is built on the empty plot 5; the toast of its end waits behind the modal.
        LandService.ConstructionStart(new GameObject("requesting controller"), 5, 1002);
        Assert.True(GameSession.RunUntil(() => LandStore.Instance.lands[5].userBuilding != null, 40), session.Trace);
        Assert.True(GameSession.RunUntil(() => toast.GetToastQueueCount() > 0, 10), session.Trace);

        // A tap on the modal's background closes it, and the banner shows the toast.
        KrakenScreenController.Instance.ModalBackgroundClicked();
        Assert.True(GameSession.RunUntil(() => toast.toastWrapper.activeSelf && toast.toastTitle.text == "Construction Complete", 10), toast.toastTitle.text + session.Trace);
        Assert.Equal("Your Farm is now level 1.", toast.toastSubtitle.text);
        // Its time up, the banner goes.
        Assert.True(GameSession.RunUntil(() => !toast.toastWrapper.activeSelf, 15), session.Trace);
        Assert.Empty(session.LoggedExceptions);
    }

    [Fact]
    public void TheDragonSpireSetsARelicInEachSlotAndEvolvesTheDragon()
    {
        WithEggAndStone();
        HeroManager.HireHero(EMBERWING, data => HeroManager.FeedHero(EMBERWING, new Dictionary<int, int> { { 1010000001, 5 } }, fed => { }));
        Assert.True(GameSession.RunUntil(() => Dragon.level == 3, 10), session.Trace);

        // The relic tab, tapped, shows its panel, whose slots each open their relic modal, whose relic is set into the slot; the second
        // slot's Ember Scale, not held, is first crafted there from two Ember Claws.
        HeroService.HeroDialogLink();
        DragonSpireDialogController spire = Shown<DragonSpireDialogController>();
        Tap(spire.relicToggle);
        Assert.True(spire.relicPanel.activeSelf && !spire.statsPanel.activeSelf);
        DragonRelicModalEquippableItem Relic() => Shown<DragonRelicModalController>().relicContentTransform.GetComponentInChildren<DragonRelicModalEquippableItem>();
        string Action() => Relic().button.GetComponentInChildren<UnityEngine.UI.Text>().text;
        foreach (int slot in new[] { 1, 2 })
        {
            spire.GetComponentsInChildren<DragonSpireDialogRelicItemController>()[slot - 1].OnClick();
            if (slot == 2)
            {
                Assert.Equal("CRAFT", Action());
                Relic().OnButtonClicked();
                Assert.True(GameSession.RunUntil(() => ItemStore.Instance.GetOwnedCount(1030000002) == 1, 10), session.Trace);
                Assert.Equal(0, ItemStore.Instance.GetOwnedCount(1030000001));
                Assert.True(GameSession.RunUntil(() => Action() == "EQUIP", 5), session.Trace);
            }
            Relic().OnButtonClicked();
            Assert.True(GameSession.RunUntil(() => Dragon.IsRelicSlotFilled(slot), 10), session.Trace);
        }

        // With its slots filled, the evolve button's tray starts the tier-up for its price, whose timer is
        // then sped up by a five-minute token and for jewels: the dragon is tier 2, its slots empty again.
        Assert.True(GameSession.RunUntil(() => spire.evolveButton.Actionable, 5), session.Trace);
        int jewels = BankStore.Instance.bankAccountAmounts[2];
        spire.OnTierUpClicked();
        Assert.True(GameSession.RunUntil(() => spire.contextTray.header.text == "Evolve To Tier 2?", 5), spire.contextTray.header.text);
        spire.OnTierUpConfirmed();
        Assert.True(GameSession.RunUntil(() => HeroStore.Instance.heroTierTimers.ContainsKey(EMBERWING), 10), session.Trace);
        Assert.Equal(jewels - 10, BankStore.Instance.bankAccountAmounts[2]);
        Assert.True(GameSession.RunUntil(() => spire.evolveSpeedupButton.gameObject.activeSelf, 10), session.Trace);
        spire.evolveSpeedupButton.OnClick();
        Shown<InventoryDialogController>();
        SpeedupInventoryController speedups = null;
        Assert.True(GameSession.RunUntil(() => (speedups = UnityEngine.Object.FindObjectOfType<SpeedupInventoryController>()) != null && speedups.gameObject.activeInHierarchy, 5), session.Trace);
        int completion = HeroStore.Instance.heroTierTimers[EMBERWING].completionDate;
        InventoryItemController token = null;
        Assert.True(GameSession.RunUntil(() => (token = speedups.GetComponentInChildren<InventoryItemController>()) != null, 5), session.Trace);
        token.Use();
        Shown<InventoryStackModalController>().Use();
        Assert.True(GameSession.RunUntil(() => HeroStore.Instance.heroTierTimers[EMBERWING].completionDate == completion - 300, 10), session.Trace);
        Assert.Equal(2, ItemStore.Instance.GetOwnedCount(1903000001));
        speedups.speedupButton.OnClick();
        Assert.True(GameSession.RunUntil(() => Dragon.heroTier == 2, 10), session.Trace);
        Assert.Equal(0, Dragon.relicsFilled);
        Assert.Empty(session.LoggedExceptions);
    }

    [Fact]
    public void TheEquipmentSelectionOpenedOverTheSpireSetsTheChosenStoneIntoItsSlotUpgradesItAndDispelsIt()
    {
        WithEggAndStone();

        // The new stone's toast, tapped, opens it over the spire: the stone is picked from the grid, its tray
        // shown, and its equip button pressed.
        KrakenToastOverlayController toast = KrakenScreenController.Instance.toastOverlay;
        Assert.True(GameSession.RunUntil(() => toast.toastWrapper.activeSelf && toast.toastTitle.text == "Equipment Collected", 30), toast.toastTitle.text + session.Trace);
        toast.OnToastClick();
        DragonSpireDialogController spire = Shown<DragonSpireDialogController>();
        EquipmentSelectionDialogController selection = Shown<EquipmentSelectionDialogController>();
        // Its header names the stone's slot.
        Assert.Equal("Research", selection.headerText.text);
        Assert.Single(selection.itemGridView.GetComponentsInChildren<EquipmentSelectionItem>());
        selection.OnItemSelected(0);
        Assert.True(GameSession.RunUntil(() => selection.contextPanel.CurrentVarient == EquipmentContextPanel.Variant.STATS_COMPARISON, 5), session.Trace);
        selection.OnEquipAttempt();

        Assert.True(GameSession.RunUntil(() => EquipmentStore.Instance.equippedEquipment.GetValueOrDefault(ExperienceUnitSlot.RESEARCH)?.id == 1, 10), session.Trace);
        lock (session.Server.State) Assert.NotNull(Me.City["user_equipment"]["1"]["location"]);

        // Its upgrade button's prompt (headed with the stone's name), confirmed, crafts it with the hoard's experience; the
        // craft's timer button speeds it up for jewels, and the stone, level 2, is revealed.
        selection.OnUpgradeAttempt();
        Assert.True(GameSession.RunUntil(() => selection.contextPanel.CurrentVarient == EquipmentContextPanel.Variant.UPGRADE_PROMPT, 5), session.Trace);
        Assert.Equal("Upgrade Stone of Study?", selection.contextPanel.nameText.text);
        selection.OnYesButtonPress();
        Assert.True(GameSession.RunUntil(() => EquipmentStore.Instance.crafts.Count == 1, 10), session.Trace);
        Assert.True(GameSession.RunUntil(() => selection.contextPanel.speedupButtonDriver.gameObject.activeSelf, 10), session.Trace);
        Assert.Equal("Upgrading Stone of Study", selection.contextPanel.nameText.text);
        selection.contextPanel.speedupButtonDriver.OnClick();
        EquipmentRevealDialogController reveal = Shown<EquipmentRevealDialogController>();
        Assert.Equal("LV 2", reveal.levelText.text);
        Assert.Single(reveal.attributeListParent.GetComponentsInChildren<EquipmentRevealAttributeDisplay>());
        Assert.Equal(2, EquipmentStore.Instance.userEquipment[1].level);

        // The reveal dismissed, its dispel prompt shows what the stone is worth at level 2 (the level's 30
        // experience, none gained since, times its 200 gold); confirmed, the gold rises by that, and nothing else.
        reveal.Dismiss();
        void DispelShows(string prompt, int worth)
        {
            float gold = ResourceStore.Instance.serverResources[1].amount;
            float stone = ResourceStore.Instance.serverResources[3].amount;
            int id = EquipmentStore.Instance.userEquipment.Keys.Single();
            selection.OnDispelAttempt();
            Assert.True(GameSession.RunUntil(() => selection.contextPanel.CurrentVarient == EquipmentContextPanel.Variant.DISPEL_PROMPT, 5), session.Trace);
            Assert.Equal(prompt, selection.contextPanel.dispelRewardDisplay.amountText.text);
            Assert.StartsWith("Dispel Stone of ", selection.contextPanel.nameText.text);
            Assert.Equal("Dispelling converts this stone into GOLD.", selection.contextPanel.conversionText.text);
            selection.OnYesButtonPress();
            Assert.True(GameSession.RunUntil(() => !EquipmentStore.Instance.userEquipment.ContainsKey(id), 10), session.Trace);
            Assert.Equal(gold + worth, ResourceStore.Instance.serverResources[1].amount);
            Assert.Equal(stone, ResourceStore.Instance.serverResources[3].amount);
        }
        DispelShows("+6k", 6000);

        // Both dialogs backed out of (each gone before the next step), the new player's chest, from the chest
        // dialog the story quest's chest toast opens: unlocked, sped up for jewels and collected, it brings the
        // Stone of Building, whose toast opens it over the spire; its dispel prompt shows its level's 10
        // experience and its own 10 times 200 gold, and that is what it gives.
        Transform layer = selection.transform.parent;
        selection.OnBackButtonPress();
        Assert.True(GameSession.RunUntil(() => selection == null || selection.transform.parent != layer, 5), session.Trace);
        KrakenScreenController.Instance.HideDialog();
        Assert.True(GameSession.RunUntil(() => spire == null || spire.transform.parent != layer, 5), session.Trace);
        GameSession.CollectTheStoryQuestsFirstPart();
        Assert.True(GameSession.RunUntil(() => toast.toastWrapper.activeSelf && toast.toastTitle.text == "Locked Chest Received", 20), toast.toastTitle.text + session.Trace);
        toast.OnToastClick();
        ChestSelectionDialogController chests = Shown<ChestSelectionDialogController>();
        chests.OnUnlockableChestSelected(0);
        Assert.True(GameSession.RunUntil(() => chests.contextTray.headerText.text.StartsWith("Unlock "), 5), chests.contextTray.headerText.text);
        chests.OnUnlockPressed();
        Assert.True(GameSession.RunUntil(() => chests.contextTray.costTimerDriver.gameObject.activeSelf, 10), session.Trace);
        chests.contextTray.costTimerDriver.OnClick();
        Assert.True(GameSession.RunUntil(() => Singleton<ChestStore>.Instance.lockedChests[1].state == UserRewardContainer.State.COLLECTABLE, 20), session.Trace);
        chests.OnUnlockableChestSelected(0);
        // Its reveal tapped through, a reward a tap (each shown as the chest's clip ends), and away.
        ChestRevealModalController chestReveal = null;
        Assert.True(GameSession.RunUntil(() => (chestReveal = UnityEngine.Object.FindObjectOfType<ChestRevealModalController>()) != null
            && chestReveal.GetComponentInChildren<ChestRevealAnimationHooks>() != null, 10), session.Trace);
        Assert.True(GameSession.RunUntil(() =>
        {
            if (chestReveal.gameObject.activeInHierarchy) chestReveal.RevealChestReward();
            return !chestReveal.gameObject.activeInHierarchy;
        }, 20), session.Trace);
        Assert.True(GameSession.RunUntil(() => toast.toastWrapper.activeSelf && toast.toastTitle.text == "Equipment Collected", 30), toast.toastTitle.text + session.Trace);
        toast.OnToastClick();
        selection = Shown<EquipmentSelectionDialogController>();
        Assert.Equal("Building", selection.headerText.text);
        selection.OnItemSelected(0);
        Assert.True(GameSession.RunUntil(() => selection.contextPanel.CurrentVarient == EquipmentContextPanel.Variant.STATS_COMPARISON, 5), session.Trace);
        DispelShows("+4k", 4000);
        Assert.Empty(session.LoggedExceptions);
    }

    [Fact]
    public void TheTroopActivityDialogListsAMarchWithItsTroopsAndItsRecallButtonTurnsItHome()
    {
        Site own = RealmStore.Instance.UserCitySite;
        Site target = RivalCity(own.x + 20, own.y);
        KrakenScreenController.Instance.ShowDialog<SetupMarchDialogController>(SetupMarchDialogController.Mode.SITE, target, MarchType.USER_OFFENSIVE_STATIC);
        SetupMarchDialogController setup = Shown<SetupMarchDialogController>();
        setup.UpdateSelectedTroop(TechTreeStore.Instance.techTree.troops[5001], 100);
        setup.OnAttackPressed();
        March march = null;
        Assert.True(GameSession.RunUntil(() => (march = RealmStore.Instance.userMarches.Values.FirstOrDefault(m => m.destinationSiteObjectId == target.objectId)) != null, 10), session.Trace);
        // The game stays in the realm (where the rival's city was seen) to follow it.
        Assert.True(GameSession.RunUntil(() => NavigationController.Instance.currentState == NavigationController.NavigationState.IN_REALM && !NavigationController.Instance.inTransition, 30), session.Trace);

        // The HUD's activity button opens it: the march's row lists its troops, a line a kind, and counts its time left down.
        KrakenScreenController.Instance.bottomHud.troopActivityButton.OnButtonClick();
        TroopActivityDialogController dialog = Shown<TroopActivityDialogController>();
        TableViewMarchItemController row = null;
        Assert.True(GameSession.RunUntil(() => (row = dialog.GetComponentsInChildren<TableViewMarchItemController>().FirstOrDefault(r => r.March != null && r.March.key.Equals(march.key))) != null, 5), session.Trace);
        AbstractTimerTracker tracker = TimerTrackingController.Instance.GetTracker(TimerTrackingController.marchToTimer[march.marchType], march.objectId);
        string shown = row.timer.GetComponent<ProgressBarStyleController>().internalValueText.text;
        Assert.True(GameSession.RunUntil(() => tracker.GetTimeRemaining() > 0 && row.timer.GetComponent<ProgressBarStyleController>().internalValueText.text != shown && ShowsTimeLeft(row.timer, tracker), 5), shown + session.Trace);
        int kinds = march.components.Count(c => c.componentType == RealmComponentType.TROOP);
        Assert.True(kinds > 0);
        Assert.Equal(kinds, row.troopDetailContainer.GetComponentsInChildren<TroopActivityDialogTroopDetailItemController>().Length);

        // Each tab, tapped, shows its own list with only its toggle on in its bar: the march is under the own marches alone.
        Func<TableViewMarchItemController> listed = () => dialog.GetComponentsInChildren<TableViewMarchItemController>().FirstOrDefault(r => r.March != null && r.March.key.Equals(march.key));
        Tap(dialog.enemyMarchesTab.tab);
        Assert.True(GameSession.RunUntil(() => listed() == null, 2) && dialog.enemyMarchesTab.isOn && !dialog.myMarchesTab.isOn, session.Trace);
        Tap(dialog.myMarchesTab.tab);
        Assert.True(GameSession.RunUntil(() => listed() != null, 2) && dialog.myMarchesTab.isOn && !dialog.enemyMarchesTab.isOn, session.Trace);
        Tap(dialog.ralliesTab.tab);
        Assert.True(GameSession.RunUntil(() => listed() == null, 2) && dialog.ralliesTab.isOn && !dialog.marchesTab.isOn && dialog.ralliesView.activeSelf && !dialog.marchesView.activeSelf, session.Trace);
        Tap(dialog.enemyRalliesTab.tab);
        Assert.True(dialog.enemyRalliesTab.isOn && !dialog.clanRalliesTab.isOn);
        Tap(dialog.clanRalliesTab.tab);
        Assert.True(dialog.clanRalliesTab.isOn && !dialog.enemyRalliesTab.isOn);
        Tap(dialog.marchesTab.tab);
        Assert.True(GameSession.RunUntil(() => (row = listed()) != null, 2) && dialog.marchesTab.isOn && !dialog.ralliesTab.isOn && dialog.marchesView.activeSelf, session.Trace);

        // Its recall button, confirmed at its price, turns the march home.
        row.OnRecallButtonClicked();
        CostConfirmationModalController confirm = null;
        Assert.True(GameSession.RunUntil(() => (confirm = UnityEngine.Object.FindObjectOfType<CostConfirmationModalController>()) != null && confirm.gameObject.activeInHierarchy, 5), session.Trace);
        confirm.OnButtonClicked();
        // Turned home, or home already when recalled within the second it set out.
        Assert.True(GameSession.RunUntil(() => !RealmStore.Instance.userMarches.ContainsKey(march.key) || RealmStore.Instance.userMarches[march.key].returning, 10), session.Trace);
        Assert.Empty(session.LoggedExceptions);
    }
    [Fact]
    public void TheTopHudsCityGoalCollectsItsRewardsWhichBurstIntoTheTopHudAndOpensItsDialog()
    {
        double gold = ServerGold;
        float clientGold = ResourceStore.Instance.serverResources[1].amount;

        // The top HUD's city goal: the first city quest's rewards are pending, its collect button shown.
        CityGoalHUDController goal = Shown<CityGoalHUDController>();
        Assert.True(GameSession.RunUntil(() => goal.collectButton.gameObject.activeSelf, 5), session.Trace);
        goal.OnCollectButton();

        Assert.True(GameSession.RunUntil(() => QuestStore.Instance.FindQuest<CityQuest>(1).visibleLevel == 2, 10), session.Trace);
        Assert.Equal(gold + 500, ServerGold, 0);
        Assert.Equal(clientGold + 500, ResourceStore.Instance.serverResources[1].amount);
        // The burst shows the gold's amount flying to the top HUD's gold meter, then gives it back to its pool.
        ObjectPool amounts = KrakenScreenController.Instance.rewardBurstingController.goldAmountTextPool;
        Assert.True(GameSession.RunUntil(() => amounts.GetComponentsInChildren<TMPro.TextMeshProUGUI>(true).Any(t => t.text == "500" && !t.gameObject.activeSelf), 5), session.Trace);

        // The goal, tapped, opens its dialog on the quest's next level: the Town Hall's level 2 of 3, nothing to collect.
        goal.OnDisplayClicked();
        CityGoalDialogController dialog = Shown<CityGoalDialogController>();
        Assert.True(GameSession.RunUntil(() => dialog.progressText.text == "2/3", 5), dialog.progressText.text);
        Assert.False(dialog.collectButton.gameObject.activeSelf);

        // Its first reward, tapped, is described: the gold's name and its rarity's.
        dialog.rewardGrid.GetComponentInChildren<RewardItemController>().OnClick();
        RewardDescriptionModalController description = Shown<RewardDescriptionModalController>();
        Assert.Equal("Gold", description.rewardName.text);
        Assert.Equal("Common", description.rewardRarity.text);
        Assert.Empty(session.Errors);
    }

    [Fact]
    public void TheStoryQuestHudCollectsAPartsRewardsAndItsNextPartStarts()
    {
        // The seed's story quest: its first part (a farm) is done, its collect button shown once the bubble has popped up.
        StoryQuestHudController story = Shown<StoryQuestHudController>();
        QuestSpeechBubbleController bubble = story.speechBubbleController;
        Assert.True(GameSession.RunUntil(() => bubble.collectButton.gameObject.activeSelf && !bubble.enabled, 10), session.Trace);
        Assert.Equal("The Farmlands Part 1 has completed!", bubble.textContent.text);
        double gold = ServerGold;

        story.OnCollectButtonClick();

        // Its rewards are granted and its second part (the farm at level 2) starts.
        Assert.True(GameSession.RunUntil(() => bubble.textContent.text == "The Farmlands Part 2 has started!", 10), session.Trace);
        Assert.Equal(gold + 300, ServerGold, 0);
        StoryQuest quest = QuestStore.Instance.FindQuest<StoryQuest>(3);
        Assert.True(quest.started && !quest.rewardsPending && quest.level == 2);
        Assert.Empty(session.LoggedExceptions);
    }

    [Fact]
    public void TheEventHudOpensTheEventsListWhoseCardCollectsAReachedLevelsReward()
    {
        const int harvest = 100000;
        CompetitionStore competitions = Singleton<CompetitionStore>.Instance;
        Assert.True(GameSession.RunUntil(() => competitions.competitionProgresses.ContainsKey(harvest), 20), session.Trace);
        // Four taps of gold (2.5 each) reach the event's first level.
        for (int tap = 0; tap < 4; tap++)
        {
            ResourceUpdateController.Instance.CreateResource(ResourceType.GOLD);
        }
        ResourceUpdateController.Instance.SyncCreatedResources();
        Assert.True(GameSession.RunUntil(() => competitions.competitionProgresses[harvest].uncollectedLevels.Contains(1), 20), session.Trace);
        double gold = ServerGold;
        float clientGold = ResourceStore.Instance.serverResources[1].amount;

        // The top HUD's event part, tapped, opens the events' list: the harvest's card shows its collect button.
        Shown<EventQuestHudController>().OnDisplayClicked();
        TaskListDialogController dialog = Shown<TaskListDialogController>();
        TaskListItemController card = null;
        Assert.True(GameSession.RunUntil(() => (card = dialog.contentView.GetComponentsInChildren<TaskListItemController>().FirstOrDefault()) != null && card.collectView.activeSelf, 5), session.Trace);
        card.OnCollect();

        Assert.True(GameSession.RunUntil(() => competitions.competitionProgresses[harvest].levelsCollected.Contains(1), 10), session.Trace);
        Assert.Equal(gold + 500, ServerGold, 0);
        Assert.Equal(clientGold + 500, ResourceStore.Instance.serverResources[1].amount);
        // The card's burst ends and the card turns back from collectable.
        Assert.True(GameSession.RunUntil(() => !dialog.isRewardAnimating && !card.collectView.activeSelf, 5), session.Trace);

        // Its details button shows the event's overview over its reward tiers, each with its rewards, and the
        // rewards of the leaderboard's ranks.
        card.OnViewDetails();
        CompetitionDetailDialogController details = Shown<CompetitionDetailDialogController>();
        CompetitionDetailOverviewController overview = null;
        Assert.True(GameSession.RunUntil(() => (overview = details.rewardsTableView.GetComponentInChildren<CompetitionDetailOverviewController>()) != null, 5), session.Trace);
        Assert.Equal("Harvest Festival", overview.title.text);
        // Its bar shows the points reached (a share of the tiers), and no value of its own.
        Assert.Equal("10 PTS", overview.progressBarText.text);
        Assert.DoesNotContain(overview.progressBar.GetComponentsInChildren<TMPro.TMP_Text>().Select(label => label.text)
            .Concat(overview.progressBar.GetComponentsInChildren<UnityEngine.UI.Text>().Select(label => label.text)), text => text.Contains("/"));
        Assert.Equal(new[] { "10 PTS", "1,000 PTS", "5,000 PTS" }, details.rewardsTableView.GetComponentsInChildren<CompetitionDetailTierRewardRowItemController>()
            .Where(tier => tier.rewardList.GetComponentInChildren<RewardItemController>() != null).Select(tier => tier.title.text));
        Assert.Equal(2, details.rewardsTableView.GetComponentsInChildren<CompetitionDetailLeaderboardsRewardsRowController>().Length);
        // Its leaderboard's tab, tapped, shows the leaderboard in the overview's place, and its info tab the overview again.
        Tap(details.leaderboardTab);
        Assert.True(details.leaderboardView.activeSelf && !details.infoView.activeSelf);
        Tap(details.infoTab);
        Assert.True(details.infoView.activeSelf && !details.leaderboardView.activeSelf);
        Assert.Empty(session.LoggedExceptions);
    }

    [Fact]
    public void TheNoInternetOverlayNamesTheLostGameServerWhileItReconnects()
    {
        // The game server gone, the subscription's retries fail until the overlay shows, titled and worded for the
        // reconnection.
        session.Server.Stop();
        NoInternetConnectionOverlayController overlay = null;
        Assert.True(GameSession.RunUntil(() => (overlay = UnityEngine.Object.FindObjectOfType<NoInternetConnectionOverlayController>()) != null, 30),
            session.Trace);
        Assert.True(KrakenApplication.Instance.remoteClient.Reconnecting);
        Assert.Equal(("Reconnecting", "The connection to the game server was lost. Reconnecting..."), (overlay.title.text, overlay.message.text));
    }
}
