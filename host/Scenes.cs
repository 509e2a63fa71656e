// The start: the scenes the game loads (PreSplash, Splash, Main, City, Realm), built as the engine loads a scene file.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.StandIn;

namespace Host
{
    /// <summary>
    /// The scene files are not here, so each scene is written down as its root objects and the
    /// game's components on them.
    /// Loading one does what the engine does with a scene file: it makes every object (inactive,
    /// on a canvas, so with a RectTransform), sets the serialized fields, then activates the roots
    /// in order (Awake, OnEnable). A field that references another root's component gets that
    /// component; the few references a scene sets otherwise are in the wiring table; everything
    /// else is blank content (the engine stand-in's Blanks), as art and prefabs are not here.
    /// </summary>
    public static class Scenes
    {
        public const string PRE_SPLASH = "PreSplash";
        public const string SPLASH = "Splash";
        public const string MAIN = "Main";
        public const string CITY = "City";
        public const string REALM = "Realm";

        /// <summary>The tag NavigationController looks for on a loaded scene's roots.</summary>
        private const string SCENE_LOADING_TAG = "SceneLoadingController";

        /// <summary>The tag of the camera the realm is seen through (Camera.main: the world map measures taps by it).</summary>
        private const string MAIN_CAMERA_TAG = "MainCamera";

        private class Root
        {
            public string Name;
            public string Tag;
            public string[] Components;
        }

        private static Root R(string name, params string[] components)
        {
            return new Root { Name = name, Components = components };
        }

        private static Root Loading(string name, params string[] components)
        {
            return new Root { Name = name, Tag = SCENE_LOADING_TAG, Components = components };
        }

        /// <summary>In build order: the first one is what the engine loads at start (and what a restart goes back to).</summary>
        private static readonly List<KeyValuePair<string, Root[]>> scenes = new List<KeyValuePair<string, Root[]>>
        {
            Scene(PRE_SPLASH,
                R("PreSplash", "PreSplashController")),
            Scene(SPLASH,
                R("Application", "KrakenApplication"),
                R("Audio", "AudioController"),
                R("Strings", "StringContainerController"),
                R("SplashScreen", "KrakenSplashScreenController"),
                R("Login", "LoginController", "LoadingTipsController", "DownloadQuitMetricsController"),
                // The social SDKs, started as the game starts and kept for its whole run, and the
                // acknowledgement of the push notifications it is opened with.
                R("Facebook", "FacebookInitController"),
                R("GooglePlay", "GooglePlayInitController"),
                R("NotificationTracking", "NotificationTrackingController")),
            // Roots whose Awake others rely on come first: the engine wakes a scene's objects in
            // no fixed order, but each finds the others already there (FindObjectOfType); here the
            // roots wake one after the other.
            Scene(MAIN,
                R("Strings", "StringContainerController"),
                R("AssetContainer", "AssetContainerController"),
                R("SharedUIPool", "SharedUIPoolSingleton"),
                R("Tutorial", "TutorialController"),
                R("TimerTracking", "TimerTrackingController"),
                R("RenderCamera", "Camera", "RenderCameraController"),
                R("UIProjectionCamera", "Camera", "UIProjectionCameraController"),
                R("Audio", "AudioController", "MusicController", "BackgroundAudioSequenceController", "BackgroundAudioStateController"),
                R("InternetConnection", "InternetConnectionController", "NoInternetConnectionOverlayController"),
                R("LocalNotification", "KrakenLocalNotificationController"),
                R("StoreReview", "StoreReviewController"),
                R("IAP", "IAPController"),
                R("NativeEdit", "NativeEditController"),
                R("Navigation", "NavigationController"),
                R("Screen", "Canvas", "KrakenScreenController"),
                R("Metrics", "SessionMetricsController", "FPSMetricsController", "MemoryMetricsController", "ActivityIndicatorMetricsController"),
                R("Poll", "PollController"),
                R("Subscription", "SubscriptionController"),
                R("ResourceUpdate", "ResourceUpdateController"),
                R("StoreDataPreload", "StoreDataPreloadController"),
                R("MainPostLoad", "MainPostLoadController")),
            Scene(CITY,
                Loading("CityLoading", "CityLoadingController"),
                R("CityCamera", "Camera", "CityCameraController")),
            Scene(REALM,
                Loading("RealmLayout", "RealmLayoutController"),
                Loading("RealmRange", "RealmRangeController"),
                Loading("RealmLayoutProps", "RealmLayoutPropController"),
                R("Realm", "RealmController"),
                new Root { Name = "RealmCamera", Tag = MAIN_CAMERA_TAG, Components = new[] { "Camera", "RealmCameraController" } },
                R("RealmInput", "RealmInputController"),
                R("RealmIndicators", "RealmIndicatorsController")),
        };

