using System;
using System.Linq;
using GameServerStandIn;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;
using static GameSession;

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
    public void CollectingACompletedFeatGrantsItsRewardsADragonEggThatHatchesAndMovesTheFeatToItsNextLevel()
    {
        using var session = new GameSession();
        session.BootToCity();
        QuestStore quests = Singleton<QuestStore>.Instance;
        CityQuest feat = quests.FindQuest<CityQuest>(1);
        Assert.True(feat.rewardsPending);
        float gold = Gold();

        // As the top HUD's city goal, which tells what the feat asks for, collects it.
        CityGoalHUDController goal = Shown<CityGoalHUDController>();
        Assert.Equal("Upgrade the Town Hall to level 2", goal.goalDescription.text);
        goal.OnCollectButton();

        Assert.True(GameSession.RunUntil(() => quests.FindQuest<CityQuest>(1).visibleLevel == 2, 20));
        // The goal's dialog (the HUD's goal tapped) tells what the next level asks for.
        goal.OnDisplayClicked();
        Assert.Equal("Upgrade the Town Hall to level 3", Shown<CityGoalDialogController>().description.text);
        Assert.Equal(gold + 500, Gold());
        Assert.False(quests.FindQuest<CityQuest>(1).rewardsPending);
        Assert.Equal(2, City(session)["quests"]["city_quests"][0].Value<int>("level"));

        // Its egg and shards are the Emberwing's, which hatches as the dragon spire's hatch button does.
        UserHero egg = Singleton<HeroStore>.Instance.userHeroes[1];
        Assert.True(egg.unlocked && egg.CanHatch());
        ulong power = ProfileService.GetPower();
        HeroService.HeroHireStart(new GameObject("DragonSpire"), 1);
        Assert.True(GameSession.RunUntil(() => Singleton<HeroStore>.Instance.userHeroes[1].active, 20));

        // The hatchling's power (100 at level 1) counts in the profile and on the power leaderboard alike.
        Assert.Equal(power + 100, ProfileService.GetPower());
        LeaderboardPacket users = null;
        LeaderboardManager.GetUserPowerLeaderboard(p => users = p);
        Assert.True(GameSession.RunUntil(() => users != null, 20));
        Assert.Equal(ProfileService.GetPower(), users.userPowerLeaderboardUserInfo.score);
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

    private static bool Refused(GameSession session, string path)
    {
        return session.ServerLog.Any(line => line.StartsWith(path + " ", StringComparison.Ordinal) && line.Contains("-> 400"));
    }

    /// <summary>The gold pouches' row of the inventory, as the top HUD's gold meter opens it on its gold tab.</summary>
    private static InventoryItemController PouchRow()
    {
        KrakenScreenController.Instance.topHud.OnGoldClicked();
        return Shown<InventoryItemController>();
    }

    private static int OwnedPouches()
    {
        return Singleton<ItemStore>.Instance.GetOwnedCount(5001);
    }

    [Fact]
    public void UsingAResourceTokenFromTheInventoryAddsItsResourceAndTakesTheToken()
    {
        using var session = new GameSession();
        session.BootToCity();
        float gold = Gold();
        Assert.Equal(2, OwnedPouches());
        int used = ServerState.Now;

        // Two are owned: the row's use button asks how many, and the modal's use button uses them.
        PouchRow().Use();
        InventoryStackModalController stack = Shown<InventoryStackModalController>();
        stack.sliderMenu.OnIncreaseButtonClicked();
        stack.Use();

        Assert.True(GameSession.RunUntil(() => OwnedPouches() == 0, 20));
        Assert.Equal(gold + 2000, Gold());
        Assert.Equal(0, City(session)["user_items"]["5001"].Value<int>("count"));
        // The answer holds the city's resources as produced up to the use, food too.
        Assert.True(City(session).Value<int>("resources_updated_at") >= used);
        Assert.True(GameSession.RunUntil(() => Singleton<ResourceStore>.Instance.serverResources[2].amount == City(session)["resources"]["2"].Value<float>("amount"), 5));
    }

    [Fact]
    public void BuyingItemsWithJewelsFromTheInventoryTakesTheirPriceAndMoreThanTheJewelsPayForIsRefused()
    {
        using var session = new GameSession();
        session.BootToCity();
        BankStore bank = Singleton<BankStore>.Instance;

        // The row's buy button opens the purchase, whose count goes up to three before its buy button.
        PouchRow().Buy();
        InventoryPointsPurchaseModalController purchase = Shown<InventoryPointsPurchaseModalController>();
        purchase.OnIncrementClicked();
        purchase.OnIncrementClicked();
        purchase.Buy();

        Assert.True(GameSession.RunUntil(() => OwnedPouches() == 5, 20));
        Assert.Equal(100 - 3 * 10, bank.bankAccountAmounts[2]);

        Assert.True(GameSession.RunUntil(() => !purchase.gameObject.activeInHierarchy, 5));
        PouchRow().Buy();
        purchase = Shown<InventoryPointsPurchaseModalController>();
        for (int more = 1; more < 8; more++)
        {
            purchase.OnIncrementClicked();
        }
        purchase.Buy();

        Assert.True(GameSession.RunUntil(() => Refused(session, "game/item/purchase_items_with_points/"), 20));
        Assert.Equal(70, bank.bankAccountAmounts[2]);
        Assert.Equal(5, OwnedPouches());
    }

    [Fact]
    public void TheFoodMetersTabListsAFoodTokenWhichIsBoughtAndUsed()
    {
        using var session = new GameSession();
        session.BootToCity();
        float food = Singleton<ResourceStore>.Instance.serverResources[2].amount;

        // The top HUD's food meter opens the inventory on its food tab, whose token row buys one with jewels, then uses it.
        KrakenScreenController.Instance.topHud.OnFoodClicked();
        InventoryItemController row = Shown<InventoryItemController>();
        Assert.Equal("Food Sack", row.nameText.text);
        row.Buy();
        Shown<InventoryPointsPurchaseModalController>().Buy();
        Assert.True(GameSession.RunUntil(() => Singleton<ItemStore>.Instance.GetOwnedCount(5002) == 1 && row.useButton.activeSelf, 20), session.Trace);
        row.Use();
        Assert.True(GameSession.RunUntil(() => Singleton<ItemStore>.Instance.GetOwnedCount(5002) == 0, 20), session.Trace);
        Assert.True(Singleton<ResourceStore>.Instance.serverResources[2].amount >= food + 1000);
        Assert.Empty(session.LoggedExceptions);
    }

    [Fact]
    public void AnEnergyPotionBoughtOnTheTopHudsEnergyTabIsUsedFromItsRowAndAddsItsEnergy()
    {
        using var session = new GameSession();
        session.BootToCity();
        Func<int> potions = () => Singleton<ItemStore>.Instance.GetOwnedCount(1902000001);
        Assert.Equal(100, Singleton<ResourceStore>.Instance.userEnergy[(int)EnergyType.PVE].DisplayedAmount);

        // The top HUD's energy opens the inventory on its energy tab; the potion's row buys one with jewels, then uses it.
        KrakenScreenController.Instance.topHud.OnEnergyClicked();
        Shown<InventoryItemController>().Buy();
        Shown<InventoryPointsPurchaseModalController>().Buy();
        Assert.True(GameSession.RunUntil(() => potions() == 1, 20));
        Assert.Equal(90, Singleton<BankStore>.Instance.bankAccountAmounts[2]);
        Shown<InventoryItemController>().Use();

        Assert.True(GameSession.RunUntil(() => potions() == 0, 20));
        Assert.Equal(150, Singleton<ResourceStore>.Instance.userEnergy[(int)EnergyType.PVE].DisplayedAmount);
        // The tab's meter counts up to the energy over its cap.
        TMPro.TextMeshProUGUI meter = Shown<PveEnergyInventoryController>().energyTracker.titleText;
        Assert.True(GameSession.RunUntil(() => meter.text == "150/100", 5), meter.text);
        Assert.Empty(session.LoggedExceptions);
    }

    /// <summary>
    /// As a new player first opens the chest dialog: the story quest's first part, collected from its HUD, gives a
    /// locked chest, whose toast, tapped, opens the dialog.
    /// </summary>
    private static ChestSelectionDialogController ChestDialogFromTheStoryQuestsChest(GameSession session)
    {
        GameSession.CollectTheStoryQuestsFirstPart();
        KrakenToastOverlayController toast = KrakenScreenController.Instance.toastOverlay;
        Assert.True(GameSession.RunUntil(() => toast.toastWrapper.activeSelf && toast.toastTitle.text == "Locked Chest Received", 20), toast.toastTitle.text + session.Trace);
        Assert.Equal("You received a Wooden Chest; 1 chest slot is left.", toast.toastSubtitle.text);
        toast.OnToastClick();
        return Shown<ChestSelectionDialogController>();
    }

    [Fact]
    public void AChestIsUnlockedSpedUpAndCollectedFromTheChestDialog()
    {
        using var session = new GameSession();
        session.BootToCity();
        ChestStore chests = Singleton<ChestStore>.Instance;
        BankStore bank = Singleton<BankStore>.Instance;
        Assert.Equal(UserRewardContainer.State.LOCKED, chests.lockedChests[1].state);

        // In the dialog the oldest locked chest's slot (the new player's) is tapped, its tray shown and
        // its unlock pressed.
        ChestSelectionDialogController dialog = ChestDialogFromTheStoryQuestsChest(session);
        Assert.Equal(2, chests.lockedChests.Count);
        dialog.OnUnlockableChestSelected(0);
        Assert.True(GameSession.RunUntil(() => dialog.contextTray.headerText.text.StartsWith("Unlock "), 5), dialog.contextTray.headerText.text);
        dialog.OnUnlockPressed();

        Assert.True(GameSession.RunUntil(() => chests.unlockings.ContainsKey(1), 20));
        Assert.False(chests.CanStartUnlocking());
        Assert.Equal(UserRewardContainer.State.LOCKED, chests.lockedChests[1].state);

        // The tray now speeds the unlock up for jewels.
        var tracker = (ChestUnlockingTimerTracker)SingletonBehaviour<TimerTrackingController>.Instance.GetTracker(TimerType.CHEST_UNLOCKING, 1);
        int cost = tracker.GetSpeedupCost();
        Assert.True(cost > 0);
        Assert.True(GameSession.RunUntil(() => dialog.contextTray.costTimerDriver.gameObject.activeSelf, 5));
        dialog.contextTray.costTimerDriver.OnClick();

        Assert.True(GameSession.RunUntil(() => chests.lockedChests[1].state == UserRewardContainer.State.COLLECTABLE, 20));
        Assert.Empty(chests.unlockings);
        Assert.Equal(100 - cost, bank.bankAccountAmounts[2]);

        // Tapping the slot again collects the chest; the reveal's tap opens it and, as the chest's clip
        // ends, shows its first reward.
        float gold = Gold();
        dialog.OnUnlockableChestSelected(0);

        Assert.True(GameSession.RunUntil(() => !chests.lockedChests.ContainsKey(1), 20));
        Assert.InRange(Gold(), gold + 100, gold + 300);
        Assert.Equal(3, OwnedPouches());
        Assert.Null(City(session)["user_reward_containers"]["1"]);
        ChestRevealModalController reveal = null;
        Assert.True(GameSession.RunUntil(() => (reveal = UnityEngine.Object.FindObjectOfType<ChestRevealModalController>()) != null
            && reveal.GetComponentInChildren<ChestRevealAnimationHooks>() != null, 5));
        reveal.RevealChestReward();
        Assert.True(GameSession.RunUntil(() => reveal.GetComponentsInChildren<ChestRevealRewardController>().Length == 1, 5), session.Trace);
        // On its way out the reward's name and amount show in the reveal's details.
        Reward shown = reveal.GetComponentInChildren<ChestRevealRewardController>().Reward;
        Assert.True(GameSession.RunUntil(() => reveal.rewardDetailsReveal.titleText.text == Reward.GetName(shown.rewardType, shown.rewardId), 5), reveal.rewardDetailsReveal.titleText.text);
        Assert.Equal("+" + KrakenUtility.FormatDecimal(shown.amount, true), reveal.rewardDetailsReveal.countText.text);
        Assert.Empty(session.LoggedExceptions);
    }

    [Fact]
    public void BuyingAChestFromTheChestDialogsGridTakesItsJewelPriceAndGrantsItsContents()
    {
        using var session = new GameSession();
        session.BootToCity();

        // The grid holds the chest on sale (the supply chest, with no unlock time); its tile opens the tray, whose buy button buys it.
        ChestSelectionDialogController dialog = ChestDialogFromTheStoryQuestsChest(session);
        float gold = Gold();
        Assert.Single(dialog.itemGridView.GetComponentsInChildren<ChestSelectionItem>());
        dialog.OnItemSelected(0);
        Assert.True(GameSession.RunUntil(() => dialog.contextTray.headerText.text.StartsWith("Buy "), 5), dialog.contextTray.headerText.text);
        dialog.OnBuyPressed();

        Assert.True(GameSession.RunUntil(() => OwnedPouches() == 3, 20), session.Trace);
        Assert.Equal(100 - 30, Singleton<BankStore>.Instance.bankAccountAmounts[2]);
        Assert.InRange(Gold(), gold + 100, gold + 300);
        Shown<ChestRevealModalController>();
        Assert.Empty(session.LoggedExceptions);
    }

    [Fact]
    public void TheChestDialogsTrayFollowsTheChestTappedFromTheGridToALockedSlotAndBack()
    {
        using var session = new GameSession();
        session.BootToCity();

        // The grid's chest on sale, tapped, opens the tray to buy it and lifts its tile over the dialog.
        ChestSelectionDialogController dialog = ChestDialogFromTheStoryQuestsChest(session);
        ChestSelectionItem tile = dialog.itemGridView.GetComponentsInChildren<ChestSelectionItem>().Single();
        ChestUnlockItem slot = dialog.unlockItems[0];
        dialog.OnItemSelected(0);
        Assert.True(GameSession.RunUntil(() => dialog.contextTray.headerText.text.StartsWith("Buy "), 5), dialog.contextTray.headerText.text);
        // The tray holds the chest it shows.
        Assert.True(dialog.contextTray.IsSetup());
        Assert.Equal(dialog.highlightParent, tile.transform.parent);

        // The oldest locked chest's slot, tapped next, turns the tray to its unlock and is lifted in turn; the tile goes
        // back into the grid.
        dialog.OnUnlockableChestSelected(0);
        Assert.True(GameSession.RunUntil(() => dialog.contextTray.headerText.text.StartsWith("Unlock ") && slot.scalePoint.parent == dialog.highlightParent, 5), dialog.contextTray.headerText.text);
        Assert.NotEqual(dialog.highlightParent, tile.transform.parent);

        // The tile, tapped again, turns the tray back to buying it, and the slot's chest goes back into its slot.
        dialog.OnItemSelected(0);
        Assert.True(GameSession.RunUntil(() => dialog.contextTray.headerText.text.StartsWith("Buy "), 5), dialog.contextTray.headerText.text);
        Assert.Equal(dialog.highlightParent, tile.transform.parent);
        Assert.Equal(slot.transform, slot.scalePoint.parent);
        Assert.Empty(session.LoggedExceptions);
    }

    [Fact]
    public void ABundleOfTheStoresChestTabIsBoughtWithJewelsOnceAndItsPromotionLimitHolds()
    {
        using var session = new GameSession();
        session.BootToCity();
        float gold = Gold();

        // The action menu's shop button opens the store, where the chest tab is tapped (the tab it opened on, and the other tabs'
        // tables, switch off); the bundle's tile opens its contents
        // (each time after its back button, its rows reused, each row showing its icon), whose button buys it.
        KrakenScreenController.Instance.bottomHud.actionMenuController.OnShopButtonClick();
        StoreMenuController store = Shown<StoreMenuController>();
        // It opens on its bundle tab, which lists the app store's bundle at the platform store's price; its contents list
        // its jewels once, as Jewels, and its buy button shows that price.
        StoreMenuSpecialBundleItemController starter = Shown<StoreMenuSpecialBundleItemController>();
        Assert.Equal("Starter Chest", starter.name.text);
        Assert.Equal("$4.99", starter.cost.text);
        starter.OnViewDetails();
        StoreItemContentsDialogController starterContents = Shown<StoreItemContentsDialogController>();
        Assert.True(GameSession.RunUntil(() => starterContents.GetComponentsInChildren<StoreItemContentsItemController>().Length == 2, 5), session.Trace);
        Assert.Equal(new[] { "Gold Pouch × 5", "Jewels × 200" }, starterContents.GetComponentsInChildren<StoreItemContentsItemController>().Select(row => row.title.text + " " + row.count.text).OrderBy(row => row));
        Assert.Equal("$4.99", starterContents.iapBuyButtonText.text);
        starterContents.OnBackButtonClicked();
        Assert.True(GameSession.RunUntil(() => !starterContents.gameObject.activeInHierarchy, 5));
        store.chestTab.tab.isOn = true;
        Assert.False(store.bundleTab.isOn || store.jewelTab.tableView.gameObject.activeInHierarchy);
        Func<StoreMenuDailyChestItemController> tile = () => KrakenScreenController.Instance.GetComponentsInChildren<StoreMenuDailyChestItemController>().FirstOrDefault(t => t.title.text == "Pouch Bundle");
        StoreItemContentsDialogController contents = null;
        for (int opening = 0; opening < 3; opening++)
        {
            if (contents != null) contents.OnBackButtonClicked();
            Assert.True(GameSession.RunUntil(() => tile() != null, 5));
            tile().OnViewDetails();
            contents = Shown<StoreItemContentsDialogController>();
            Assert.True(GameSession.RunUntil(() => contents.GetComponentsInChildren<StoreItemContentsItemController>().Any(row => row.title.text == "Gold Pouch"), 5), session.Trace);
            // It shows the bundle's rows, sorted, and no other (its row prefab is no row of its own), each with its icon.
            StoreItemContentsItemController[] rows = contents.GetComponentsInChildren<StoreItemContentsItemController>();
            Assert.Equal(new[] { "Gold", "Gold Pouch" }, rows.Select(row => row.title.text));
            Assert.True(GameSession.RunUntil(() => rows.All(row => row.iconController != null && row.iconController.icon.isActiveAndEnabled && row.iconController.icon.sprite != null), 5), "opening " + (opening + 1));
        }
        contents.OnBuyClicked();

        Assert.True(GameSession.RunUntil(() => Singleton<StoreStore>.Instance.localStoreProductDetails["bundle.pouches"].promoPurchaseCount == 1 && OwnedPouches() == 5, 20));
        Assert.Equal(80, Singleton<BankStore>.Instance.bankAccountAmounts[2]);
        Assert.Equal(gold + 500, Gold());
        Assert.Equal("Generic Reward Collected", KrakenScreenController.Instance.toastOverlay.toastTitle.text);
        // Bought as often as its promotion allows, its tile shows it sold out.
        Assert.True(GameSession.RunUntil(() => tile().purchasedOverlay.activeSelf, 5));
        // The bundle tab tapped again lists its bundle anew.
        store.bundleTab.tab.isOn = true;
        Assert.Equal("Starter Chest", Shown<StoreMenuSpecialBundleItemController>().name.text);
        Assert.Empty(session.LoggedExceptions);
    }

    [Fact]
    public void AJewelPackOfTheStoresJewelTabGoesToBillingWhichEndsItCancelledAndGrantsNothing()
    {
        using var session = new GameSession();
        session.BootToCity();

        // Billing lists the server's jewel pack at the platform store's price; its tile's buy button hands the purchase to billing.
        StoreService.StoreLink(StoreMenuController.Tab.Jewel);
        StoreMenuJewelPackItemController tile = Shown<StoreMenuJewelPackItemController>();
        Assert.Equal("Pile of Jewels", tile.title.text);
        Assert.Equal("$0.99", tile.cost.text);
        tile.OnPurchaseClicked();

        AlertModalController alert = null;
        Assert.True(GameSession.RunUntil(() => (alert = UnityEngine.Object.FindObjectOfType<AlertModalController>()) != null && alert.message.text == "User canceled.", 20));
        Assert.Equal(100, Singleton<BankStore>.Instance.bankAccountAmounts[2]);
        Assert.False(session.Answered("game/android/purchase_product/"));
    }

    [Fact]
    public void ASpeedupShortOfJewelsShowsTheJewelStoreOfferWhoseButtonOpensTheStore()
    {
        using var session = new GameSession();
        session.BootToCity();
        // All the jewels go on ten pouches.
        PouchRow().Buy();
        InventoryPointsPurchaseModalController purchase = Shown<InventoryPointsPurchaseModalController>();
        for (int more = 1; more < 10; more++)
        {
            purchase.OnIncrementClicked();
        }
        purchase.Buy();
        Assert.True(GameSession.RunUntil(() => Singleton<BankStore>.Instance.bankAccountAmounts[2] == 0, 20), session.Trace);

        // The Barracks' upgrade while the farm is built offers the farm's speed-up menu, whose jewel button finds too few.
        LandService.ConstructionUpgrade(new GameObject("Farm"), 2);
        Assert.True(GameSession.RunUntil(() => LandStore.Instance.lands[2].construction != null, 10), session.Trace);
        LandService.BuildingDetailLink(3);
        Shown<BuildingActionDialogController>().OnUpgradeConfirmed();
        Shown<SpeedupModalController>().Purchase();

        StoreModalController offer = Shown<StoreModalController>();
        Assert.Equal("Not enough Jewels", offer.title.text);
        Assert.True(offer.storeButton.gameObject.activeSelf);
        offer.OnStoreButtonClicked();
        Assert.True(Shown<StoreMenuController>().jewelTab.isOn);
        Assert.NotNull(LandStore.Instance.lands[2].construction);
        Assert.Empty(session.LoggedExceptions);
    }

    /// <summary>The settings, opened from the bottom HUD's action menu.</summary>
    private static SettingsDialogController SettingsDialog()
    {
        KrakenScreenController.Instance.bottomHud.actionMenuController.OnSettingsButtonClick();
        return (SettingsDialogController)KrakenScreenController.Instance.TopDialog;
    }

    private static void Confirm()
    {
        ConfirmationModalController modal = null;
        Assert.True(GameSession.RunUntil(() => (modal = UnityEngine.Object.FindObjectOfType<ConfirmationModalController>()) != null && modal.gameObject.activeInHierarchy, 10));
        modal.OnContinueButtonClicked();
    }

    [Fact]
    public void SettingsChangedInTheDialogAreKeptForTheNextRun()
    {
        using var session = new GameSession();
        session.BootToCity();
        SettingsDialogController settings = SettingsDialog();

        settings.OnMasterVolumeAmountChanged(0.25f);
        settings.OnMusicVolumeAmountChanged(0.5f);
        settings.OnScreenTimeoutToggled(false);
        session.Stop();
        Assert.Empty(session.LoggedExceptions);
        session.ClearServerLog();
        session.BootToCity(startupNotice: true);

        Assert.Equal(0.25f, PreferenceStore.Instance.masterVolumeAmount);
        Assert.Equal(0.5f, PreferenceStore.Instance.musicVolumeAmount);
        Assert.False(PreferenceStore.Instance.screenTimeout);
    }

    [Fact]
    public void FrenchChosenInTheSettingsIsSentWithEveryCallAfterTheRestart()
    {
        using var session = new GameSession();
        session.BootToCity();
        session.ClearServerLog();

        SettingsDialog().OnLanguageCodeClicked("fr");
        Confirm();
        GameSession.AcceptStartupNotice();

        Assert.True(GameSession.RunUntil(() => session.Answered("game/auth/login/") && session.Answered("game/poll/notices/"), 30), session.Trace);
        string[] calls = session.ServerLog.SkipWhile(line => !line.StartsWith("game/auth/login/ ", StringComparison.Ordinal))
            .Where(line => line.StartsWith("game/", StringComparison.Ordinal)).ToArray();
        Assert.All(calls, line => Assert.Contains(" [fr] -> ", line));
        Assert.True(session.LoggedExceptions.Count == 0, string.Join("\n", session.LoggedExceptions) + "\n" + session.Trace);
    }

    [Fact]
    public void ResettingTheAccountAfterTwoConfirmationsStartsItOverFromTheStartingCity()
    {
        using var session = new GameSession();
        session.BootToCity();
        ResourceManager.UseResourceTokens(5001, 2, data => { });
        Assert.True(GameSession.RunUntil(() => OwnedPouches() == 0, 20));
        session.ClearServerLog();

        SettingsDialog().ResetUser();
        Confirm();
        Assert.False(session.Answered("game/admin/reset_user/"));
        Confirm();
        GameSession.AcceptStartupNotice();

        Assert.True(GameSession.RunUntil(() => session.Answered("game/admin/reset_user/") && session.Answered("game/poll/notices/")
            && UnityEngine.SceneManagement.SceneManager.GetSceneByName("City").isLoaded && OwnedPouches() == 2, 30));
        Assert.Equal(2, City(session)["user_items"]["5001"].Value<int>("count"));
        Assert.Equal(1, session.Server.State.Accounts.Count());
    }

    [Fact]
    public void DataTheClientLacksIsReportedToSupportOncePerRunAndThePlayerIsAskedToRestart()
    {
        using var session = new GameSession();
        session.BootToCity();
        int failures = 0;

        ChestService.BuyChest(new GameObject("Store"), 9999, null, () => failures++);
        ChestService.BuyChest(new GameObject("Store"), 9999, null, () => failures++);

        Assert.True(GameSession.RunUntil(() => session.Answered("game/feedback/debug_info/"), 20));
        GameSession.RunUntil(() => false, 0.3);
        var reports = session.Server.State.Accounts.Single().Reports.Where(r => r.Value<string>("text").Contains("reward_container_missing_9999")).ToList();
        Assert.Single(reports);
        Assert.Equal("debug_info", reports[0].Value<string>("kind"));
        Assert.NotNull(UnityEngine.Object.FindObjectOfType<AlertModalController>());
        Assert.Equal(0, failures);
        Assert.Equal(100, Singleton<BankStore>.Instance.bankAccountAmounts[2]);
    }

    [Fact]
    public void TheAdvisorsPendingConversationsShowInTurnAndEachEndCompletesIt()
    {
        using var session = new GameSession();
        session.BootToCity();
        ConversationStore conversations = Singleton<ConversationStore>.Instance;
        Assert.Equal(2, conversations.userConversations.Count);
        ConversationOverlayController overlay = KrakenScreenController.Instance.conversationOverlayController;

        // By their rank: the welcome, then the troops' one, whose end brings the barracks into view.
        foreach (string line in new[] { "Welcome to your city, my lord!", "Your barracks stand ready to train troops." })
        {
            int pending = conversations.userConversations.Count;
            Assert.True(GameSession.RunUntil(() => overlay.isConversationRunning.val && overlay.gameObject.activeInHierarchy, 20), session.Trace);
            // A tap shows the whole line; the next one, past the last line, ends the conversation.
            overlay.OnConversationClicked();
            Assert.Equal(line, overlay.elementLeft.conversationMessage.text);
            overlay.OnConversationClicked();
            Assert.True(GameSession.RunUntil(() => conversations.userConversations.Count == pending - 1, 20), session.Trace);
        }

        Assert.True(GameSession.RunUntil(() => !overlay.gameObject.activeSelf && KrakenScreenController.Instance.cityMenu.nameView.text == "BARRACKS", 20), session.Trace);
        Assert.Empty(session.Errors);
        Assert.False(conversations.HasPendingConversation());
        Assert.Empty(City(session)["conversations"]);
    }

    /// <summary>The adventures dialog's row of the adventure with that description.</summary>
    private static TimerQuestViewController Adventure(string description)
    {
        TimerQuestDialogController dialog = UnityEngine.Object.FindObjectOfType<TimerQuestDialogController>();
        return dialog == null ? null : dialog.GetComponentsInChildren<TimerQuestViewController>().FirstOrDefault(row => row.description.text == description);
    }

    [Fact]
    public void ACityAdventureTakesTheFreeSlotAndIsCollectedOnceItsTimeIsUp()
    {
        using var session = new GameSession();
        session.BootToCity();
        DurationQuestStore adventures = Singleton<DurationQuestStore>.Instance;

        // The action menu's adventures button opens them: a row for each adventure offered, whose start
        // button takes the one free slot.
        KrakenScreenController.Instance.bottomHud.actionMenuController.OnTimerQuestButtonClick();
        TimerQuestViewController errand = null, road = null;
        Assert.True(GameSession.RunUntil(() => (errand = Adventure("A quick errand for the villagers")) != null
            && (road = Adventure("Make the road to the hills safe")) != null, 20), session.Trace);
        int id = adventures.QuestInfo.cityQuests.Single(q => q.questId == 301).id;
        errand.OnStartQuest();

        Assert.True(GameSession.RunUntil(() => adventures.FindQuest(QuestType.CITY_TIMER_QUEST, id).Started, 20));
        Assert.Equal(0, adventures.QuestInfo.CityQuestSlotsRemaining);

        session.ClearServerLog();
        road.OnStartQuest();
        Assert.True(GameSession.RunUntil(() => Refused(session, "game/duration_quests/start_city_quest/"), 20));
        Assert.False(adventures.QuestInfo.cityQuests.Single(q => q.questId == 302).Started);

        // Its row's collect button, once its time is up, collects its gold.
        Assert.True(GameSession.RunUntil(() => adventures.FindQuest(QuestType.CITY_TIMER_QUEST, id).Collectable
            && (errand = Adventure("A quick errand for the villagers")) != null && errand.collectButton.activeSelf, 10), session.Trace);
        float gold = Gold();
        errand.OnCollectQuest();

        Assert.True(GameSession.RunUntil(() => adventures.QuestInfo.CityQuestSlotsRemaining == 1, 20));
        Assert.Equal(gold + 300, Gold());
        Assert.True(GameSession.RunUntil(() => Adventure("A quick errand for the villagers") == null, 5), session.Trace);
        Assert.Null(adventures.FindQuest(QuestType.CITY_TIMER_QUEST, id));

        // In a clan, the dialog's clan tab, tapped (the city's then off), lists the clan's adventures, whose start button takes
        // the clan's slot; the city's tab, tapped back, lists the city's again.
        GroupManager.CreateGroup("Deep Ones", "DEEP", "from below", true, true, true, data => GroupService.RefreshUserGroupStatus(), null);
        Assert.True(GameSession.RunUntil(() => Singleton<GroupStore>.Instance.isInGroup, 20), session.Trace);
        TimerQuestDialogController dialog = Shown<TimerQuestDialogController>();
        Tap(dialog.clanTimerQuestToggle);
        Assert.True(dialog.clanTimerQuestToggle.isOn && !dialog.cityTimerQuestToggle.isOn);
        TimerQuestViewController caravan = null;
        Assert.True(GameSession.RunUntil(() => (caravan = Adventure("Guard the caravan together")) != null && Adventure("Make the road to the hills safe") == null, 5), session.Trace);
        caravan.OnStartQuest();
        Assert.True(GameSession.RunUntil(() => adventures.QuestInfo.clanQuests.Single().Started, 20), session.Trace);
        Assert.Equal(0, adventures.QuestInfo.ClanQuestSlotsRemaining);
        Tap(dialog.cityTimerQuestToggle);
        Assert.True(dialog.cityTimerQuestToggle.isOn && !dialog.clanTimerQuestToggle.isOn && Adventure("Make the road to the hills safe") != null && Adventure("Guard the caravan together") == null);
        Assert.Empty(session.LoggedExceptions);
    }

    [Fact]
    public void LinkingAStudioIdOfAnotherPlayerSwapsTheDeviceToThatPlayer()
    {
        using var session = new GameSession();
        session.BootToCity();
        // The top HUD shows the running event, as the swap's restart finds it.
        Assert.True(GameSession.RunUntil(() => Shown<EventQuestHudController>().ActiveDriver != null, 5));
        int deviceUser = UserStore.Instance.gameUser.userId;
        GameServerStandIn.Account other = session.Server.State.CreateAccount("Faraway");
        var form = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>>
        {
            { "username", new System.Collections.Generic.List<string> { "far@away.example" } },
            { "password", new System.Collections.Generic.List<string> { "secret1" } },
        };
        Assert.Equal(200, session.Server.Dispatch(new GameServerStandIn.Request("game/link/jalmelio_create_account/", form, other)).Status);
        // The settings show a row a service; Facebook's sign-in is cancelled, and its row tells so.
        SettingsAccountDetailsController rows = SettingsDialog().GetComponentInChildren<SettingsAccountDetailsController>();
        Assert.True(GameSession.RunUntil(() => rows.services.Length == 3 && rows.services.All(row => row.container.activeSelf), 20));
        FacebookLoginController facebook = rows.GetComponentInChildren<FacebookLoginController>();
        facebook.AttemptLink();
        Assert.True(GameSession.RunUntil(() => facebook.message.text == "Facebook login did not succeed.", 10));
        Assert.Empty(session.Errors.Where(e => !e.StartsWith("Google Play - authenticated?")));

        // The JALMELIO ID row's button opens its sign-in, whose submit links with the email and password typed in.
        rows.GetComponentInChildren<JalmelioIdLoginController>().ShowLoginDialog();
        JalmelioIdLoginDialogController login = GameSession.Shown<JalmelioIdLoginDialogController>();
        login.email.text = "far@away.example";
        login.password.text = "wrong-password";
        login.OnLogin();

        Assert.True(GameSession.RunUntil(() => Refused(session, "game/link/jalmelio_get_selections/") && login.submit.Actionable, 20));
        Assert.Equal(deviceUser, UserStore.Instance.gameUser.userId);

        login.password.text = "secret1";
        login.OnLogin();
        Confirm();
        GameSession.AcceptStartupNotice();

        Assert.True(GameSession.RunUntil(() => session.Answered("game/link/jalmelio_link_users/") && UserStore.Instance != null
            && UserStore.Instance.gameUser != null && UserStore.Instance.gameUser.userId == other.UserId
            && UnityEngine.SceneManagement.SceneManager.GetSceneByName("City").isLoaded, 30));
        Assert.Equal("Faraway", UserStore.Instance.gameUser.username);
        Assert.NotNull(other.JalmelioId);
        Assert.True(session.LoggedExceptions.Count == 0, string.Join("\n", session.LoggedExceptions) + "\n" + session.Trace);
    }

    [Fact]
    public void AStartupNoticesNewsLinkOpensItsPageAndItsActionLinksRunInTheGame()
    {
        using var session = new GameSession();
        session.BootToCity();
        // The studio links its startup notice to its news page.
        var notice = (JObject)session.Server.State.Seed["startup_notices"][0]["notice"];
        session.Stop();
        session.Boot();
        var opened = new System.Collections.Generic.List<string>();
        UnityEngine.Application.logMessageReceived += (condition, stackTrace, type) =>
        {
            if (condition.StartsWith("Application.OpenURL: ")) opened.Add(condition.Substring("Application.OpenURL: ".Length));
        };

        // On the next start the notice shows; its goto button, labelled as the studio says, opens the news page outside the game, and its OK goes on.
        NotificationModalController shown = null;
        Assert.True(GameSession.RunUntil(() => (shown = UnityEngine.Object.FindObjectOfType<NotificationModalController>()) != null && shown.gotoButton.gameObject.activeSelf, 30));
        Assert.Equal(notice.Value<string>("text"), shown.messageText.text);
        Assert.Equal("Read the news", shown.gotoButtonText.text);
        shown.gotoButton.onClick.Invoke();
        Assert.Equal(notice.Value<string>("url"), Assert.Single(opened));
        GameSession.AcceptStartupNotice();
        Assert.True(GameSession.RunUntil(() => UnityEngine.SceneManagement.SceneManager.GetSceneByName("City").isLoaded && session.Answered("game/poll/notices/"), 30));

        // A review request asks whether the player enjoys the game, then to rate it in the store.
        new StartupNotice { type = 0, url = "action://review_request?{}" }.GotoAction();
        FancyConfirmationModalController ask = null;
        Assert.True(GameSession.RunUntil(() => (ask = UnityEngine.Object.FindObjectOfType<FancyConfirmationModalController>()) != null && ask.gameObject.activeInHierarchy, 10));
        Assert.Contains(UserStore.Instance.gameUser.username, ask.messageLabel.text);
        ask.OnConfirmClicked();
        Assert.True(GameSession.RunUntil(() => (ask = UnityEngine.Object.FindObjectOfType<FancyConfirmationModalController>()) != null && ask.gameObject.activeInHierarchy
            && ask.titleLabel.text == "Tell the World!", 10));
        ask.OnConfirmClicked();
        Assert.NotEqual(0, PreferenceStore.Instance.lastReviewDate);
        Assert.Empty(session.Errors);

        // A restart action starts the game over; the studio's next notice shows then, its goto button sending the request its action names, which the server answers.
        session.ClearServerLog();
        new StartupNotice { type = 1, url = "action://restart?{}" }.GotoAction();
        Assert.True(GameSession.RunUntil(() => (shown = UnityEngine.Object.FindObjectOfType<NotificationModalController>()) != null && shown.gotoButton.gameObject.activeSelf
            && shown.gotoButtonText.text == "Send for them", 30));
        shown.gotoButton.onClick.Invoke();
        Assert.True(GameSession.RunUntil(() => session.Answered("game/duration_quests/get_quests/"), 20), session.Trace);
        GameSession.AcceptStartupNotice();
        Assert.True(GameSession.RunUntil(() => session.Answered("game/auth/login/") && session.Answered("game/poll/notices/"), 30));

        // Each notice seen once, the next start shows none.
        session.ClearServerLog();
        KrakenApplication.Instance.Restart();
        Assert.True(GameSession.RunUntil(() => session.Answered("game/auth/login/") && session.Answered("game/poll/notices/"), 30));
        Assert.Null(UnityEngine.Object.FindObjectOfType<NotificationModalController>());
    }

    /// <summary>A building's next level, as its dialog's upgrade and speed-up buttons have it built.</summary>
    private static void Upgrade(int landId)
    {
        LandService.ConstructionUpgrade(new GameObject("BuildingActionDialog"), landId);
        Assert.True(GameSession.RunUntil(() => LandStore.Instance.lands[landId].construction != null, 20));
        LandService.ConstructionSpeedup(new GameObject("BuildingActionDialog"), (ConstructionTimerTracker)TimerTrackingController.Instance.GetTracker(TimerType.CONSTRUCTION, landId));
        Assert.True(GameSession.RunUntil(() => LandStore.Instance.lands[landId].construction == null, 20));
    }

    [Fact]
    public void ANewPlayersTutorialCompletesItsFirstStageAtOnceAndTheNextWhenTheFarmGrows()
    {
        using var session = new GameSession();
        session.BootToCity();

        // The first stage (the city stands) is done at once and told to the server; the tutorial runs on.
        Assert.True(GameSession.RunUntil(() => TutorialStore.Instance.currentTutorialStage.GetValueOrDefault(1) == 1, 20));
        Assert.NotNull(City(session)["tutorial"]["1"]["1"]);
        Assert.NotNull(TutorialController.RunningInstance);

        // The farm's next level completes the next stage, the last of the track: the track is done.
        Upgrade(2);
        Assert.True(GameSession.RunUntil(() => TutorialStore.Instance.completedTutorials.Contains(1), 20));
        Assert.NotNull(City(session)["tutorial"]["1"]["2"]);
    }

    [Fact]
    public void TheTownHallsNextLevelUnfoldsTheStoreReviewWhichAsksForARatingOnce()
    {
        using var session = new GameSession();
        session.BootToCity();
        Assert.True(UnfoldingService.IsUnfolded(UnfoldingStep.REALM));
        Assert.False(UnfoldingService.IsUnfolded(UnfoldingStep.STORE_REVIEW));

        Upgrade(1);

        FancyConfirmationModalController ask = null;
        Assert.True(GameSession.RunUntil(() => (ask = UnityEngine.Object.FindObjectOfType<FancyConfirmationModalController>()) != null && ask.gameObject.activeInHierarchy, 20));
        Assert.True(UnfoldingService.IsUnfolded(UnfoldingStep.STORE_REVIEW));
        int asked = PreferenceStore.Instance.lastReviewAskDate;
        Assert.NotEqual(0, asked);
        UnfoldingStore.Instance.OnDependencyUpdate();
        Assert.Equal(asked, PreferenceStore.Instance.lastReviewAskDate);
    }

    [Fact]
    public void AMessageToTheStudiosSupportIsDelivered()
    {
        using var session = new GameSession();
        session.BootToCity();

        // The settings' help button opens a mail to the studio's support.
        SettingsDialog().OnHelpButtonClicked();
        InboxComposeModalController compose = null;
        Assert.True(GameSession.RunUntil(() => (compose = UnityEngine.Object.FindObjectOfType<InboxComposeModalController>()) != null && compose.gameObject.activeInHierarchy, 5));
        compose.subjectInput.text = "Help";
        compose.messageInput.text = "My farm needs help.";
        compose.OnSendButtonClicked();

        Assert.True(GameSession.RunUntil(() => session.Server.State.Shared["support_mailboxes"]?["Northwind Studio"] != null, 20), session.Trace);
        Assert.Equal("My farm needs help.", session.Server.State.Shared["support_mailboxes"]["Northwind Studio"].Single().Value<string>("message"));
        Assert.Empty(session.Errors.Where(e => !e.StartsWith("Google Play - authenticated?")));
    }

    [Fact]
    public void ANewPlayersDeviceRegistersForPushAndTheSettingsToggleTurnsItOff()
    {
        using var session = new GameSession();
        // A new install's process: no registration made yet (an earlier run in this test process made one).
        typeof(PushNotificationService).GetField("registered", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, false);
        session.BootToCity();
        Assert.True(GameSession.RunUntil(() => session.Answered("game/push_notification/gcm/enable/"), 20), session.Trace);
        Assert.Null(UnityEngine.Object.FindObjectOfType<AlertModalController>());

        // A push to the device, tapped by the player, is told to the server with its id and type.
        VoxelBusters.NativePlugins.NPBinding.NotificationService.ReceiveRemoteNotification(new VoxelBusters.NativePlugins.CrossPlatformNotification
        {
            AlertBody = "Your farm is ready.",
            UserInfo = new System.Collections.Generic.Dictionary<string, string> { { "id", "42" }, { "type", "3" } },
        }, true);
        Assert.True(GameSession.RunUntil(() => session.ServerLog.Any(line => line.StartsWith("game/push_notification/gcm/track/ gcm_id=42&action_id=1&type=3&")), 20), session.Trace);

        SettingsDialogController settings = SettingsDialog();
        Assert.True(GameSession.RunUntil(() => PushNotificationService.IsServerRegistered() == true && settings.notificationToggle.isOn, 20), session.Trace);

        settings.OnNotificationToggled(false);

        Assert.True(GameSession.RunUntil(() => session.Answered("game/push_notification/gcm/disable/"), 20), session.Trace);
        PushNotificationService.CheckServerRegistration();
        Assert.True(GameSession.RunUntil(() => PushNotificationService.IsServerRegistered() == false && !settings.notificationToggle.isOn, 20), session.Trace);
    }

    [Fact]
    public void LeavingTheGameSchedulesTheNudgesAndComingBackTakesThemAway()
    {
        using var session = new GameSession();
        session.BootToCity();

        UnityEngine.StandIn.Engine.SendApplicationPause(true);

        Assert.True(PushNotificationService.IsScheduled(LocalNotificationType.Nudge, 0));
        Assert.True(PushNotificationService.IsScheduled(LocalNotificationType.Nudge, 1));

        UnityEngine.StandIn.Engine.SendApplicationPause(false);

        Assert.False(PushNotificationService.IsScheduled(LocalNotificationType.Nudge, 0));
        Assert.False(PushNotificationService.IsScheduled(LocalNotificationType.Nudge, 1));
    }
}
