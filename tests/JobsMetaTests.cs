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

    private static bool Refused(GameSession session, string path)
    {
        return session.ServerLog.Any(line => line.StartsWith(path + " ", StringComparison.Ordinal) && line.Contains("-> 400"));
    }

    /// <summary>The inventory tab of a resource, as the inventory dialog holds it (its table is not shown here).</summary>
    private static ResourceInventoryController GoldTab()
    {
        var tab = new GameObject("ResourceInventory");
        tab.SetActive(false);
        var controller = tab.AddComponent<ResourceInventoryController>();
        controller.Setup((int)ResourceType.GOLD);
        return controller;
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
        var pouch = (InventoryCounterUnit)Singleton<TechTreeStore>.Instance.techTree.items[5001];
        float gold = Gold();
        Assert.Equal(2, OwnedPouches());

        GoldTab().Use(pouch, 2);

        Assert.True(GameSession.RunUntil(() => OwnedPouches() == 0, 20));
        Assert.Equal(gold + 2000, Gold());
        Assert.Equal(0, City(session)["user_items"]["5001"].Value<int>("count"));
    }

    [Fact]
    public void BuyingItemsWithJewelsTakesTheirPriceAndUsingMoreTokensThanOwnedIsRefused()
    {
        using var session = new GameSession();
        session.BootToCity();
        var pouch = (InventoryCounterUnit)Singleton<TechTreeStore>.Instance.techTree.items[5001];
        BankStore bank = Singleton<BankStore>.Instance;
        bool bought = false;

        GoldTab().Buy(pouch, 3, () => bought = true);

        Assert.True(GameSession.RunUntil(() => bought && OwnedPouches() == 5, 20));
        Assert.Equal(100 - 3 * 10, bank.bankAccountAmounts[2]);

        float gold = Gold();
        GoldTab().Use(pouch, 6);

        Assert.True(GameSession.RunUntil(() => Refused(session, "game/resource/use_resource_tokens/"), 20));
        GameSession.RunUntil(() => false, 0.3);
        Assert.Equal(5, OwnedPouches());
        Assert.Equal(gold, Gold());

        GoldTab().Buy(pouch, 8, null);

        Assert.True(GameSession.RunUntil(() => Refused(session, "game/item/purchase_items_with_points/"), 20));
        Assert.Equal(70, bank.bankAccountAmounts[2]);
    }

    [Fact]
    public void AChestIsUnlockedSpedUpAndCollectedFromTheChestDialog()
    {
        using var session = new GameSession();
        session.BootToCity();
        ChestStore chests = Singleton<ChestStore>.Instance;
        BankStore bank = Singleton<BankStore>.Instance;
        Assert.Equal(UserRewardContainer.State.LOCKED, chests.lockedChests[1].state);

        // As the treasure smith's menu opens it: the locked chest's slot is tapped, its tray shown
        // (the tray's clip, art not here, ends with the event that shows it) and its unlock pressed.
        ChestService.UnlockingLink();
        ChestSelectionDialogController dialog = null;
        Assert.True(GameSession.RunUntil(() => (dialog = UnityEngine.Object.FindObjectOfType<ChestSelectionDialogController>()) != null, 5));
        dialog.OnUnlockableChestSelected(0);
        dialog.trayController.ExecuteTransition();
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

        // Tapping the slot again collects the chest; the reveal's tap opens it (the chest's clip ends
        // with the event that emits a reward) and shows its rewards one by one.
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
        reveal.GetComponentInChildren<ChestRevealAnimationHooks>().EmitReward();
        Assert.Equal(1, reveal.GetComponentsInChildren<ChestRevealRewardController>().Length);
        Assert.Empty(session.LoggedExceptions);
    }

    [Fact]
    public void BuyingAChestTakesItsJewelPriceAndGrantsItsContents()
    {
        using var session = new GameSession();
        session.BootToCity();
        BankStore bank = Singleton<BankStore>.Instance;
        float gold = Gold();
        bool bought = false;

        ChestService.BuyChest(new GameObject("Store"), 7001, () => bought = true);

        Assert.True(GameSession.RunUntil(() => bought && OwnedPouches() == 3, 20));
        Assert.Equal(50, bank.bankAccountAmounts[2]);
        Assert.InRange(Gold(), gold + 100, gold + 300);
    }

    [Fact]
    public void ALocalStoreBundleIsBoughtWithJewelsOnceAndItsPromotionLimitHolds()
    {
        using var session = new GameSession();
        session.BootToCity();
        StoreStore store = Singleton<StoreStore>.Instance;
        BankStore bank = Singleton<BankStore>.Instance;
        Assert.True(GameSession.RunUntil(() => store.localStoreProductDetails.ContainsKey("bundle.pouches"), 20));
        float gold = Gold();
        RewardCollectingPacket packet = null;

        StoreService.BuyProduct(new GameObject("StoreMenu"), store.localStoreProductDetails["bundle.pouches"], data => packet = data, null);

        Assert.True(GameSession.RunUntil(() => packet != null && store.localStoreProductDetails["bundle.pouches"].promoPurchaseCount == 1, 20));
        Assert.Equal(2, packet.collectedRewards.Count);
        Assert.Equal(80, bank.bankAccountAmounts[2]);
        Assert.Equal(5, OwnedPouches());
        Assert.Equal(gold + 500, Gold());

        session.ClearServerLog();
        StoreService.BuyProduct(new GameObject("StoreMenu"), store.localStoreProductDetails["bundle.pouches"], data => packet = null, null);
        GameSession.RunUntil(() => false, 0.3);

        Assert.NotNull(packet);
        Assert.False(session.Answered("game/purchase/buy_local_store_product/"));
        Assert.Equal(80, City(session)["bank_account"].Value<int>("points"));
    }

    [Fact]
    public void AJewelPackBoughtThroughBillingEndsCancelledAndGrantsNothing()
    {
        using var session = new GameSession();
        session.BootToCity();
        bool? successful = null;

        SingletonBehaviour<JALMELIO.IAP.BaseIAPController>.Instance.PurchaseConsumableProduct(new GameObject("StoreMenu"), "jewels.pile",
            (done, code, error) => successful = done);

        Assert.True(GameSession.RunUntil(() => successful != null, 20));
        Assert.False(successful.Value);
        Assert.Equal(100, Singleton<BankStore>.Instance.bankAccountAmounts[2]);
        Assert.False(session.Answered("game/android/purchase_product/"));
    }

    private static SettingsDialogController SettingsDialog()
    {
        var dialog = new GameObject("SettingsDialog");
        dialog.SetActive(false);
        return dialog.AddComponent<SettingsDialogController>();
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
        session.BootToCity();

        Assert.Equal(0.25f, PreferenceStore.Instance.masterVolumeAmount);
        Assert.Equal(0.5f, PreferenceStore.Instance.musicVolumeAmount);
        Assert.False(PreferenceStore.Instance.screenTimeout);
    }

    [Fact]
    public void ResettingTheAccountAfterTwoConfirmationsStartsItOverFromTheStartingCity()
    {
        using var session = new GameSession();
        session.BootToCity();
        GoldTab().Use((InventoryCounterUnit)Singleton<TechTreeStore>.Instance.techTree.items[5001], 2);
        Assert.True(GameSession.RunUntil(() => OwnedPouches() == 0, 20));
        session.ClearServerLog();

        SettingsDialog().ResetUser();
        Confirm();
        Assert.False(session.Answered("game/admin/reset_user/"));
        Confirm();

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
    public void AConversationTheAdvisorHadWithThePlayerIsCompletedAndLeavesThePendingOnes()
    {
        using var session = new GameSession();
        session.BootToCity();
        ConversationStore conversations = Singleton<ConversationStore>.Instance;
        Assert.True(conversations.HasPendingConversation());

        conversations.userConversations[0].conversation.Complete(new GameObject("ConversationOverlay"));

        Assert.True(GameSession.RunUntil(() => conversations.userConversations.Count == 0, 20));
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

        // As the activity menu's adventures row opens it: a row for each adventure offered, whose start
        // button takes the one free slot.
        DurationQuestService.DurationQuestLink();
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
        Assert.False(adventures.FindQuest(QuestType.CITY_TIMER_QUEST, id).Displayable);
        Assert.Empty(session.LoggedExceptions);
    }

    private static JalmelioIdLoginController IdLogin()
    {
        var login = new GameObject("JalmelioIdLogin");
        login.SetActive(false);
        var controller = login.AddComponent<JalmelioIdLoginController>();
        controller.loginButton = login.AddComponent<UnityEngine.UI.Button>();
        return controller;
    }

    [Fact]
    public void LinkingAStudioIdOfAnotherPlayerSwapsTheDeviceToThatPlayer()
    {
        using var session = new GameSession();
        session.BootToCity();
        int deviceUser = UserStore.Instance.gameUser.userId;
        GameServerStandIn.Account other = session.Server.State.CreateAccount("Faraway");
        var form = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>>
        {
            { "username", new System.Collections.Generic.List<string> { "far@away.example" } },
            { "password", new System.Collections.Generic.List<string> { "secret1" } },
        };
        Assert.Equal(200, session.Server.Dispatch(new GameServerStandIn.Request("game/link/jalmelio_create_account/", form, other)).Status);
        bool finished = false;

        IdLogin().AttemptLink("far@away.example", "wrong-password", () => finished = true);

        Assert.True(GameSession.RunUntil(() => finished, 20));
        Assert.True(Refused(session, "game/link/jalmelio_get_selections/"));
        Assert.Equal(deviceUser, UserStore.Instance.gameUser.userId);

        finished = false;
        IdLogin().AttemptLink("far@away.example", "secret1", () => finished = true);
        Assert.True(GameSession.RunUntil(() => finished, 20));
        Confirm();

        Assert.True(GameSession.RunUntil(() => session.Answered("game/link/jalmelio_link_users/") && UserStore.Instance != null
            && UserStore.Instance.gameUser != null && UserStore.Instance.gameUser.userId == other.UserId
            && UnityEngine.SceneManagement.SceneManager.GetSceneByName("City").isLoaded, 30));
        Assert.Equal("Faraway", UserStore.Instance.gameUser.username);
        Assert.NotNull(other.JalmelioId);
    }

    [Fact]
    public void AStartupNoticesActionLinkRunsTheServersRequestAndARestartAction()
    {
        using var session = new GameSession();
        session.BootToCity();
        var news = new StartupNotice { type = 0, text = "Read the news", url = "action://remote_request?{\"path\":\"game/message/set_notices_last_viewed_id/\",\"data\":{\"last_viewed_id\":1}}" };

        news.GotoAction();

        Assert.True(GameSession.RunUntil(() => session.Answered("game/message/set_notices_last_viewed_id/"), 20));
        Assert.Equal(1, City(session).Value<int>("notices_last_viewed_id"));

        session.ClearServerLog();
        new StartupNotice { type = 1, url = "action://restart?{}" }.GotoAction();

        Assert.True(GameSession.RunUntil(() => session.Answered("game/auth/login/") && session.Answered("game/poll/notices/"), 30));
    }

    [Fact]
    public void ThePushSettingFollowsWhetherTheServerHasAnEnabledDeviceOfThePlayer()
    {
        using var session = new GameSession();
        session.BootToCity();
        GameServerStandIn.Account account = session.Server.State.Accounts.Single();

        PushNotificationService.CheckServerRegistration();
        Assert.True(GameSession.RunUntil(() => PushNotificationService.IsServerRegistered() == false, 20));

        var form = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>>
        {
            { "bundle_id", new System.Collections.Generic.List<string> { "1" } },
            { "token", new System.Collections.Generic.List<string> { "device-token" } },
        };
        Assert.Equal(200, session.Server.Dispatch(new GameServerStandIn.Request("game/push_notification/gcm/enable/", form, account)).Status);
        PushNotificationService.CheckServerRegistration();
        Assert.True(GameSession.RunUntil(() => PushNotificationService.IsServerRegistered() == true, 20));

        form["token"][0] = "token-the-server-never-saw";
        Assert.Equal(200, session.Server.Dispatch(new GameServerStandIn.Request("game/push_notification/gcm/disable/", form, account)).Status);
        PushNotificationService.CheckServerRegistration();
        Assert.True(GameSession.RunUntil(() => PushNotificationService.IsServerRegistered() == false, 20));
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