        /// <summary>
        /// References the scene sets otherwise than a blank placeholder (declaring type.field, or for
        /// a field of a blank part, the part's holder.part.field): the components the placeholder
        /// object carries, or none for a reference the scene leaves unset.
        /// </summary>
        private static readonly Dictionary<string, string[]> wiring = new Dictionary<string, string[]>
        {
            // The dialogs' dimmed background fades in and out.
            { "KrakenScreenController.dialogBackgroundButton", new[] { "Button", "FadeController" } },
            // The cameras of the City and Realm scenes, known once those scenes load.
            { "NavigationController.cityCameraController", null },
            { "NavigationController.realmCameraController", null },
            // Outside the game screen (the loading tips' bubble in Splash) no reward animation plays.
            { "BaseSpeechBubbleController.rewardBurstingDriver", null },
            // An inventory's rows are items, each as tall as its layout element says.
            { "AbstractInventoryController.itemPrefab", new[] { "InventoryItemController", "LayoutElement" } },
            // A store item's contents are laid out in a column, whose width its header's text wraps to.
            { "StoreItemContentsDialogController.tableView.contentLayoutGroup", new[] { "VerticalLayoutGroup" } },
            // A content row's icon is a poolable reward item, which the row lets go of as it is stored for reuse.
            { "StoreItemContentsItemController.iconController", new[] { "RewardItemController", "PoolableObject" } },
            // A scout report's troop and dragon rows are poolable, given back to their pools as the report closes.
            { "ScoutReportDialogController.troopItemPool.pooledObject", new[] { "ScoutReportDialogTroopItemController", "PoolableObject", "LayoutElement" } },
            { "ScoutReportDialogController.dragonItemPool.pooledObject", new[] { "ScoutReportDialogDragonItemController", "PoolableObject", "LayoutElement" } },
            // The realm's tiles, and the sites its pool hands out (a building that sorts its
            // renderers, on a pivot that animates).
            { "RealmLayoutController.tilePrefab", new[] { "RealmLayoutTileController" } },
            { "RealmController.sitePool.pooledObject", new[] { "SiteController", "LayeredRendererGroup" } },
            { "SiteController.buildingPivot", new[] { "Animator" } },
            // The shared UI pools hand out rows of their kind (attributes, list titles, costs,
            // prerequisites); an attribute list's own pools are optional and left unset.
            { "SharedUIPoolSingleton.attributeDisplayPool.poolableObject", new[] { "PoolableObject", "AttributeDisplayItem" } },
            { "SharedUIPoolSingleton.columnarAttributeDisplayPool.poolableObject", new[] { "PoolableObject", "AttributeDisplayItem" } },
            { "SharedUIPoolSingleton.listTitleDisplayPool.poolableObject", new[] { "PoolableObject", "ListTitleDisplayItem" } },
            { "SharedUIPoolSingleton.resourceCostDisplayPool.poolableObject", new[] { "PoolableObject", "ResourceCostDisplayItem" } },
            { "SharedUIPoolSingleton.prerequisiteTextDisplayPool.poolableObject", new[] { "PoolableObject", "PrerequisiteTextDisplay" } },
            { "SharedUIPoolSingleton.prerequisiteBasicDisplayPool.poolableObject", new[] { "PoolableObject", "PrerequisiteBasicDisplay" } },
            { "SharedUIPoolSingleton.prerequisiteSetDisplayPool.poolableObject", new[] { "PoolableObject", "PrerequisiteSetDisplay" } },
            { "AttributeDisplay.customObjectPool", null },
            { "AttributeDisplay.customCategoryTitlePool", null },
            { "ResourceCostDisplay.customObjectPool", null },
            // A research's icon fills its radial mask as its timer runs.
            { "ResearchIconWidget.radialMaskDriver", new[] { "Image", "ClippingTimerDriver" } },
            // The event HUD's timer shows on a TextMeshPro text, as the rest of its view does.
            { "QuestInfoViewController.timerDriver", new[] { "TMPTimerDriver" } },
            // The research menu's list scrolls.
            { "ResearchMenuController.scrollView", new[] { "ScrollRect" } },
            // A march's row (troop activity, city defence) lists its troops.
            { "TableViewMarchItemController.troopDetailItemPool.pooledObject", new[] { "TroopActivityDialogTroopDetailItemController" } },
            // The bottom HUD's parts that slide open and shut (each on its collider, fading as a
            // group), and the areas that close them (a collider of the UI's).
            { "BottomHudController.actionMenuController", new[] { "ActionMenuController", "BoxCollider2D", "CanvasGroup" } },
            { "BottomHudController.troopActivityButton", new[] { "TroopActivityDialogButtonController", "BoxCollider2D", "CanvasGroup" } },
            { "BottomHudController.clanHelpButton", new[] { "ClanHelpDialogButtonController", "BoxCollider2D", "CanvasGroup" } },
            { "LeftHudController.activityMenuButtonController", new[] { "ActivityMenuButtonController", "BoxCollider2D", "CanvasGroup" } },
            { "ActivityMenuButtonController.activityMenuController", new[] { "ActivityMenuController", "UICollider", "BoxCollider2D", "CanvasGroup" } },
            { "BottomHudController.bottomHudClosingArea", new[] { "HudClosingAreaController", "UICollider", "BoxCollider2D" } },
            // The bottom HUD's notifications that slide out (the recovery pack's button).
            { "BottomHudController.notificationMenuController", new[] { "SlidingNotificationMenuController" } },
            { "LeftHudController.leftHudClosingArea", new[] { "HudClosingAreaController", "UICollider", "BoxCollider2D" } },
            // An activity row's icon and its progress bar's fill are images of their own.
            { "ActivityMenuItem.icon", new[] { "Image" } },
            { "ProgressBarStyleController.progressBar", new[] { "Image" } },
            // An activity row's button (styled by the timer's state) shows one of its own icons.
            { "ActivityMenuItem.button", new[] { "ActivityMenuItemButtonStyleTimerDriver", "ButtonStyleController" } },
            { "ActivityMenuItemButtonStyleTimerDriver.helpIcon", new[] { "Image" } },
            { "ActivityMenuItemButtonStyleTimerDriver.speedUpIcon", new[] { "Image" } },
            { "ActivityMenuItemButtonStyleTimerDriver.freeSpeedUpIcon", new[] { "Image" } },
            { "ActivityMenuItemButtonStyleTimerDriver.viewIcon", new[] { "Image" } },
            // A resource meter's rate pulses as it changes.
            { "ResourceMeterController.rateText", new[] { "Text", "PulseController" } },
            // The city goal's rewards, and a store bundle row's.
            { "CityGoalDialogController.rewardItemPool.pooledObject", new[] { "RewardItemController", "PoolableObject" } },
            { "StoreMenuController.rewardItemPool.pooledObject", new[] { "RewardItemController", "PoolableObject" } },
            // The training and hospital dialogs page through a troop's item each.
            { "TroopTrainingDialogController.scrollViewItemPool.pooledObject", new[] { "TroopScrollViewItem" } },
            { "TroopHospitalDialogController.scrollViewItemPool.pooledObject", new[] { "TroopScrollViewItem" } },
            // The city's plots: a plot's bubble and its progress bar (each on a canvas of its own), the
            // particles of a construction, a building's level sign; the building standing on a plot is
            // set as it loads.
            { "CityLayoutController.contextBubblePrefab", new[] { "LandContextBubble", "Canvas" } },
            { "CityLayoutController.progressBarPrefab", new[] { "BuildingProgressBarController", "Canvas" } },
            { "CityLayoutController.constructionParticlePool.pooledObject", new[] { "ConstructionParticleController" } },
            { "CityLayoutLandController.structureController", null },
            { "PositionedPrefab.prefab", new[] { "LevelSignController" } },
            // The city menu's buttons, each a pooled item.
            { "CityContextControlController.buttonPool.pooledObject", new[] { "CityContextControlButton" } },
            // The building list's rows (its scroll view scrolls them).
            { "BuildingListDialogController.itemPool.pooledObject", new[] { "BuildingListDialogItemController" } },
            { "BuildingListDialogController.scrollView", new[] { "ScrollRect" } },
            // The relic modal's relic to equip (its button labelled, see the settings), and a dragon ability's
            // row, which lists its attributes from a pool of its own (not the pool the row comes from).
            { "DragonRelicModalController.equippableRelicPrefab", new[] { "DragonRelicModalEquippableItem" } },
            { "DragonSpireDialogAbilityItemController.attributePool", new[] { "ObjectPool" } },
            // A stone's icon fills its radial mask as its craft runs; the reveal of an upgraded stone lists its
            // attributes, a pooled row each.
            { "EquipmentDisplayWidget.equipmentRadialTimer", new[] { "Image", "ClippingTimerDriver" } },
            { "EquipmentRevealDialogController.attributeRowObjectPool.pooledObject", new[] { "EquipmentRevealAttributeDisplay" } },
            // A competition's overview, measured by its content as the details' first row; its reward tiers'
            // rows (a tier's and a leaderboard rank's, each sized by its layout element) show their rewards,
            // pooled items of the details' own.
            { "CompetitionDetailDialogController.overviewPrefab", new[] { "CompetitionDetailOverviewController", "LayoutElement", "ContentSizeFitter" } },
            { "CompetitionDetailTierRewardsRowController.rowControllerPrefab", new[] { "CompetitionDetailTierRewardRowItemController", "LayoutElement" } },
            { "CompetitionDetailDialogController.leaderboardRewardRowPrefab", new[] { "CompetitionDetailLeaderboardsRewardsRowController", "LayoutElement" } },
            { "CompetitionDetailDialogController.rewardObjectPool.pooledObject", new[] { "RewardItemController", "PoolableObject" } },
            // A chest's unlock slot fills its radial mask as the unlock runs; the chest tray's reward previews
            // and the chest reveal's rewards are each a pooled item of its own.
            { "ChestUnlockItem.clippingTimerDriver", new[] { "Image", "ClippingTimerDriver" } },
            { "ChestSelectionContextTray.rewardPreviewPool.pooledObject", new[] { "ChestRewardPreviewItem" } },
            { "ChestRevealModalController.rewardAnimationPool.pooledObject", new[] { "ChestRevealRewardController" } },
            // The marches walking on the realm, and the lines drawn from their source to their target.
            { "RealmController.marchPool.pooledObject", new[] { "MarchController" } },
            { "RealmIndicatorsController.MarchLineControllerPool.pooledObject", new[] { "MarchLineController" } },
            // The activities at a site: a combat, a gathering.
            { "RealmController.combatPool.pooledObject", new[] { "CombatActivityController" } },
            { "RealmController.gatheringPool.pooledObject", new[] { "GatheringActivityController" } },
            // The effect of a gathering at a node, by the resource it yields.
            { "RealmController.goldGatheringAnimationPool.pooledObject", new[] { "ParticleSystem", "PoolableObject" } },
            { "RealmController.foodGatheringAnimationPool.pooledObject", new[] { "ParticleSystem", "PoolableObject" } },
            { "RealmController.oreGatheringAnimationPool.pooledObject", new[] { "ParticleSystem", "PoolableObject" } },
            { "RealmController.jewelGatheringAnimationPool.pooledObject", new[] { "ParticleSystem", "PoolableObject" } },
            // The figures walking with a march (a troop, a dragon, a scout or trader), each run by
            // the realm character's state machine.
            { "RealmController.troopPool.pooledObject", new[] { "RealmTroopController", "PlayMakerFSM", "PlayMakerFSMStateNotifier", "Animator", "SpriteRenderer" } },
            { "RealmController.dragonPool.pooledObject", new[] { "RealmDragonController", "PlayMakerFSM", "PlayMakerFSMStateNotifier", "Animator", "SpriteRenderer" } },
            { "RealmController.characterPool.pooledObject", new[] { "RealmCharacterController", "PlayMakerFSM", "PlayMakerFSMStateNotifier", "Animator", "SpriteRenderer" } },
            // The bottom HUD's chat bar shows the newest lines, each a pooled item; the chat menu's
            // send button is the native one, its input a text field the native one mirrors.
            { "ChatBarController.itemPool.pooledObject", new[] { "ChatBarItemController" } },
            { "ChatMenuController.chatButton", new[] { "NativeButton", "ChatButtonController" } },
            { "ChatMenuController.chatInput", new[] { "TMP_InputField", "NativeInputField" } },
            // A chat line's marks over its coordinates and its clan chest are pooled items of the chat menu's;
            // the clan's topic lays its icon and text out in a row.
            { "ChatMenuController.hotLinkPool.pooledObject", new[] { "HotLinkMarkController" } },
            { "ChatMenuController.clanChestPool.pooledObject", new[] { "ClanChestViewController", "PoolableObject" } },
            { "ChatMenuController.groupTopicLayout", new[] { "StatLayoutController", "HorizontalLayoutGroup" } },
            // A clan chest's rewards, an item each; the clan hub's info view says whether the clan is public.
            { "ClanChestViewController.chestRewardPrefab", new[] { "RewardItemController" } },
            { "ClanHubDialogController.infoControllerPrefab", new[] { "ClanHubInfoDialogController" } },
            { "ClanInfoDialogController.infoControllerPrefab", new[] { "ClanHubInfoDialogController" } },
            // The reports', mail, news and pins' lists copy their rows from a cell kept out of the running scene.
            { "CombatDialogController.itemController", new[] { "CombatDialogItemController" } },
            { "InboxDialogController.itemController", new[] { "InboxDialogItemController" } },
            { "NewsDialogController.itemController", new[] { "NewsDialogItemController" } },
            { "PinDialogController.itemController", new[] { "PinDialogItemController" } },
            // The clan help dialog pages through the player's own requests, a panel each.
            { "ClanHelpRequestDialogController.scrollViewItemPool.pooledObject", new[] { "ClanHelpRequestPanelItemViewController" } },
            // A battle's and a gathering's report list their rewards, a cell each, and a gathering's its dragons as a battle's does.
            { "BattleReportDialogController.rewardItemPool.pooledObject", new[] { "ReportRewardCellController" } },
            { "GatheringReportDialogController.rewardItemPool.pooledObject", new[] { "ReportRewardCellController" } },
            { "GatheringReportDialogController.dragonItemPool.pooledObject", new[] { "BattleReportDialogDragonItemController", "LayoutElement" } },
            // The world map marks the places on it (the own city) with the realm's edge markers, a pooled item each.
            { "WorldMapMenuController.POIPool.pooledObject", new[] { "RealmDiscoveryIndicatorController" } },
        };

        /// <summary>
        /// Prefabs the code loads (from Resources, or by asset name from a bundle) with the game's
        /// components that their callers rely on; the rest of their content is not here.
        /// </summary>
        private static readonly Dictionary<string, string[]> prefabs = new Dictionary<string, string[]>
        {
            { "Prefabs/Utility/MainPostLoadServices", new string[0] },
            // The city's layout: it hands the city camera its vignette and constraints, and links
            // the village and the dragons.
            { "[City]_CityLayout", new[] { "CityLayoutController", "VillageController", "CityDragonsController" } },
            // The village's builder, one for each construction slot.
            { "[CityCharacter]_" + BUILDER, new[] { "BuilderController" } },
            // The game screen's toasts (rewards, chests, notices).
            { "[UI]_" + TOAST_OVERLAY, new[] { "KrakenToastOverlayController" } },
            // The rewards a collect bursts, flying to the top HUD's meters.
            { "[UI]_" + REWARD_BURSTING_OVERLAY, new[] { "RewardBurstingCollectingAnimationController" } },
            // The conversations the player has with the advisors, a speaker on either side.
            { "[UI]_" + CONVERSATION_OVERLAY, new[] { "ConversationOverlayController" } },
            // The game screen's HUDs: the top one (profile, resource meters; its background a layout
            // element), the resources alone, the bottom one.
            { "[UI]_" + TOP_HUD, new[] { "TopHudController", "LayoutElement" } },
            { "[UI]_" + RESOURCE_TOP_HUD, new[] { "ResourceTopHudController" } },
            { "[UI]_" + BOTTOM_HUD, new[] { "BottomHudController", "ChatBarController" } },
            // The dragon shown in the UI (the seed's dragons show as Emberwing): its model is drawn
            // through the UI's material renderer, which the reveal and the spire turn on.
            { "[Dragon]_Emberwing_UI", new[] { "UIDragonController", "UIMaterialRenderer" } },
            // The realm's loading spinner (a control, loaded by name) and the incoming attack warning (a HUD).
            { "[UI]_" + REALM_LOADING_INDICATOR, new[] { "RealmLoadingIndicatorController" } },
            { "[UI]_" + ATTACK_INDICATOR, new[] { "AttackIndicatorController" } },
            // The badge over a realm site (level, name, health).
            { "[UI]_" + SITE_CANVAS, new[] { "SiteCanvasController" } },
            // The city's dialogs (building, training, hospital, research, city goal), whose parts the wiring table sets.
            { "[UI]_BuildingActionDialog", new[] { "BuildingActionDialogController" } },
            { "[UI]_TroopTrainingDialog", new[] { "TroopTrainingDialogController" } },
            { "[UI]_TroopHospitalDialog", new[] { "TroopHospitalDialogController" } },
            { "[UI]_ResearchMenu", new[] { "ResearchMenuController" } },
            { "[UI]_ResearchTreeDialog", new[] { "ResearchTreeDialogController" } },
            { "[UI]_CityGoalDialog", new[] { "CityGoalDialogController" } },
            // A timer's speed-up offer, whose research icon fills its radial mask as the wiring table says.
            { "[UI]_SpeedupModal", new[] { "SpeedupModalController" } },
            { "[UI]_TaskListDialog", new[] { "TaskListDialogController" } },
            { "[UI]_CityDefenceDialog", new[] { "CityDefenceDialogController" } },
            { "[UI]_TroopActivityDialog", new[] { "TroopActivityDialogController" } },
            // The timer quests (the city's and the clan's, in tabs).
            { "[UI]_TimerQuestDialog", new[] { "TimerQuestDialogController" } },
            // The dragon spire (its carousel), a relic slot's modal, the stones to set (its grid), an upgraded stone's reveal, and
            // the seed's dragon egg in the spire, hatched by its animator and drawn through the UI's
            // material renderer.
            { "[UI]_DragonSpireDialog", new[] { "DragonSpireDialogController" } },
            { "[UI]_DragonRelicModal", new[] { "DragonRelicModalController" } },
            { "[UI]_EquipmentSelectionDialog", new[] { "EquipmentSelectionDialogController" } },
            { "[UI]_EquipmentRevealDialog", new[] { "EquipmentRevealDialogController" } },
            // A dragon's level-up, its item's experience bar rolled up as the settings say.
            { "[UI]_DragonLevelUpModal", new[] { "DragonLevelUpModalController" } },
            { "[Dragon]_Emberwing_Shard", new string[0] },
            // The chests' dialog (its grid and unlock slots), the reveal of a chest's rewards, and the
            // chests the dialogs open: the default one and the seed's, each opened by its animator through its hooks.
            { "[UI]_ChestSelectionDialog", new[] { "ChestSelectionDialogController" } },
            { "[UI]_ChestRevealModal", new[] { "ChestRevealModalController" } },
            { "[Chest]_Default_Chest", new[] { "ChestRevealAnimationHooks", "Animator" } },
            { "[Chest]_WoodenChest", new[] { "ChestRevealAnimationHooks", "Animator" } },
            { "[Chest]_ClanChest", new[] { "ChestRevealAnimationHooks", "Animator" } },
            { "[Chest]_GreatClanChest", new[] { "ChestRevealAnimationHooks", "Animator" } },
            { "[Chest]_SlayerChest", new[] { "ChestRevealAnimationHooks", "Animator" } },
            // A competition's details, and a player's profile (its stats) with its avatar chooser (its grid).
            { "[UI]_CompetitionDetailDialog", new[] { "CompetitionDetailDialogController" } },
            { "[UI]_ProfileDialog", new[] { "ProfileDialogController" } },
            { "[UI]_ProfileAvatarChooseModal", new[] { "ProfileAvatarChooseModalController" } },
            // The buildings (the seed's, and the one shown until a building's own has loaded) as the dialogs show them.
            { "[CityBuilding]_Default", new[] { "BuildingController" } },
            { "[CityBuilding]_TownHall", new[] { "BuildingController" } },
            { "[CityBuilding]_Farm", new[] { "BuildingController" } },
            { "[CityBuilding]_Barracks", new[] { "BuildingController" } },
            { "[CityBuilding]_Academy", new[] { "BuildingController" } },
            { "[CityBuilding]_GoldMine", new[] { "BuildingController" } },
            // The troops (the seed's) as the training and hospital dialogs show them, drawn through the UI's material renderer.
            { "[Troop]_Spearman_ui", new[] { "CityTroopController", "UIMaterialRenderer" } },
            { "[Troop]_Archer_ui", new[] { "CityTroopController", "UIMaterialRenderer" } },
            { "[Troop]_Rider_ui", new[] { "CityTroopController", "UIMaterialRenderer" } },
            { "[Troop]_Spearman_injured_ui", new[] { "CityTroopController", "UIMaterialRenderer" } },
            { "[Troop]_Archer_injured_ui", new[] { "CityTroopController", "UIMaterialRenderer" } },
            { "[Troop]_Rider_injured_ui", new[] { "CityTroopController", "UIMaterialRenderer" } },
            // The realm's context menu: over a site, a march or a tile, its rows each showing what fits.
            { "[UI]_" + REALM_CONTEXT_CONTROL, new[] { "RealmContextControlController" } },
            // The city's plots: the context menu over a selected plot (its buttons on a canvas of its own),
            // the panel whose taps make a resource building's resource (both controls, loaded by name),
            // the buildings an empty plot can take, and the building a construction shows until it is done.
            { "[UI]_" + CITY_CONTEXT_CONTROL, new[] { "Canvas", "CityContextControlController" } },
            { "[UI]_" + CITY_CREATION_CONTROL, new[] { "CityCreationControlController" } },
            { "[UI]_BuildingListDialog", new[] { "BuildingListDialogController" } },
            { "[CityBuilding]_Construction", new[] { "BuildingController" } },
            // The march dialog, whose showcase holds the dragons chosen for the march.
            { "[UI]_" + SETUP_MARCH_DIALOG, new[] { "SetupMarchDialogController" } },
            // The march dialog's troop row, a prefab of its own that the dialog's table copies.
            { "[UI]_" + SETUP_MARCH_TROOP_ITEM, new[] { "SetupMarchDialogTroopItemController" } },
            // The chat menu (realm and clan chat, a clan's diplomacy board), opened from the bottom HUD's chat bar.
            { "[UI]_ChatMenu", new[] { "ChatMenuController" } },
            // The clan topic's modal, the clan hub (its info and its chests) and another clan's info.
            { "[UI]_ChatTopicModal", new[] { "ChatTopicModalController" } },
            { "[UI]_ClanHubDialog", new[] { "ClanHubDialogController" } },
            { "[UI]_ClanInfoDialog", new[] { "ClanInfoDialogController" } },
            // The allies (their notices, the player's own, a search) and the leaderboards, each in tabs.
            { "[UI]_AllyDialog", new[] { "AllyDialogController" } },
            { "[UI]_LeaderboardDialog", new[] { "LeaderboardDialogController" } },
            // The lists of reports, mail, news and pins.
            { "[UI]_CombatDialog", new[] { "CombatDialogController" } },
            { "[UI]_InboxDialog", new[] { "InboxDialogController" } },
            { "[UI]_NewsDialog", new[] { "NewsDialogController" } },
            { "[UI]_PinDialog", new[] { "PinDialogController" } },
            // The settings, whose account rows link the account with a service.
            { "[UI]_SettingsDialog", new[] { "SettingsDialogController" } },
            // The store menu, whose tabs list the products, and a product's contents.
            { "[UI]_StoreMenu", new[] { "StoreMenuController" } },
            { "[UI]_StoreItemContentsDialog", new[] { "StoreItemContentsDialogController" } },
            // The offer shown when jewels or resources run short.
            { "[UI]_StoreModal", new[] { "StoreModalController" } },
            // A clan member's rank modal, whose grid lists the clan's ranks.
            { "[UI]_ClanMemberModal", new[] { "ClanMemberModalController" } },
            // The inventory's tabs, which its tab lists (the ui bundle's) name: each a tab button (a resource's
            // with its meter) and the inventory of its kind of item.
            { "[UI]_InventoryTabButton_Speedup", new[] { "TableViewTabController" } },
            { "[UI]_InventoryTabButton_Gold", new[] { "TableViewTabController", "ResourceMeterController" } },
            { "[UI]_InventoryTabButton_Food", new[] { "TableViewTabController", "ResourceMeterController" } },
            { "[UI]_InventoryTabButton_Stone", new[] { "TableViewTabController", "ResourceMeterController" } },
            { "[UI]_InventoryTabButton_Shield", new[] { "TableViewTabController" } },
            { "[UI]_InventoryTabButton_Teleport", new[] { "TableViewTabController" } },
            { "[UI]_InventoryTabButton_PveEnergy", new[] { "TableViewTabController" } },
            { "[UI]_SpeedupInventory", new[] { "SpeedupInventoryController" } },
            { "[UI]_ResourceInventory", new[] { "ResourceInventoryController" } },
            { "[UI]_ShieldInventory", new[] { "ShieldInventoryController" } },
            { "[UI]_TeleportInventory", new[] { "TeleportInventoryController" } },
            { "[UI]_PveEnergyInventory", new[] { "PveEnergyInventoryController" } },
            // The clan's help requests, the reports whose rewards the wiring table sets, and the realm's markers at the
            // screen's edge (pins, marches, fights) whose icons the pin list shows.
            { "[UI]_ClanHelpRequestDialog", new[] { "ClanHelpRequestDialogController" } },
            { "[UI]_BattleReportDialog", new[] { "BattleReportDialogController" } },
            { "[UI]_ReinforcementReportDialog", new[] { "ReinforcementReportDialogController" } },
            { "[UI]_GatheringReportDialog", new[] { "GatheringReportDialogController" } },
            { "[UI]_ScoutReportDialog", new[] { "ScoutReportDialogController" } },
            { "[UI]_" + REALM_DISCOVERY, new[] { "RealmDiscoveryController" } },
            { "[UI]_" + REALM_DISCOVERY_INDICATOR, new[] { "RealmDiscoveryIndicatorController" } },
            // The realm's pin bar (the pin list, the coordinate search) and world map button, controls of the game screen,
            // the coordinate search the bar opens and the world map the button shows.
            { "[UI]_" + PIN_BAR, new[] { "PinBarController" } },
            { "[UI]_" + WORLD_MAP_BUTTON, new[] { "WorldMapButtonController" } },
            { "[UI]_WorldMapMenu", new[] { "WorldMapMenuController" } },
            { "[UI]_CoordinateDialog", new[] { "CoordinateDialogController" } },
            // The game screen's popups: a message with its buttons, and a wait with its message.
            { "[UI]_" + CONFIRM_POPUP, new[] { "ConfirmPopupController" } },
            { "[UI]_" + LOADING_POPUP, new[] { "LoadingPopupController" } },
        };

        private static KeyValuePair<string, Root[]> Scene(string name, params Root[] roots)
        {
            return new KeyValuePair<string, Root[]>(name, roots);
        }

        private const string BUILDER = "Builder";
        private const string RESEARCH_ITEM = "ResearchItem";
        /// <summary>The reuse identifier of a dragon diorama's grid items (DragonDioramaDialogController's).</summary>
        private const string DRAGON_GRID_ITEM = "DragonGridItem";
        /// <summary>The reuse identifiers of the equipment selection's and the chest selection's grid items.</summary>
        private const string EQUIPMENT_ITEM = "EquipmentItem";
        private const string CHEST_ITEM = "ChestItem";
        private const string TOAST_OVERLAY = "ToastOverlay";
        private const string SITE_CANVAS = "SiteCanvas";
        private const string REALM_LOADING_INDICATOR = "RealmLoadingIndicator";
        private const string ATTACK_INDICATOR = "AttackIndicator";
        private const string REWARD_BURSTING_OVERLAY = "RewardBurstingOverlay";
        private const string CONVERSATION_OVERLAY = "ConversationOverlay";
        private const string TOP_HUD = "TopHud";
        private const string RESOURCE_TOP_HUD = "ResourceTopHud";
        private const string BOTTOM_HUD = "BottomHud";
        private const string SETUP_MARCH_DIALOG = "SetupMarchDialog";
        private const string SETUP_MARCH_TROOP_ITEM = "SetupMarchDialogTroopItem";
        private const string REALM_CONTEXT_CONTROL = "RealmContextControl";
        private const string CITY_CONTEXT_CONTROL = "CityContextControl";
        private const string CITY_CREATION_CONTROL = "CityCreationControl";
        /// <summary>The plots of the city's layout, one for each land of the seed's city (land ids 1 to 9).</summary>
        private const int CITY_PLOTS = 9;
        /// <summary>The reuse names of the store's tiles (StoreMenuGridRowController's).</summary>
        private const string STORE_CHEST_ITEM = "StoreMenuDailyChestItem";
        private const string STORE_JEWEL_PACK_ITEM = "StoreMenuJewelPackItem";
        private const string REALM_DISCOVERY = "RealmDiscovery";
        private const string REALM_DISCOVERY_INDICATOR = "RealmDiscoveryIndicator";
        private const string PIN_BAR = "PinBar";
        private const string WORLD_MAP_BUTTON = "WorldMapButton";
        /// <summary>The world map's art, in pixels a side: the tiles it covers are 3.2 pixels wide and high within its borders.</summary>
        private const float WORLD_MAP_ART_SIZE = 2048f;
        private const string CONFIRM_POPUP = "ConfirmPopup";
        private const string LOADING_POPUP = "LoadingPopup";
        /// <summary>The dragon pedestals of a dialog's showcase.</summary>
        private const int SHOWCASE_SLOTS = 3;

        /// <summary>Components whose serialized settings the host fills itself (the settings assets, prefab names).</summary>
        private static readonly Dictionary<string, Action<Component>> settings = new Dictionary<string, Action<Component>>();

        /// <summary>
        /// Registers every scene and prefab with the engine; the application object gets the given
        /// settings asset.
        /// </summary>
        public static void Register(KrakenConfig config)
        {
            // The reward burst's pools hand out icons of each kind of reward, and the amounts shown with them.
            foreach (string reward in new[] { "gold", "food", "ore", "jewel", "genericReward" })
            {
                wiring["RewardBurstingCollectingAnimationController." + reward + "IconPool.pooledObject"] = new[] { "PoolableObject", "Image" };
                wiring["RewardBurstingCollectingAnimationController." + reward + "AmountTextPool.pooledObject"] = new[] { "PoolableObject", "TextMeshProUGUI" };
            }
            settings["KrakenApplication"] = component => ((KrakenApplication)component).config = config;
            // The notification plug-in's settings name the app in the store, where a review request leads.
            VoxelBusters.NativePlugins.NPSettings.Application.StoreIdentifier = Application.identifier;
            settings["VillageController"] = component => ((VillageController)component).builderPrefabName = BUILDER;
            settings["KrakenScreenController"] = component =>
            {
                ((KrakenScreenController)component).overlayPrefabAssetNames = new[] { TOAST_OVERLAY, REWARD_BURSTING_OVERLAY, CONVERSATION_OVERLAY };
                ((KrakenScreenController)component).hudPrefabAssetNames = new[] { TOP_HUD, RESOURCE_TOP_HUD, BOTTOM_HUD };
                // With no menu open the game screen shows the top and bottom HUDs.
                ((KrakenScreenController)component).defaultHudConfiguration = new JALMELIO.UI.AbstractMenuController.HudConfiguration { topHud = true, bottomHud = true };
                ((KrakenScreenController)component).controlPrefabAssetNames = new[] { REALM_LOADING_INDICATOR, REALM_CONTEXT_CONTROL, CITY_CONTEXT_CONTROL, CITY_CREATION_CONTROL, REALM_DISCOVERY,
                    PIN_BAR, WORLD_MAP_BUTTON };
                // The HUDs it makes as it wakes, for the audio to watch from the start.
                ((KrakenScreenController)component).hudPrefabs = new JALMELIO.UI.AbstractViewController[] { Resources.Load<AttackIndicatorController>("[UI]_" + ATTACK_INDICATOR) };
                // The popups it holds from the start (none is loaded on demand).
                ((KrakenScreenController)component).popupPrefabs = new JALMELIO.UI.AbstractPopupController[]
                {
                    Resources.Load<ConfirmPopupController>("[UI]_" + CONFIRM_POPUP), Resources.Load<LoadingPopupController>("[UI]_" + LOADING_POPUP),
                };
            };
            // The background audio of each state: the ambience event, set to that state's ambience.
            settings["BackgroundAudioSequenceController"] = component => ((BackgroundAudioSequenceController)component).audioStates = new[]
            {
                Ambience(BackgroundAudioSequenceController.BackgroundState.CITY, AmbienceChoice.CITY),
                Ambience(BackgroundAudioSequenceController.BackgroundState.REALM, AmbienceChoice.REALM),
                Ambience(BackgroundAudioSequenceController.BackgroundState.REALM_BATTLE, AmbienceChoice.REALM),
                Ambience(BackgroundAudioSequenceController.BackgroundState.STORE, AmbienceChoice.STORE),
            };
            // The realm's site badges come from a pool of the site canvas prefab, loaded by name.
            settings["RealmController"] = component =>
            {
                AssetPool pool = Blanks.Child(component, "siteCanvasPool", new[] { typeof(AssetPool) }).GetComponent<AssetPool>();
                pool.assetChannel = AssetChannel.UI;
                pool.assetName = SITE_CANVAS;
                ((RealmController)component).siteCanvasPool = pool;
            };
            // A resource node's badge shows the icon of the resource gathered there.
            settings["SiteCanvasController"] = component => ((SiteCanvasController)component).rewardIcons = new[] { ResourceType.GOLD, ResourceType.FOOD, ResourceType.STONE }
                .Select(resource => new SiteCanvasController.RewardIcon { rewardType = Reward.Type.RESOURCE, resourceType = resource, sprite = Icon(resource.ToString()) }).ToArray();
            // The training and hospital dialogs page their troops sideways.
            settings["TroopTrainingDialogController"] = component => ((TroopTrainingDialogController)component).scrollView = Paged(component);
            settings["TroopHospitalDialogController"] = component => ((TroopHospitalDialogController)component).scrollView = Paged(component);
            // Their bars, driven by the training's or healing's times, count the time left down.
            foreach (string dialog in new[] { "[UI]_TroopTrainingDialog", "[UI]_TroopHospitalDialog" })
            {
                settings[dialog] = prefab => prefab.GetComponentInChildren<ProgressBarTimeDriver>(true).GetComponent<ProgressBarStyleController>().displayType = ProgressBarDisplayType.PROGRESS_BAR_DISPLAY_TIME;
            }
            // The chat bar pages between the realm's lines and the clan's.
            settings["ChatBarController"] = component => ((ChatBarController)component).carousel = Paged(component, "carousel");
            // The clan topic's modal counts the characters left of 100; a clan that takes anyone who asks is public, and
            // asking to join one while a request to another waits is confirmed first.
            settings["ChatTopicModalController"] = component => ((ChatTopicModalController)component).characterLimit = 100;
            settings["ClanHubInfoDialogController"] = component =>
            {
                ((ClanHubInfoDialogController)component).clanIsPublicText = "Public";
                ((ClanHubInfoDialogController)component).clanIsPrivateText = "Private";
                ((ClanHubInfoDialogController)component).joinConfirmationTitle = "Join Clan?";
                ((ClanHubInfoDialogController)component).joinConfirmationDescription = "Joining this clan cancels your request to join another clan.";
            };
            settings["SettingsDialogController"] = AccountRows;
            // The item strings the scene's string holder references name the rarities (from 1) and the slots the seed's stones go in.
            settings["StringContainerController"] = component =>
            {
                var items = (ItemStringContainer)Blanks.Asset(typeof(ItemStringContainer));
                items.rarityStrings = new LocalizedString[] { "Common", "Rare", "Epic" };
                items.equipmentSlotNames = new[]
                {
                    new EquipmentStringMapping { slot = ExperienceUnitSlot.RESEARCH, text = "Research" },
                    new EquipmentStringMapping { slot = ExperienceUnitSlot.BUILDING, text = "Building" },
                };
                items.ReconstructDictionaries();
                ((StringContainerController)component).itemStringContainer = items;
            };
            // The stones' prompts name the stone in their header ({0}); a dispel's line names what it turns into ({0}).
            settings["[UI]_EquipmentSelectionDialog"] = prefab =>
            {
                EquipmentContextPanel panel = prefab.GetComponent<EquipmentSelectionDialogController>().contextPanel;
                panel.upgradeHeaderFormat = "Upgrade {0}?";
                panel.upgradingHeaderFormat = "Upgrading {0}";
                panel.dispelHeaderFormat = "Dispel {0}?";
                panel.conversionStringFormat = "Dispelling converts this stone into {0}.";
                Clips.Tray(prefab.GetComponent<EquipmentSelectionDialogController>().trayController);
            };
            // The no-internet overlay's title and message: for the internet lost, the game server reconnecting, and the
            // game server lost.
            settings["NoInternetConnectionOverlayController"] = component =>
            {
                var overlay = (NoInternetConnectionOverlayController)component;
                overlay.internetConfig = new NoInternetConnectionOverlayController.DisplayConfig { title = "No Internet Connection", message = "Check your connection; the game resumes once it is back.", titleColor = Color.red };
                overlay.wailordRetryConfig = new NoInternetConnectionOverlayController.DisplayConfig { title = "Reconnecting", message = "The connection to the game server was lost. Reconnecting...", titleColor = Color.yellow };
                overlay.wailordErrorConfig = new NoInternetConnectionOverlayController.DisplayConfig { title = "Connection Lost", message = "The game server cannot be reached. Please try again later.", titleColor = Color.red };
            };
            // The research menu copies its rows and its separator line from prefabs kept out of the running scene.
            settings["ResearchMenuController"] = component =>
            {
                var menu = (ResearchMenuController)component;
                menu.researchCategoryItemController = Blanks.Part(menu, "researchCategoryItemController", new[] { typeof(ResearchMenuItemController) },
                    SceneReferences(new List<Component>()), 0, null, true).GetComponent<ResearchMenuItemController>();
                menu.researchCategorySeparateLine = Blanks.Part(menu, "researchCategorySeparateLine", new Type[0], null, 0, null, true);
            };
            // The research tree lays its researches out three to a row, each a pooled item of the grid's.
            settings["ResearchTreeDialogController"] = component =>
            {
                var tree = (ResearchTreeDialogController)component;
                tree.columnCount = 3;
                tree.reuseIdentifier = RESEARCH_ITEM;
                tree.itemCollectionView = Grid(tree, "itemCollectionView", RESEARCH_ITEM, "ResearchTreeDialogItem", "PoolableObject");
            };
            settings["[UI]_ResearchTreeDialog"] = prefab => Clips.Tray(prefab.GetComponent<ResearchTreeDialogController>().trayController);
            // The realm's music: any of its states may start it or follow another.
            settings["BackgroundAudioStateController"] = component =>
            {
                var music = Blanks.Child(component, "realmMusicStateController", new[] { typeof(RealmMusicStateController) }).GetComponent<RealmMusicStateController>();
                var states = (RealmMusicStateController.State[])Enum.GetValues(typeof(RealmMusicStateController.State));
                Func<RealmMusicStateController.RealmMusicTransition[]> all = () => states
                    .Select(state => new RealmMusicStateController.RealmMusicTransition { destination = state, validDirectTransition = true }).ToArray();
                music.validEntryStates = all();
                music.stateConfiguration = states.Select(state => new RealmMusicStateController.RealmMusicStateConfiguration
                {
                    state = state,
                    actionPreset = state.ToString(),
                    validTransitions = all(),
                }).ToArray();
                ((BackgroundAudioStateController)component).realmMusicStateController = music;
            };
            // A march line is drawn with its own (blank) materials: the line's dashes and the target marker.
            settings["MarchLineController"] = component =>
            {
                ((MarchLineController)component).lineRenderer.sharedMaterial = new Material(Shader.Find("Sprites/Default")) { name = "MarchLine" };
                ((MarchLineController)component).targetRenderer.sharedMaterial = new Material(Shader.Find("Sprites/Default")) { name = "MarchTarget" };
            };
            // The march setup's dragons to pick from on its dragon tab: a pooled item each of the dragon grid's.
            settings["SetupMarchDialogController"] = component =>
            {
                ((SetupMarchDialogController)component).dragonGridView = Grid(component, "dragonGridView", DRAGON_GRID_ITEM, "DragonGridItemController", "PoolableObject");
                ((SetupMarchDialogController)component).heroSlots = Enumerable.Range(0, SHOWCASE_SLOTS)
                    .Select(i => Blanks.Child(component, "HeroSlot" + i, new[] { typeof(UIDragonItemController) }).GetComponent<UIDragonItemController>()).ToArray();
                ((SetupMarchDialogController)component).troopPrefab = Resources.Load<SetupMarchDialogTroopItemController>("[UI]_" + SETUP_MARCH_TROOP_ITEM);
            };
            // A gathering's flag over its node, by who gathers: the player (or nobody known), a clan mate, an enemy.
            settings["GatheringActivityController"] = component => ((GatheringActivityController)component).siteOwnerIndicators = new[] { "Own", "Clan", "Enemy" }
                .Select(owner => Icon("GatheringFlag" + owner)).ToArray();
            settings["RealmContextControlController"] = component => ((RealmContextControlController)component).contextMenuItems = new[]
                {
                    typeof(RealmContextControlHeaderController), typeof(RealmContextControlCoordinateItemController), typeof(RealmContextControlMarchDetailItemController),
                    typeof(RealmContextControlMarchSpacingItemController), typeof(RealmContextControlMarchButtonItemController), typeof(RealmContextControlSiteButtonItemController),
                }.Select(item => (RealmContextControlItemController)Blanks.Child(component, item.Name, new[] { item, typeof(UnityEngine.UI.LayoutElement) }).GetComponent(item)).ToArray();
            settings["RealmCharacterController"] = RealmCharacter.Fill;
            settings["RealmTroopController"] = RealmCharacter.Fill;
            settings["RealmDragonController"] = RealmCharacter.Fill;
            // The city's defence: the dragons to pick from (a pooled item each of the dragon grid's), and the showcase's pedestals.
            settings["CityDefenceDialogController"] = component =>
            {
                ((CityDefenceDialogController)component).dragonGridView = Grid(component, "dragonGridView", DRAGON_GRID_ITEM, "DragonGridItemController", "PoolableObject");
                ((CityDefenceDialogController)component).heroSlots = Enumerable.Range(0, SHOWCASE_SLOTS)
                    .Select(i => Blanks.Child(component, "HeroSlot" + i, new[] { typeof(UIDragonItemController) }).GetComponent<UIDragonItemController>()).ToArray();
            };
            // The dragon spire pages its dragons sideways; an equippable relic's button says what it does
            // with a label of its own.
            settings["DragonSpireDialogController"] = component => ((DragonSpireDialogController)component).carousel = Paged(component, "carousel");
            settings["DragonRelicModalEquippableItem"] = component => Blanks.Child(((DragonRelicModalEquippableItem)component).button, "Label", new[] { typeof(UnityEngine.UI.Text) });
            // A level-up item's roll-up fills the item's own experience bar; the item's animator sits with it, and its Show
            // clip ends with the start of the roll-up.
            settings["[UI]_DragonLevelUpModal"] = prefab =>
            {
                var item = prefab.GetComponent<DragonLevelUpModalController>().itemPrefab;
                item.progressBarAnimator.progressBarToAnimate = item.progressBar;
                item.animator = Clips.Animate(item.gameObject, c => c.AddClip("Show", true, Clips.Clip("Show", 0.25f, Clips.Event("OnShowAnimationFinished", 0.25f))));
            };
            // The egg's hatch clip cracks it open halfway (the hatch is complete) and ends with the effect's end, which destroys
            // the egg's container: the egg sits under the prefab's top object.
            settings["[Dragon]_Emberwing_Shard"] = prefab => Clips.Animate(Blanks.Child(prefab, "Egg", new[] { typeof(ParticleAnimationHooks),
                typeof(DragonHatchAnimationController), typeof(Animator), typeof(JALMELIO.UI.UIMaterialRenderer) }, SceneReferences(new List<Component>())), c => c.AddClip("playHatch", true,
                Clips.Clip("Hatch", 1f, Clips.Event("OnDragonHatchComplete", 0.5f), Clips.Event("OnDragonHatchEnd", 1f))));
            // The stones of a slot, a pooled item each of the equipment selection's grid.
            settings["EquipmentSelectionDialogController"] = component =>
            {
                ((EquipmentSelectionDialogController)component).reuseIdentifier = EQUIPMENT_ITEM;
                ((EquipmentSelectionDialogController)component).itemGridView = Grid(component, "itemGridView", EQUIPMENT_ITEM, "EquipmentSelectionItem");
            };
            // The chests collected or bought at once (a pooled item each of the grid's), and a slot for
            // each locked chest a player may hold.
            settings["ChestSelectionDialogController"] = component =>
            {
                ((ChestSelectionDialogController)component).reuseIdentifier = CHEST_ITEM;
                ((ChestSelectionDialogController)component).itemGridView = Grid(component, "itemGridView", CHEST_ITEM, "ChestSelectionItem");
                ((ChestSelectionDialogController)component).unlockItems = Enumerable.Range(0, config.maxLockedRewardContainer)
                    .Select(i => Blanks.Child(component, "UnlockItem" + i, new[] { typeof(ChestUnlockItem) }, SceneReferences(new List<Component>())).GetComponent<ChestUnlockItem>()).ToArray();
            };
            settings["[UI]_ChestSelectionDialog"] = prefab => Clips.Tray(prefab.GetComponent<ChestSelectionDialogController>().trayController);
            // The event overview's bar is a share of its tiers, its points written beside it: it shows no value of its own.
            settings["CompetitionDetailOverviewController"] = component =>
            {
                ProgressBarStyleController bar = ((CompetitionDetailOverviewController)component).progressBar;
                bar.internalValueText = bar.externalValueText = null;
                bar.internalValueTextTMP = bar.externalValueTextTMP = null;
            };
            // The chest reveal's timings: a reward flies out in half a second, its name and amount shown on the way.
            settings["ChestRevealModalController"] = component =>
            {
                var reveal = (ChestRevealModalController)component;
                reveal.revealDuration = 0.5f;
                reveal.nameRevealTime = 0.25f;
                reveal.hideDuration = 0.25f;
            };
            // The chests it opens: their open and bounce clips each end with a reward's emission.
            foreach (string chest in new[] { "[Chest]_Default_Chest", "[Chest]_WoodenChest", "[Chest]_ClanChest", "[Chest]_GreatClanChest", "[Chest]_SlayerChest" })
            {
                settings[chest] = prefab => Clips.Animate(prefab.gameObject, c =>
                {
                    c.AddClip("Open", Clips.Clip("Open", 0.5f, Clips.Event("EmitReward", 0.5f)));
                    c.AddClip("Bounce", Clips.Clip("Bounce", 0.25f, Clips.Event("EmitReward", 0.25f)));
                });
            }
            // The profile's stats by category, each row a pooled item of its collection view: an attribute's, a category's title.
            settings["ProfileDialogController"] = component =>
            {
                var stats = Blanks.Child(component, "statsDisplay", new Type[0]).AddComponent<StatsDisplay>();
                stats.displayCategories = true;
                stats.collectionView = Grid(stats, "collectionView", "attribute", "AttributeDisplayItem", "PoolableObject");
                stats.collectionView.reuseSources = stats.collectionView.reuseSources
                    .Concat(new[] { Source(stats.collectionView, "category", "ListTitleDisplayItem", "PoolableObject") }).ToArray();
                Blanks.Fill(stats, SceneReferences(new List<Component>()));
                ((ProfileDialogController)component).statsDisplay = stats;
            };
            // The avatars to choose from, a pooled item each of the chooser's grid.
            settings["ProfileAvatarChooseModalController"] = component => ((ProfileAvatarChooseModalController)component).avatarCollectionView =
                Grid(component, "avatarCollectionView", "ProfileAvatarItem", "ProfileAvatarItemController", "PoolableObject");
            // The task list's event tab: the events of the (seed's only) group 0.
            settings["TaskListDialogController"] = component => ((TaskListDialogController)component).competitionGroupFilter = new[] { 0 };
            // The activity menu's rows, each a pooled item of its own.
            settings["ActivityMenuController"] = component =>
            {
                ObjectPool pool = ((ActivityMenuController)component).ActivityMenuItemPool;
                pool.pooledObject = Blanks.Child(pool, "ActivityMenuItem", new[] { typeof(ActivityMenuItem) }, SceneReferences(new List<Component>()));
                pool.pooledObject.SetActive(false);
            };
            // The notification menu's button, the recovery pack's, slides into its one place.
            settings["SlidingNotificationMenuController"] = component =>
            {
                var menu = (SlidingNotificationMenuController)component;
                menu.buttons = new SlidingNotificationButtonController[] { Blanks.Child(component, "recoveryResourcesButton",
                    new[] { typeof(SlidingNotificationRecoveryResourcesButtonController) }, SceneReferences(new List<Component>())).GetComponent<SlidingNotificationRecoveryResourcesButtonController>() };
                menu.buttonPositions = new[] { (RectTransform)Blanks.Child(component, "buttonPosition", new Type[0]).transform };
            };
            // A resource meter shows the resource its place in the HUD names.
            settings["ResourceTopHudController"] = Meters;
            settings["TopHudController"] = component =>
            {
                Meters(component);
                QuestParts((TopHudController)component);
            };
            // The city's plots: each a land of its own, tapped on its collider, tracking the resources
            // its building makes.
            settings["CityLayoutController"] = component =>
            {
                for (int landId = 1; landId <= CITY_PLOTS; landId++)
                {
                    GameObject plot = Blanks.Child(component, "Land" + landId,
                        new[] { typeof(BoxCollider2D), typeof(CityLandResourceTracker), typeof(CityLayoutLandController) }, SceneReferences(new List<Component>()));
                    plot.GetComponent<CityLayoutLandController>().landId = landId;
                    plot.transform.localPosition = new Vector3(landId * CityLayoutController.LAND_SIZE, 0f, 0f);
                }
                // The city's wall, whose bubble (shown while no plot is selected) opens the city's defence.
                Blanks.Child(component, "WallContextBubble", new[] { typeof(WallContextBubble) }, SceneReferences(new List<Component>()));
            };
            // A plot's progress bar: its style is the one its timer driver drives, showing the time left.
            settings["BuildingProgressBarController"] = component =>
            {
                var bar = (BuildingProgressBarController)component;
                bar.styleController = bar.timerDriver.GetComponent<ProgressBarStyleController>();
            };
            // The city's menus are saved hidden: a tap on a plot shows its menu, whose resource button
            // shows the resource taps' panel in its place.
            settings["CityContextControlController"] = component => component.gameObject.SetActive(false);
            settings["CityCreationControlController"] = component => component.gameObject.SetActive(false);
            // The store menu's tabs: chests, gifts and jewel packs a grid of tiles, the app store's bundles a row each;
            // every category is in the basic style.
            settings["StoreMenuController"] = component =>
            {
                var menu = (StoreMenuController)component;
                menu.categoryTypeStyles = new List<StoreMenuController.CategoryTypeStyle> { new StoreMenuController.CategoryTypeStyle { categoryType = StoreSortingCategory.CategoryType.BASIC } };
                menu.chestTab = StoreTab(menu, "chestTab", STORE_CHEST_ITEM, "StoreMenuDailyChestItemController");
                menu.giftTab = StoreTab(menu, "giftTab", STORE_CHEST_ITEM, "StoreMenuDailyChestItemController");
                menu.jewelTab = StoreTab(menu, "jewelTab", STORE_JEWEL_PACK_ITEM, "StoreMenuJewelPackItemController");
                menu.bundleTab = StoreTab(menu, "bundleTab", null, "StoreMenuSpecialBundleItemController");
                Tabs(menu, menu.chestTab, menu.giftTab, menu.jewelTab, menu.bundleTab);
            };
            // An upgraded stone's reveal has a background for each rarity (common, rare, epic).
            settings["EquipmentRevealDialogController"] = component => ((EquipmentRevealDialogController)component).backgrounds = new[] { 1, 2, 3 }
                .Select(rarity => new EquipmentRevealBackground { rarity = rarity, backgroundGradient = Icon("RevealGradient" + rarity), backgroundShadow = Icon("RevealShadow" + rarity) }).ToArray();
            // The store's offer when jewels run short (its first item) and when resources do (its second).
            settings["StoreModalController"] = component => ((StoreModalController)component).items = new[]
            {
                new StoreModalController.StoreModalItem { icon = Icon("Jewels"), titleText = "Not enough Jewels", messageText = "Get more Jewels in the store.", titleColor = Color.white },
                new StoreModalController.StoreModalItem { icon = Icon("Resources"), titleText = "Not enough Resources", messageText = "Buy the missing resources with Jewels.", titleColor = Color.white },
            };
            // A clan member's rank modal: a grid of the clan's ranks.
            settings["ClanMemberModalController"] = component => ((ClanMemberModalController)component).rankCollectionView =
                Grid(component, "rankCollectionView", "ClanRankModalItem", "ClanRankModalItemController", "PoolableObject");
            // A resource's inventory tab shows the meter of its resource (a prefab's own settings go by its name).
            foreach (var meter in new Dictionary<string, ResourceType> { { "Gold", ResourceType.GOLD }, { "Food", ResourceType.FOOD }, { "Stone", ResourceType.STONE } })
            {
                settings["[UI]_InventoryTabButton_" + meter.Key] = prefab => prefab.GetComponent<ResourceMeterController>().resourceType = meter.Value;
            }
            // The nudges that bring a player back: a day, then three days after leaving.
            settings["KrakenLocalNotificationController"] = component => ((KrakenLocalNotificationController)component).nudgeIntervalsInDays = new[] { 1f, 3f };
            // The clan help dialog's own requests page sideways. The realm's markers (copies of their prefab): an icon for
            // each kind of pin (by its type, the last a march's), and for a fight and a gathering.
            settings["ClanHelpRequestDialogController"] = component => ((ClanHelpRequestDialogController)component).scrollView = Paged(component);
            settings["RealmDiscoveryController"] = component =>
            {
                ((RealmDiscoveryController)component).indicatorPrefab = Resources.Load<RealmDiscoveryIndicatorController>("[UI]_" + REALM_DISCOVERY_INDICATOR);
                ((RealmDiscoveryController)component).otherIcons = Enum.GetNames(typeof(Bookmark.Type)).Select(type => Icon("Pin" + type)).ToArray();
                ((RealmDiscoveryController)component).activityIcons = new[] { Icon("Combat"), Icon("Gathering") };
            };
            // The tabs of the clan hub, the allies and the leaderboards.
            settings["[UI]_ClanHubDialog"] = prefab =>
            {
                var hub = prefab.GetComponent<ClanHubDialogController>();
                Tabs(hub, hub.infoTab, hub.clanChestTab);
            };
            settings["[UI]_AllyDialog"] = prefab =>
            {
                var allies = prefab.GetComponent<AllyDialogController>();
                Tabs(allies, allies.noticeTab, allies.ownTab, allies.searchTab);
            };
            settings["[UI]_LeaderboardDialog"] = prefab =>
            {
                var board = prefab.GetComponent<LeaderboardDialogController>();
                Tabs(board, board.userPowerTab, board.groupPowerTab, board.userTroopKillTab);
            };
            // The tabs of the dragon spire, the march setup, the battle and reinforcement reports (in their own tab group)
            // and a competition's detail.
            settings["[UI]_DragonSpireDialog"] = prefab =>
            {
                var spire = prefab.GetComponent<DragonSpireDialogController>();
                Tabs(spire, null, spire.statsToggle, spire.relicToggle, spire.feedingToggle);
                Clips.Tray(spire.trayController);
            };
            settings["[UI]_" + SETUP_MARCH_DIALOG] = prefab =>
            {
                var march = prefab.GetComponent<SetupMarchDialogController>();
                Tabs(march, null, march.troopTab, march.dragonTab);
            };
            settings["[UI]_BattleReportDialog"] = prefab =>
            {
                var report = prefab.GetComponent<BattleReportDialogController>();
                Tabs(report, report.tabs, report.overviewTab, report.participantTab);
            };
            settings["[UI]_ReinforcementReportDialog"] = prefab =>
            {
                var report = prefab.GetComponent<ReinforcementReportDialogController>();
                Tabs(report, report.tabs, report.overviewTab, report.participantTab);
            };
            settings["[UI]_CompetitionDetailDialog"] = prefab =>
            {
                var detail = prefab.GetComponent<CompetitionDetailDialogController>();
                Tabs(detail, null, detail.infoTab, detail.clanTab, detail.leaderboardTab);
            };
            // The tabs of the city defence, the troop activity (marches and rallies, and in each view its own two, in a group
            // on the view, sharing the view's table) and the timer quests (the city's on, as the dialog takes it; each tab's
            // look follows its toggle; each view holds its list), each tab's toggle joined to its own handler.
            settings["[UI]_CityDefenceDialog"] = prefab =>
            {
                var defence = prefab.GetComponent<CityDefenceDialogController>();
                Tabs(defence, null, (defence.overviewTab.tab, "ShowOverview"), (defence.reinforcementsTab.tab, "ShowReinforcements"));
            };
            settings["[UI]_TroopActivityDialog"] = prefab =>
            {
                var activity = prefab.GetComponent<TroopActivityDialogController>();
                Tabs(activity, null, (activity.marchesTab.tab, "ShowMarches"), (activity.ralliesTab.tab, "ShowRallies"));
                Tabs(activity, activity.marchesView.AddComponent<UnityEngine.UI.ToggleGroup>(), (activity.myMarchesTab.tab, "ShowMyMarches"), (activity.enemyMarchesTab.tab, "ShowEnemyMarches"));
                Tabs(activity, activity.ralliesView.AddComponent<UnityEngine.UI.ToggleGroup>(), (activity.clanRalliesTab.tab, "ShowClanRallies"), (activity.enemyRalliesTab.tab, "ShowEnemyRallies"));
                activity.myMarchesTab.tableView.transform.SetParent(activity.marchesView.transform, false);
                activity.enemyMarchesTab.tableView = activity.myMarchesTab.tableView;
                activity.clanRalliesTab.tableView.transform.SetParent(activity.ralliesView.transform, false);
                activity.enemyRalliesTab.tableView = activity.clanRalliesTab.tableView;
            };
            settings["[UI]_TimerQuestDialog"] = prefab =>
            {
                var quests = prefab.GetComponent<TimerQuestDialogController>();
                quests.cityTimerQuestTab.tab = quests.cityTimerQuestToggle;
                quests.clanTimerQuestTab.tab = quests.clanTimerQuestToggle;
                quests.cityTimerQuestToggle.isOn = true;
                quests.cityRefreshTimerMount.SetParent(quests.cityView.transform, false);
                quests.cityQuestMount.SetParent(quests.cityView.transform, false);
                quests.clanRefreshTimerMount.SetParent(quests.clanView.transform, false);
                quests.clanQuestMount.SetParent(quests.clanView.transform, false);
                Tabs(quests, null, (quests.cityTimerQuestToggle, "ShowCityTimerQuests"), (quests.clanTimerQuestToggle, "ShowClanTimerQuests"));
            };
            // The coordinate search's inputs show the view's centre as their placeholder, a text of their own.
            settings["[UI]_CoordinateDialog"] = prefab =>
            {
                var search = prefab.GetComponent<CoordinateDialogController>();
                foreach (var input in new[] { search.xInput, search.yInput })
                {
                    input.placeholder = Blanks.Child(input, "Placeholder", new[] { typeof(UnityEngine.UI.Text) }).GetComponent<UnityEngine.UI.Text>();
                }
            };
            // The realm's markers stand over the whole screen, at its edge when what they mark is off it.
            settings["[UI]_" + REALM_DISCOVERY] = prefab => ((RectTransform)prefab).sizeDelta = new Vector2(Screen.width, Screen.height);
            // The world map menu fills the screen, its map image as large as the map's art; its pans and taps reach it.
            settings["[UI]_WorldMapMenu"] = prefab =>
            {
                var map = prefab.GetComponent<WorldMapMenuController>();
                ((RectTransform)map.transform).sizeDelta = new Vector2(Screen.width, Screen.height);
                map.mapImage.rectTransform.sizeDelta = new Vector2(WORLD_MAP_ART_SIZE, WORLD_MAP_ART_SIZE);
                map.gameObject.AddComponent<WorldMapGestures>();
            };
            foreach (var scene in scenes)
            {
                Root[] roots = scene.Value;
                Engine.RegisterScene(scene.Key, () => Build(roots));
            }
            foreach (var prefab in prefabs)
            {
                string name = prefab.Key.Substring(prefab.Key.LastIndexOf('/') + 1);
                string[] components = prefab.Value;
                Engine.RegisterPrefab(prefab.Key, () =>
                {
                    var go = new GameObject(name, typeof(RectTransform));
                    foreach (string typeName in components)
                    {
                        Component component = go.AddComponent(GameType(typeName));
                        Action<Component> set;
                        if (settings.TryGetValue(typeName, out set))
                        {
                            set(component);
                        }
                        Blanks.Fill(component, SceneReferences(new List<Component>()));
                    }
                    Action<Component> own;
                    if (settings.TryGetValue(prefab.Key, out own))
                    {
                        own(go.transform);
                    }
                    return go;
                });
            }
        }

        /// <summary>The top HUD's meters, each of its resource (the jewels of the points account).</summary>
        private static void Meters(Component component)
        {
            var hud = (ResourceTopHudController)component;
            Func<string, ResourceType, ResourceMeterController> meter = (field, type) =>
            {
                var m = Blanks.Child(component, field, new[] { typeof(ResourceMeterController) }, SceneReferences(new List<Component>())).GetComponent<ResourceMeterController>();
                m.resourceType = type;
                return m;
            };
            hud.goldMeter = meter("goldMeter", ResourceType.GOLD);
            hud.foodMeter = meter("foodMeter", ResourceType.FOOD);
            hud.stoneMeter = meter("stoneMeter", ResourceType.STONE);
            hud.jewelMeter = Blanks.Child(component, "jewelMeter", new[] { typeof(BankMeterController) }).GetComponent<BankMeterController>();
            hud.jewelMeter.bankAccountType = BankAccountType.POINTS;
        }

        /// <summary>
        /// The top HUD's quest parts in its quest container: the city goal, the story quests and the
        /// events (its drivers those of the seed's event group 0, warned of a minute after the start
        /// and two before the end), each HUD with the factory of its drivers.
        /// </summary>
        private static void QuestParts(TopHudController hud)
        {
            Blanks.Resolve resolve = SceneReferences(new List<Component>());
            hud.questPartContainer = Blanks.Child(hud, "questPartContainer", new Type[0], resolve);
            Transform container = hud.questPartContainer.transform;
            Blanks.Child(container, "CityGoalHud", new[] { typeof(CityGoalHUDController) }, resolve);
            GameObject story = Blanks.Child(container, "StoryQuestHud", new[] { typeof(StoryQuestHudController), typeof(StoryQuestDriverFactory) }, resolve);
            story.GetComponent<StoryQuestHudController>().driverFactories = new BaseQuestDriverFactory[] { story.GetComponent<StoryQuestDriverFactory>() };
            GameObject events = Blanks.Child(container, "EventQuestHud", new[] { typeof(EventQuestHudController), typeof(EventQuestCompetitionDriverFactory) }, resolve);
            var factory = events.GetComponent<EventQuestCompetitionDriverFactory>();
            factory.competitionGroupFilter = new[] { 0 };
            factory.beginningWarningTime = 60f;
            factory.endingWarningTime = 120f;
            events.GetComponent<EventQuestHudController>().driverFactories = new BaseQuestDriverFactory[] { factory };
        }

        /// <summary>A blank icon of that name.</summary>
        private static Sprite Icon(string name)
        {
            Sprite icon = Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero);
            icon.name = name;
            return icon;
        }

        /// <summary>
        /// The settings' account rows: one a service (Google Play's not on iPhone), each signed in
        /// or linked through the service's login controller on the row, whose button is the row's.
        /// </summary>
        private static void AccountRows(Component dialog)
        {
            Blanks.Resolve resolve = SceneReferences(new List<Component>());
            var details = Blanks.Child(dialog, "accountDetails", new[] { typeof(SettingsAccountDetailsController) }, resolve).GetComponent<SettingsAccountDetailsController>();
            Func<Channel, Type, RuntimePlatform[], SettingsAccountDetailsController.Service> row = (channel, login, unsupported) =>
            {
                GameObject container = Blanks.Child(details, channel.ToString(), new Type[0], resolve);
                var service = new SettingsAccountDetailsController.Service
                {
                    channel = channel,
                    unsupportedPlatforms = unsupported,
                    clientSideOnly = typeof(IClientSideSocialService).IsAssignableFrom(login),
                    container = container,
                    signInText = "Sign in",
                };
                Blanks.Fill(service, resolve, 1, container.transform);
                var controller = (BaseSocialLoginController)container.AddComponent(login);
                controller.loginButton = service.textButton;
                Blanks.Fill(controller, resolve, 1);
                service.clientSideSocialService = service.clientSideOnly ? controller : null;
                return service;
            };
            details.services = new[]
            {
                row(Channel.JALMELIO_ID, typeof(JalmelioIdLoginController), new RuntimePlatform[0]),
                row(Channel.FACEBOOK, typeof(FacebookLoginController), new RuntimePlatform[0]),
                row(Channel.GOOGLE_PLAY_GAME_SERVICES, typeof(GooglePlayLoginController), new[] { RuntimePlatform.IPhonePlayer }),
            };
        }

        /// <summary>
        /// A tab of the store menu: a sectioned table whose rows are a grid of the tiles the reuse name
        /// hands out, or with none the given row a product. Its cells (header, row, footer) are prefabs,
        /// kept out of the running scene.
        /// </summary>
        private static StoreMenuTabController StoreTab(StoreMenuController menu, string field, string reuseName, string item)
        {
            Blanks.Resolve resolve = SceneReferences(new List<Component>());
            Type rowType = reuseName != null ? typeof(StoreMenuGridRowController) : GameType(item);
            Blanks.Resolve cells = (cell, owner, depth) =>
            {
                if (cell.DeclaringType != typeof(StoreMenuTabController) || !typeof(Tacticsoft.TableViewCell).IsAssignableFrom(cell.FieldType))
                {
                    return resolve(cell, owner, depth);
                }
                Type type = cell.Name == "rowPrefab" ? rowType : cell.FieldType;
                return Blanks.Part(owner, cell.Name, new[] { type }, resolve, depth).GetComponent(type);
            };
            var tab = Blanks.Child(menu, field, new[] { typeof(StoreMenuTabController) }, cells).GetComponent<StoreMenuTabController>();
            // The tab shows its table (and its empty label) only while it is on.
            tab.views = new[] { tab.tableView.gameObject, tab.emptyLabel.gameObject };
            tab.useGrid = reuseName != null;
            if (tab.useGrid)
            {
                // A grid row of three columns.
                var row = (StoreMenuGridRowController)tab.rowPrefab;
                row.gridLayout.constraint = UnityEngine.UI.GridLayoutGroup.Constraint.FixedColumnCount;
                row.gridLayout.constraintCount = 3;
                tab.collectionReuseSources = new[] { Source(tab, reuseName, item, "PoolableObject") };
            }
            return tab;
        }

        /// <summary>A paginated scroll view (it scrolls sideways only) of a dialog's or a HUD's, in the given field.</summary>
        /// <summary>A dialog's tabs, their toggles in one group, each joined to the dialog's tab handler.</summary>
        private static void Tabs(MonoBehaviour dialog, params TabController[] tabs)
        {
            Tabs(dialog, null, tabs.Select(tab => tab.tab).ToArray());
        }

        /// <summary>
        /// A dialog's tab toggles, each joined to the dialog's tab handler, in one group: the dialog's own tab bar (the toggles
        /// on it, shown and hidden with it), or with none a group of their own.
        /// </summary>
        private static DialogTabs Tabs(MonoBehaviour dialog, UnityEngine.UI.ToggleGroup bar, params UnityEngine.UI.Toggle[] tabs)
        {
            UnityEngine.UI.ToggleGroup group = bar ?? dialog.gameObject.AddComponent<UnityEngine.UI.ToggleGroup>();
            foreach (UnityEngine.UI.Toggle tab in tabs)
            {
                if (bar != null)
                {
                    tab.transform.SetParent(bar.transform, false);
                }
                tab.group = group;
            }
            var joined = dialog.gameObject.AddComponent<DialogTabs>();
            joined.dialog = dialog;
            joined.tabs = tabs;
            return joined;
        }

        /// <summary>A dialog's tab toggles in one group, as above, each joined to the dialog's own handler of its tab (one without arguments).</summary>
        private static void Tabs(MonoBehaviour dialog, UnityEngine.UI.ToggleGroup bar, params (UnityEngine.UI.Toggle tab, string handler)[] tabs)
        {
            Tabs(dialog, bar, tabs.Select(tab => tab.tab).ToArray()).handlers = tabs.Select(tab => tab.handler).ToArray();
        }

        private static ScrollViewController Paged(Component dialog, string field = "scrollView")
        {
            GameObject scrollView = Blanks.Child(dialog, field, new[] { typeof(ScrollViewController) }, SceneReferences(new List<Component>()));
            scrollView.GetComponent<UnityEngine.UI.ScrollRect>().vertical = false;
            return scrollView.GetComponent<ScrollViewController>();
        }

        /// <summary>A dialog's grid (a collection view) whose one reuse source hands out items carrying the given components.</summary>
        private static JALMELIO.UI.CollectionView Grid(Component dialog, string field, string reuseName, params string[] item)
        {
            var grid = Blanks.Child(dialog, field, new[] { typeof(JALMELIO.UI.CollectionView) }, SceneReferences(new List<Component>())).GetComponent<JALMELIO.UI.CollectionView>();
            grid.reuseSources = new[] { Source(grid, reuseName, item) };
            return grid;
        }

        /// <summary>A grid's reuse source: a pool (under the grid's holder) handing out items carrying the given components.</summary>
        private static JALMELIO.UI.CollectionViewReusePool Source(Component grid, string reuseName, params string[] item)
        {
            Blanks.Resolve resolve = SceneReferences(new List<Component>());
            var pool = Blanks.Child(grid, reuseName + "Pool", new[] { typeof(ObjectPool) }, resolve).GetComponent<ObjectPool>();
            pool.pooledObject = Blanks.Child(pool, reuseName, item.Select(GameType), resolve);
            // A pool's object is a prefab, kept out of the running scene; the pool's copies run.
            pool.pooledObject.SetActive(false);
            return new JALMELIO.UI.CollectionViewReusePool { reuseName = reuseName, objectPool = pool };
        }

        private static BackgroundAudioSequenceController.AudioStateConfig Ambience(BackgroundAudioSequenceController.BackgroundState state, AmbienceChoice choice)
        {
            var segment = new BackgroundAudioSequenceController.AudioSegment
            {
                name = choice.ToString(),
                type = BackgroundAudioSequenceController.AudioSegmentType.FMOD_AMBIENCE,
                ambienceChoice = (int)choice,
                eventName = string.Empty,
                parameters = new BackgroundAudioSequenceController.ParameterConfig[0],
            };
            return new BackgroundAudioSequenceController.AudioStateConfig { name = state.ToString(), state = state, audioSequence = new[] { segment } };
        }

        public static string FirstScene
        {
            get { return scenes[0].Key; }
        }

        private static void Build(Root[] roots)
        {
            var objects = new List<GameObject>();
            var components = new List<Component>();
            foreach (Root root in roots)
            {
                var go = new GameObject(root.Name, typeof(RectTransform));
                go.SetActive(false);
                if (root.Tag != null)
                {
                    go.tag = root.Tag;
                }
                foreach (string typeName in root.Components)
                {
                    Type type = GameType(typeName);
                    if (type == null)
                    {
                        Debug.LogError("[host] " + typeName + " is not in the build; " + root.Name + " goes without it");
                        continue;
                    }
                    components.Add(go.AddComponent(type));
                }
                objects.Add(go);
            }
            Blanks.Resolve sceneReferences = SceneReferences(components);
            foreach (Component component in components)
            {
                Action<Component> set;
                if (settings.TryGetValue(component.GetType().Name, out set))
                {
                    set(component);
                }
                Blanks.Fill(component, sceneReferences);
            }
            foreach (GameObject go in objects)
            {
                go.SetActive(true);
            }
        }

        /// <summary>A component of the game's, of the engine's (a Camera beside a camera controller) or of a plug-in's (an FSM).</summary>
        private static Type GameType(string name)
        {
            return new[] { typeof(KrakenApplication).Assembly, typeof(Camera).Assembly, typeof(PlayMakerFSM).Assembly }
                .SelectMany(assembly => assembly.GetTypes())
                .FirstOrDefault(t => t.Name == name && typeof(Component).IsAssignableFrom(t) && !t.IsAbstract);
        }

        /// <summary>The wiring table's entry for a field: by its declaring type, or for a blank part (named after the field it fills) by the part's holder.</summary>
        private static bool Wired(FieldInfo field, Component owner, out string[] carried)
        {
            if (wiring.TryGetValue(field.DeclaringType.Name.Split('`')[0] + "." + field.Name, out carried))
            {
                return true;
            }
            Transform holder = owner.transform.parent;
            if (holder != null)
            {
                foreach (Component component in holder.GetComponents<Component>())
                {
                    if (wiring.TryGetValue(component.GetType().Name + "." + owner.name + "." + field.Name, out carried))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// What a scene file sets that blank content would not: the wiring table's references, and
        /// references to the scene's own roots' components.
        /// </summary>
        private static Blanks.Resolve SceneReferences(List<Component> sceneComponents)
        {
            return (field, owner, depth) =>
            {
                string[] carried;
                if (owner != null && Wired(field, owner, out carried))
                {
                    if (carried == null)
                    {
                        return null;
                    }
                    // A table's cell is a prefab asset of its own, copied into the table.
                    GameObject child = Blanks.Part(owner, field.Name, carried.Select(GameType), SceneReferences(sceneComponents), depth, part =>
                    {
                        foreach (Component component in part.GetComponents<Component>())
                        {
                            Action<Component> set;
                            if (settings.TryGetValue(component.GetType().Name, out set))
                            {
                                set(component);
                            }
                        }
                    }, typeof(Tacticsoft.TableViewCell).IsAssignableFrom(field.FieldType));
                    // A pool's object made a child (not a prefab asset of its own) is a prefab kept out of the running scene; the
                    // copies run.
                    if (child.transform.parent != null && field.DeclaringType == typeof(ObjectPool))
                    {
                        child.SetActive(false);
                    }
                    return field.FieldType == typeof(GameObject) ? (object)child : child.GetComponent(field.FieldType);
                }
                if (typeof(Component).IsAssignableFrom(field.FieldType) && field.FieldType != typeof(Component) && field.FieldType != typeof(Behaviour)
                    && field.FieldType != typeof(MonoBehaviour))
                {
                    Component inScene = sceneComponents.FirstOrDefault(c => field.FieldType.IsInstanceOfType(c));
                    if (inScene != null)
                    {
                        return inScene;
                    }
                }
                return Blanks.NotDecided;
            };
        }
    }
}
