/*
 * Keeps a heads-up menu of the player's activities up to date: construction and corpse clearing,
 * research, troop training and healing, city and clan timed quests, and dragon upgrades. Awake
 * creates one ActivityDatum per ActivityMenuItemType in activityItemMap. Each store callback then
 * sets the active flag and content of its own datum, and UpdateMenuContent rebuilds the visible
 * pooled ActivityMenuItem views from every active datum. Observation starts only once Initialize
 * has supplied the badge callback and the component is enabled, and it stops in OnDisable.
 * Features that are still folded are watched through UnfoldingStore keys, and each watcher swaps
 * itself for the feature's own store observation once its step unfolds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class ActivityMenuController : BaseMovingHUDController {

    public ActivityMenuItem activityMenuItemPrefab;
    /// <summary>
    /// Parent for the pooled item views; SetParent is called with worldPositionStays false, so each
    /// view takes its layout from this container.
    /// </summary>
    public GameObject menuContentContainer;
    /// <summary>
    /// Source of every ActivityMenuItem view that UpdateMenuContent creates.
    /// </summary>
    public ObjectPool ActivityMenuItemPool;

    /// <summary>
    /// Receives the number of views currently shown, the value GetTotalItemCount returns.
    /// </summary>
    public delegate void MenuItemCountObserver(int totalItemCount);

    /// <summary>
    /// The data model, with one datum per enum value, all created in Awake. Indexing by any
    /// ActivityMenuItemType therefore always finds an entry, whether or not that activity is shown.
    /// </summary>
    private Dictionary<ActivityMenuItemType, ActivityDatum> activityItemMap = new Dictionary<ActivityMenuItemType, ActivityDatum>();
    /// <summary>
    /// Views currently on screen, keyed by type. After a full rebuild, only types whose datum is
    /// active have an entry.
    /// </summary>
    private Dictionary<ActivityMenuItemType, ActivityMenuItem> activityMenuItems = new Dictionary<ActivityMenuItemType, ActivityMenuItem>();
    /// <summary>
    /// A set, so adding the same delegate twice stores it once, and a single removal unregisters
    /// it.
    /// </summary>
    private HashSet<MenuItemCountObserver> menuItemCountObservers = new HashSet<MenuItemCountObserver>();

    /// <summary>
    /// Guards against subscribing twice. It also gates the rebuild inside every update callback, so
    /// the direct handler calls made during StartObserving do not each rebuild the menu.
    /// </summary>
    private bool observing;
    private UICollider uiCollider;
    /// <summary>
    /// Set once by Initialize. Until it is set, StartObserving does nothing, so an OnEnable that
    /// arrives before Initialize subscribes to no store.
    /// </summary>
    private bool isInitialized;
    /// <summary>
    /// Handed to every datum's Populate call, so badge changes on any item reach the owner that
    /// called Initialize.
    /// </summary>
    private BasicBadgeController.BadgeStateObserver onMenuItemBadgeUpdate;

    #region Monobehaviors
    void Awake() {
        observing = false;
        isInitialized = false;
        // Used to refresh the clickable area after each rebuild.
        uiCollider = GetComponent<UICollider>();

        uiCollider.Interactable = false;

        // Every enum value gets a datum here, including those whose features are still folded, so
        // later lookups never miss.
        foreach (ActivityMenuItemType itemType in Enum.GetValues(typeof(ActivityMenuItemType))) {
            activityItemMap[itemType] = new ActivityDatum(itemType);
        }
    }

    #endregion

    #region Observation

    /// <summary>
    /// Called from both Initialize and OnEnable, and it does its work only when both conditions
    /// hold, so whichever of the two runs last performs the subscription. After each observation is
    /// added, the matching handler is called once directly so the datum reflects current state.
    /// Because observing is still false during those calls, they skip the rebuild, and a single
    /// rebuild runs at the end.
    /// </summary>
    private void StartObserving() {
        if (!observing && isInitialized) {
            Singleton<LandStore>.Instance.userLandStates.Observe(OnLandUpdate);
            Singleton<RequirementStore>.Instance.userRequirements.Observe(OnUserRequirementsUpdate);

            //Research
            if (!UnfoldingService.IsUnfolded(UnfoldingStep.RESEARCH)) {
                // While research is folded, only the unfolding key is watched;
                // OnResearchUnfoldingUpdate switches to the research store once the step unfolds.
                Singleton<UnfoldingStore>.Instance.userUnfoldings.ObserveKey(UnfoldingStep.RESEARCH, OnResearchUnfoldingUpdate);
            } else {
                Singleton<RequirementStore>.Instance.researches.Observe(OnResearchUpdate);
                OnResearchUpdate();
            }

            //Troop training
            if (!UnfoldingService.IsUnfolded(UnfoldingStep.TRAINING)) {
                Singleton<UnfoldingStore>.Instance.userUnfoldings.ObserveKey(UnfoldingStep.TRAINING, OnTrainingUnfoldingUpdate);
            } else {
                Singleton<TroopStore>.Instance.troopTrainings.Observe(OnTroopTrainingUpdate);
                OnTroopTrainingUpdate();
            }

            //Troop healing
            if (!UnfoldingService.IsUnfolded(UnfoldingStep.HEALING)) {
                Singleton<UnfoldingStore>.Instance.userUnfoldings.ObserveKey(UnfoldingStep.HEALING, OnHealingUnfoldingUpdate);
            } else {
                Singleton<TroopStore>.Instance.troopHealings.Observe(OnTroopHealingUpdate);
                // Healing is driven by two collections, running healings and injured troops, and
                // both feed the same handler.
                Singleton<TroopStore>.Instance.cityInjuredTroops.Observe(OnTroopHealingUpdate);
                OnTroopHealingUpdate();
            }
            
            //City Quests
            if (!UnfoldingService.IsUnfolded(UnfoldingStep.TIMER_QUEST)) {
                Singleton<UnfoldingStore>.Instance.userUnfoldings.ObserveKey(UnfoldingStep.TIMER_QUEST, OnTimerQuestUnfoldingUpdate);
            } else {
                Singleton<DurationQuestStore>.Instance.observableQuestInfo.Observe(OnCityTimerQuestUpdate);
                OnCityTimerQuestUpdate();
            }

            //Clan Quests
            if (!UnfoldingService.IsUnfolded(UnfoldingStep.GROUP)) {
                Singleton<UnfoldingStore>.Instance.userUnfoldings.ObserveKey(UnfoldingStep.GROUP, OnGroupUnfoldingUpdate);
            } else if (UnfoldingService.IsUnfolded(UnfoldingStep.TIMER_QUEST)) {
                Singleton<DurationQuestStore>.Instance.observableQuestInfo.Observe(OnGroupTimerQuestUpdate);
                OnGroupTimerQuestUpdate();
            }

            //Dragon
            if( !HeroService.HeroUnfolded()) {
                Singleton<UnfoldingStore>.Instance.userUnfoldings.ObserveKey(UnfoldingStep.HERO, OnHeroUnfoldingUpdate);
            } else {
                // Hero state, rank timers and tier timers all feed OnHeroUpdate, so starting or
                // finishing either kind of timer refreshes the dragon item.
                Singleton<HeroStore>.Instance.userHeroes.Observe(OnHeroUpdate);
                Singleton<HeroStore>.Instance.heroRankTimers.Observe(OnHeroUpdate);
                Singleton<HeroStore>.Instance.heroTierTimers.Observe(OnHeroUpdate);
                OnHeroUpdate();
            }

            //Lands
            OnLandUpdate();
            // The single rebuild that covers all of the direct handler calls above.
            UpdateMenuContent(false);

            // Set only after the rebuild, so the handler calls above stay silent.
            observing = true;
        }
    }

    /// <summary>
    /// Removes every observation this class can add, whichever branch registered it, and includes
    /// both quest stores. Each store's Instance is null-checked first, so removal is skipped for
    /// any store that has no live instance.
    /// </summary>
    private void StopObserving() {
        if (observing) {
            if (LandStore.Instance != null) {
                Singleton<LandStore>.Instance.userLandStates.RemoveObservation(OnLandUpdate);
            }

            if (RequirementStore.Instance != null) {
                Singleton<RequirementStore>.Instance.userRequirements.RemoveObservation(OnUserRequirementsUpdate);
                Singleton<RequirementStore>.Instance.researches.RemoveObservation(OnResearchUpdate);
            }

            if (QuestStore.Instance != null) {
                Singleton<QuestStore>.Instance.observableQuestInfo.RemoveObservation(OnGroupTimerQuestUpdate);
                Singleton<QuestStore>.Instance.observableQuestInfo.RemoveObservation(OnCityTimerQuestUpdate);
            }

            if (DurationQuestStore.Instance != null) {
                Singleton<DurationQuestStore>.Instance.observableQuestInfo.RemoveObservation(OnGroupTimerQuestUpdate);
                Singleton<DurationQuestStore>.Instance.observableQuestInfo.RemoveObservation(OnCityTimerQuestUpdate);
            }

            if (TroopStore.Instance != null) {
                Singleton<TroopStore>.Instance.troopTrainings.RemoveObservation(OnTroopTrainingUpdate);
                Singleton<TroopStore>.Instance.troopHealings.RemoveObservation(OnTroopHealingUpdate);
                Singleton<TroopStore>.Instance.cityInjuredTroops.RemoveObservation(OnTroopHealingUpdate);
            }

            if (HeroStore.Instance != null) {
                Singleton<HeroStore>.Instance.userHeroes.RemoveObservation(OnHeroUpdate);
                Singleton<HeroStore>.Instance.heroRankTimers.RemoveObservation(OnHeroUpdate);
                Singleton<HeroStore>.Instance.heroTierTimers.RemoveObservation(OnHeroUpdate);
            }

            if (UnfoldingStore.Instance != null) {
                Singleton<UnfoldingStore>.Instance.userUnfoldings.RemoveObservationOnKey(UnfoldingStep.RESEARCH, OnResearchUnfoldingUpdate);
                Singleton<UnfoldingStore>.Instance.userUnfoldings.RemoveObservationOnKey(UnfoldingStep.TRAINING, OnTrainingUnfoldingUpdate);
                Singleton<UnfoldingStore>.Instance.userUnfoldings.RemoveObservationOnKey(UnfoldingStep.HEALING, OnHealingUnfoldingUpdate);
                Singleton<UnfoldingStore>.Instance.userUnfoldings.RemoveObservationOnKey(UnfoldingStep.TIMER_QUEST, OnTimerQuestUnfoldingUpdate);
                Singleton<UnfoldingStore>.Instance.userUnfoldings.RemoveObservationOnKey(UnfoldingStep.GROUP, OnGroupUnfoldingUpdate);
                Singleton<UnfoldingStore>.Instance.userUnfoldings.RemoveObservationOnKey(UnfoldingStep.HERO, OnHeroUnfoldingUpdate);
            }

            // Cleared so that a later OnEnable subscribes again and re-reads all state.
            observing = false;
        }
    }

    #endregion

    #region setup

    /// <summary>
    /// Runs only once; later calls return early and cannot replace the badge callback. The callback
    /// is stored before StartObserving, so every Populate call made during observation receives it.
    /// </summary>
    public void Initialize(BasicBadgeController.BadgeStateObserver onMenuItemBadgeUpdate) {
        if (isInitialized) {
            return;
        }

        isInitialized = true;
        this.onMenuItemBadgeUpdate = onMenuItemBadgeUpdate;

        StartObserving();
    }

    #endregion

    #region abstract method overrides

    /// <summary>
    /// Paired with OnDisable, so observation follows the component's enabled state once Initialize
    /// has run.
    /// </summary>
    public override void OnEnable() {
        base.OnEnable();
        StartObserving();
    }

    public override void OnDisable() {
        base.OnDisable();
        StopObserving();
    }

    /// <summary>
    /// The title cross-fade runs only while the menu is open. Views created while the menu is
    /// already open get their fade started in UpdateMenuContent instead.
    /// </summary>
    public override State UpdateState(State newState) {
        //start or stop the fades before calling the base updatestate
        if (newState == State.OPEN) {
            foreach (var item in activityMenuItems.Values) {
                item.StartCrossFadeTitle();
            }
        }
        else {
            foreach (var item in activityMenuItems.Values) {
                item.StopCrossFadeTitle();
            }
        }

        return base.UpdateState(newState);
    }
    
    /// <summary>
    /// The old and new values are ignored; the step is re-checked through UnfoldingService. Once
    /// the step is unfolded, this handler removes itself from the key, so the switch to the
    /// research store happens at most once per subscription.
    /// </summary>
    public void OnResearchUnfoldingUpdate(int oldValue, int newValue) {
        if (UnfoldingService.IsUnfolded(UnfoldingStep.RESEARCH)) {
            Singleton<UnfoldingStore>.Instance.userUnfoldings.RemoveObservationOnKey(UnfoldingStep.RESEARCH, OnResearchUnfoldingUpdate);
            Singleton<RequirementStore>.Instance.researches.Observe(OnResearchUpdate);
            OnResearchUpdate();
        }
    }

    /// <summary>
    /// Same one-time switch as research, here to the troop training collection.
    /// </summary>
    public void OnTrainingUnfoldingUpdate(int oldValue, int newValue) {
        if (UnfoldingService.IsUnfolded(UnfoldingStep.TRAINING)) {
            Singleton<UnfoldingStore>.Instance.userUnfoldings.RemoveObservationOnKey(UnfoldingStep.TRAINING, OnTrainingUnfoldingUpdate);
            Singleton<TroopStore>.Instance.troopTrainings.Observe(OnTroopTrainingUpdate);
            OnTroopTrainingUpdate();
        }
    }

    /// <summary>
    /// Same one-time switch as research, here to both healing-related collections.
    /// </summary>
    public void OnHealingUnfoldingUpdate(int oldValue, int newValue) {
        if (UnfoldingService.IsUnfolded(UnfoldingStep.HEALING)) {
            Singleton<UnfoldingStore>.Instance.userUnfoldings.RemoveObservationOnKey(UnfoldingStep.HEALING, OnHealingUnfoldingUpdate);
            Singleton<TroopStore>.Instance.troopHealings.Observe(OnTroopHealingUpdate);
            Singleton<TroopStore>.Instance.cityInjuredTroops.Observe(OnTroopHealingUpdate);
            OnTroopHealingUpdate();
        }
    }

    /// <summary>
    /// Besides the city quests, this also attaches the clan quest callback when GROUP is already
    /// unfolded. OnGroupUnfoldingUpdate skips that callback while TIMER_QUEST is still folded.
    /// </summary>
    public void OnTimerQuestUnfoldingUpdate(int oldValue, int newValue) {
        if (UnfoldingService.IsUnfolded(UnfoldingStep.TIMER_QUEST)) {
            Singleton<UnfoldingStore>.Instance.userUnfoldings.RemoveObservationOnKey(UnfoldingStep.TIMER_QUEST, OnTimerQuestUnfoldingUpdate);
            Singleton<QuestStore>.Instance.observableQuestInfo.Observe(OnCityTimerQuestUpdate);
            OnCityTimerQuestUpdate();

            if (UnfoldingService.IsUnfolded(UnfoldingStep.GROUP)) {
                Singleton<QuestStore>.Instance.observableQuestInfo.Observe(OnGroupTimerQuestUpdate);
                OnGroupTimerQuestUpdate();
            }
        }
    }

    /// <summary>
    /// This is the mirror case: the clan callback is added here only if TIMER_QUEST unfolded
    /// earlier.
    /// </summary>
    public void OnGroupUnfoldingUpdate(int oldValue, int newValue) {
        if (UnfoldingService.IsUnfolded(UnfoldingStep.GROUP)) {
            Singleton<UnfoldingStore>.Instance.userUnfoldings.RemoveObservationOnKey(UnfoldingStep.GROUP, OnGroupUnfoldingUpdate);
            if (UnfoldingService.IsUnfolded(UnfoldingStep.TIMER_QUEST)) {
                Singleton<QuestStore>.Instance.observableQuestInfo.Observe(OnGroupTimerQuestUpdate);
                OnGroupTimerQuestUpdate();
            }
        }
    }

    /// <summary>
    /// Uses HeroService.HeroUnfolded as its condition, matching StartObserving, and then observes
    /// all three hero collections.
    /// </summary>
    public void OnHeroUnfoldingUpdate(int oldValue, int newValue) {
        if (HeroService.HeroUnfolded()) {
            Singleton<UnfoldingStore>.Instance.userUnfoldings.RemoveObservationOnKey(UnfoldingStep.HERO, OnHeroUnfoldingUpdate);
            Singleton<HeroStore>.Instance.userHeroes.Observe(OnHeroUpdate);
            Singleton<HeroStore>.Instance.heroRankTimers.Observe(OnHeroUpdate);
            Singleton<HeroStore>.Instance.heroTierTimers.Observe(OnHeroUpdate);
            OnHeroUpdate();
        }
    }

    #endregion

    #region menu count observing

    /// <summary>
    /// Adding a delegate that is already registered has no effect.
    /// </summary>
    public void ObserveMenuItemCount(MenuItemCountObserver callback) {
        menuItemCountObservers.Add(callback);
    }

    public void RemoveMenuItemCountObservation(MenuItemCountObserver callback) {
        menuItemCountObservers.Remove(callback);
    }

    /// <summary>
    /// The set is copied into an array before any callback runs, so a callback can add or remove
    /// observers without changing the set while it is being enumerated. The count is computed once
    /// and passed to all observers.
    /// </summary>
    private void NotifyMenuItemCountObservers() {
        if (menuItemCountObservers.Count > 0) {
            var observers = new MenuItemCountObserver[menuItemCountObservers.Count];
            menuItemCountObservers.CopyTo(observers);

            var totalItemCount = GetTotalItemCount();
            for (int i = 0; i < observers.Length; i++) {
                observers[i](totalItemCount);
            }
        }
    }

    #endregion

    #region content methods

    /// <summary>
    /// With the default false, every current view is destroyed, the map is cleared, and a fresh
    /// pooled view is created for each active datum in enum declaration order. SetParent places
    /// each new view as the last child, so on-screen order follows the enum. For example, if only
    /// research and training are active, two views are built and each observer receives 2.
    /// </summary>
    private void UpdateMenuContent(bool reusePoolableObjects = false) {
        // clear existing content items
        if (!reusePoolableObjects) {
            foreach (var item in activityMenuItems.Values) {
                item.Destroy();
            }
            
            activityMenuItems.Clear();
        }
        
        foreach (ActivityMenuItemType itemType in Enum.GetValues(typeof(ActivityMenuItemType))) {
            if (activityItemMap[itemType].active) {
                ActivityDatum datum = activityItemMap[itemType];
                ActivityMenuItem menuItem = null;

                if (!reusePoolableObjects) {
                    // Each new view is registered in activityMenuItems, which is where
                    // GetTotalItemCount reads its count.
                    menuItem = ActivityMenuItemPool.GetObject<ActivityMenuItem>();
                    menuItem.transform.SetParent(menuContentContainer.transform, false);
                    activityMenuItems.Add(itemType, menuItem);
                }
                else {
                    // The reuse path keeps the existing views and only re-runs Setup on them with
                    // fresh data.
                    activityMenuItems.TryGetValue( itemType, out menuItem );
                }

                // Setup copies the datum's current content into the view.
                menuItem.Setup(datum);

                //if the menu is open, start the title cross fade
                if (_state == State.OPEN) {
                    menuItem.StartCrossFadeTitle();
                }
            }
        }

        NotifyMenuItemCountObservers();

        // An open menu that has nothing left to show is toggled closed.
        if (activityMenuItems.Count == 0 && _state == State.OPEN) {
            ToggleState();
        }

        // The refresh is deferred by one frame, so the collider sees the rebuilt layout.
        uiCollider.RefreshColliderOnNextFrame();
    }

    #endregion

    #region update methods

    public int GetTotalItemCount() {
        return activityMenuItems.Count;
    }

    /// <summary>
    /// Adds up the badge count of every shown item, with a missing count adding 0. For example,
    /// counts 2, none and 3 give 5.
    /// </summary>
    public int GetBadgedItemCount() {
        int totalBadgeCount = 0;

        foreach (var item in activityMenuItems.Values) {
            totalBadgeCount += item.badge.BadgeCount.HasValue ? item.badge.BadgeCount.Value : 0;
        }

        return totalBadgeCount;
    }

    /// <summary>
    /// Both land datums are first reset to inactive. A construction offer and an exploration offer
    /// may then activate them, and running projects afterwards repopulate the same datums with
    /// timer content. A running construction therefore replaces the Build or Upgrade offer in its
    /// datum.
    /// </summary>
    public void OnLandUpdate() {
        activityItemMap[ActivityMenuItemType.ACTIVITY_CONSTRUCTION].SetActive(false);
        activityItemMap[ActivityMenuItemType.ACTIVITY_EXPLORATION].SetActive(false);
        var constructableLandId = Singleton<LandStore>.Instance.GetConstructableLandId();

        // A positive id means there is a land that can be built on.
        if (constructableLandId > 0) {
            Land constructableLand;
            Singleton<LandStore>.Instance.lands.TryGetValue(constructableLandId, out constructableLand);

            // The offer reads Upgrade when that land already holds a building above level 0, and
            // Build otherwise.
            var title = constructableLand.userBuilding != null && constructableLand.userBuilding.level > 0 
                ? new LocalizedString("Upgrade")
                : new LocalizedString("Build");

            activityItemMap[ActivityMenuItemType.ACTIVITY_CONSTRUCTION].SetActive(true);
            // The offer has no timer, and ConstructionLink serves as both the main action and the
            // badge action.
            activityItemMap[ActivityMenuItemType.ACTIVITY_CONSTRUCTION].Populate(AssetContainerController.Instance.uiAsset.activity.build,
                title, string.Empty, null,
                ConstructionLink, null, ConstructionLink,
                null, null, null, null,
                onMenuItemBadgeUpdate);
        }

        if (LandService.ExplorationAvailable()) {
            activityItemMap[ActivityMenuItemType.ACTIVITY_EXPLORATION].SetActive(true);
            activityItemMap[ActivityMenuItemType.ACTIVITY_EXPLORATION].Populate(AssetContainerController.Instance.uiAsset.activity.clearCorpse, new LocalizedString("Clear Corpses"), string.Empty, null, 
                ClaimingLandLink, null, ClaimingLandLink, 
                null, null, null, null,
                onMenuItemBadgeUpdate);
        }

        // Check Current Projects
        if ((Singleton<LandStore>.Instance.constructionCount > 0 || Singleton<LandStore>.Instance.explorationCount > 0)) {
            // Each flag starts true when its project count is zero, because no such project will
            // be found. The loop breaks once both flags are true. For example, with
            // constructionCount 1 and explorationCount 0, the exploration flag starts true; the
            // first land with a construction sets the other flag, and the loop stops there.
            bool showExplorationProjectsCount = Singleton<LandStore>.Instance.explorationCount <= 0;
            bool showConstructionProjectsCount = Singleton<LandStore>.Instance.constructionCount <= 0;
                        
            foreach(var userLand in Singleton<LandStore>.Instance.lands) {
                if (userLand.Value.construction != null) {
                    Building building = Singleton<TechTreeStore>.Instance.techTree.buildings[userLand.Value.construction.levelRegenUnitId];
                    // A target level above 1 reads Upgrading, and level 1 reads Building. A target
                    // level of 0 is a demolition, so the text below shows the current building
                    // level. For example, a target level of 3 gives Upgrading with the text Lv. 3
                    // followed by the building name.
                    var title = userLand.Value.construction.level > 1 ? new LocalizedString("Upgrading") : new LocalizedString("Building");
                    var text = string.Format(new LocalizedString("Lv. {0} {1}"), userLand.Value.construction.level, building.name);

                    if (userLand.Value.construction.level == 0) {
                        text = string.Format(new LocalizedString("Destroying Lv. {0} {1}"), userLand.Value.userBuilding.level, building.name);
                    }

                    // The timer tracker is looked up by the land's key.
                    ConstructionTimerTracker tracker = (ConstructionTimerTracker)TimerTrackingController.Instance.GetTracker(TimerType.CONSTRUCTION, userLand.Key);

                    activityItemMap[ActivityMenuItemType.ACTIVITY_CONSTRUCTION].SetActive(true);

                    // Unlike the offer, the running project has no badge action. The help, item
                    // speedup and direct speedup actions all capture this land's tracker.
                    activityItemMap[ActivityMenuItemType.ACTIVITY_CONSTRUCTION].Populate(AssetContainerController.Instance.uiAsset.activity.build,
                        title, text, tracker,
                        ConstructionLink, null, null,
                        () => TimerService.RequestConstructionTimerHelp(this.gameObject, tracker),
                        () => InventoryService.ConstructionSpeedupLink(tracker),
                        () => LandService.ConstructionSpeedup(this.gameObject, tracker, null),
                        null,
                        onMenuItemBadgeUpdate);

                    showConstructionProjectsCount = true;
                }

                if (userLand.Value.exploration != null) {
                    ExplorationTimerTracker tracker = (ExplorationTimerTracker)TimerTrackingController.Instance.GetTracker(TimerType.EXPLORATION, userLand.Key);

                    activityItemMap[ActivityMenuItemType.ACTIVITY_EXPLORATION].SetActive(true);

                    // The text uses the store's formatted exploration land id, not the key of the
                    // land being iterated.
                    activityItemMap[ActivityMenuItemType.ACTIVITY_EXPLORATION].Populate(AssetContainerController.Instance.uiAsset.activity.clearCorpse, new LocalizedString("Clearing Corpses"),
                        string.Format(new LocalizedString("Land {0}"), Singleton<LandStore>.Instance.GetFormattedExplorationLandID()), tracker, 
                        ClaimingLandLink, null, null,
                        () => TimerService.RequestExplorationTimerHelp(this.gameObject, tracker),
                        () => InventoryService.ExplorationSpeedupLink(tracker),
                        () => LandService.ExplorationSpeedup(this.gameObject, tracker, null),
                        null,
                        onMenuItemBadgeUpdate);

                    showExplorationProjectsCount = true;
                }
                
                if (showConstructionProjectsCount && showExplorationProjectsCount) {
                    break;
                }
            }
        }

        // Rebuilds only while observing, so the direct call from StartObserving leaves the rebuild
        // to the end of that method.
        if (observing) {
            UpdateMenuContent();
        }
    }

    /// <summary>
    /// The menu closes before navigating away.
    /// </summary>
    public void ConstructionLink() {
        Close();
        LandService.ConstructionLink();
    }

    public void ClaimingLandLink() {
        Close();
        LandService.ExplorationLink();
    }

    /// <summary>
    /// Any change to user requirements re-runs the full land evaluation.
    /// </summary>
    public void OnUserRequirementsUpdate() {
        OnLandUpdate();
    }

    /// <summary>
    /// The item is shown only when at least one clan quest exists. The first started quest supplies
    /// the tracker and the text. If none has started, the item appears with empty text and no
    /// timer.
    /// </summary>
    public void OnGroupTimerQuestUpdate() {
        activityItemMap[ActivityMenuItemType.ACTIVITY_CLAN_TIMER_QUEST].SetActive(false);

        AbstractTimerTracker tracker = null;
        string title = new LocalizedString("Clan Adventures");
        string text = string.Empty;

        if (DurationQuestStore.Instance.QuestInfo.clanQuests != null && DurationQuestStore.Instance.QuestInfo.clanQuests.Count > 0) {
            activityItemMap[ActivityMenuItemType.ACTIVITY_CLAN_TIMER_QUEST].SetActive(true);

            DurationQuest durationQuest = null;
            foreach (var dur in DurationQuestStore.Instance.QuestInfo.clanQuests) {
                if (dur.Started) {
                    durationQuest = dur;
                    break;
                }
            }
            if (durationQuest != null) {
                tracker = TimerTrackingController.Instance.GetTracker(TimerType.QUESTING_CLAN_DURATION_QUEST_ACTIVE, durationQuest.id);
                text = durationQuest.quest.title;
            }
            activityItemMap[ActivityMenuItemType.ACTIVITY_CLAN_TIMER_QUEST].Populate(AssetContainerController.Instance.uiAsset.activity.quest,
                title, text, tracker,
                ClanTimerQuestLink, ClanTimerQuestLink, ClanTimerQuestLink,
                null, null, null, null,
                onMenuItemBadgeUpdate);
        }

        if (observing) {
            UpdateMenuContent();
        }
    }

    public void ClanTimerQuestLink() {
        // Opens the timer quest dialog directly on the clan view.
        QuestService.TimerQuestLink(TimerQuestDialogController.ViewState.ClanTimerQuests);
    }

    /// <summary>
    /// Same pattern as the clan handler, but reading city quests and the city timer type.
    /// CityTimerQuestLink opens the quest dialog without a view argument.
    /// </summary>
    public void OnCityTimerQuestUpdate() {
        activityItemMap[ActivityMenuItemType.ACTIVITY_CITY_TIMER_QUEST].SetActive(false);

        AbstractTimerTracker cityTracker = null;
        string title = new LocalizedString("City Adventures");
        string text = string.Empty;

        if (DurationQuestStore.Instance.QuestInfo.cityQuests != null && DurationQuestStore.Instance.QuestInfo.cityQuests.Count > 0) {

            activityItemMap[ActivityMenuItemType.ACTIVITY_CITY_TIMER_QUEST].SetActive(true);

            DurationQuest durationQuest = null;
            foreach (var dur in DurationQuestStore.Instance.QuestInfo.cityQuests) {
                if (dur.Started) {
                    durationQuest = dur;
                    break;
                }
            }
            if (durationQuest != null) {
                cityTracker = TimerTrackingController.Instance.GetTracker(TimerType.QUESTING_CITY_DURATION_QUEST_ACTIVE, durationQuest.id);
                text = durationQuest.quest.title;
            }
            activityItemMap[ActivityMenuItemType.ACTIVITY_CITY_TIMER_QUEST].Populate(AssetContainerController.Instance.uiAsset.activity.quest,
                title, text, cityTracker,
                CityTimerQuestLink, CityTimerQuestLink, CityTimerQuestLink,
                null, null, null, null,
                onMenuItemBadgeUpdate);
        }

        if (observing) {
            UpdateMenuContent();
        }
    }

    public void CityTimerQuestLink() {
        QuestService.TimerQuestLink();
    }
    
    /// <summary>
    /// The research item is always active. When any research is running, the first value the store
    /// enumerates is treated as the one in progress, and it supplies the tracker, the Researching
    /// title and the name and level text.
    /// </summary>
    public void OnResearchUpdate() {
        activityItemMap[ActivityMenuItemType.ACTIVITY_RESEARCH].SetActive(true);

        ResearchTimerTracker tracker = null;
        string title = new LocalizedString("Research");
        string text = string.Empty;

        if (Singleton<RequirementStore>.Instance.researches.Count > 0) {
            Research researchInProgress = null;

            foreach (var entry in Singleton<RequirementStore>.Instance.researches.Values) {
                researchInProgress = entry;
                break;
            }

            tracker = (ResearchTimerTracker)TimerTrackingController.Instance.GetTracker(TimerType.RESEARCH, researchInProgress.researchId);
            title = new LocalizedString("Researching");
            text = string.Format(new LocalizedString("{0} Lv. {1}"), researchInProgress.Requirement.name, researchInProgress.level);
        }

        // The main action passes true to ResearchLink, while the expansion and badge actions call
        // it without arguments.
        activityItemMap[ActivityMenuItemType.ACTIVITY_RESEARCH].Populate(AssetContainerController.Instance.uiAsset.activity.research,
            title, text, tracker,
            () => ResearchService.ResearchLink(true), ResearchService.ResearchLink, ResearchService.ResearchLink,
            () => TimerService.RequestResearchTimerHelp(this.gameObject, tracker),
            () => InventoryService.ResearchSpeedupLink(tracker),
            () => ResearchService.ResearchSpeedup(this.gameObject, tracker),
            null,
            onMenuItemBadgeUpdate);

        if (observing) {
            UpdateMenuContent();
        }
    }
        
    /// <summary>
    /// The training item is always active. When trainings exist, the first entry supplies both the
    /// training and its key, and the key is then used to look up the timer.
    /// </summary>
    public void OnTroopTrainingUpdate() {
        activityItemMap[ActivityMenuItemType.ACTIVITY_TROOP_TRAINING].SetActive(true);

        TrainingTimerTracker tracker = null;
        string title = new LocalizedString("Train");
        string text = string.Empty;
        
        TroopTraining trainingInProgress = null;
        int trainingId = -1;

        if (Singleton<TroopStore>.Instance.troopTrainings.Count > 0) {

            foreach (var tt in Singleton<TroopStore>.Instance.troopTrainings) {
                trainingInProgress = tt.Value;
                trainingId = tt.Key;
                break;
            }

            // The unlocked troop tier comes from an attribute query and is clamped to at least 1.
            // For example, a query result of 0 gives tier 1, and that tier then indexes the
            // troop's stats to pick the displayed name.
            var troopTier = Mathf.Max(1, (int)Singleton<AttributeStore>.Instance.QuerySingleIndexed(AttributeType.LEVEL_UNLOCK, 0, AttributeContext.NONE, AttributeTarget.TROOPS, AttributeModifier.ALL, AttributeTarget.PER_TROOP, trainingInProgress.troopId, null, true, true));

            tracker = (TrainingTimerTracker)TimerTrackingController.Instance.GetTracker(TimerType.TRAINING, trainingId);
            title = new LocalizedString("Training");
            text = string.Format(new LocalizedString("{0} {1}"), trainingInProgress.amount, Singleton<TechTreeStore>.Instance.techTree.troops[trainingInProgress.troopId].stats[troopTier].name);
        }

        // Only the item speedup action is set among the timer actions; help and direct speedup are
        // null.
        activityItemMap[ActivityMenuItemType.ACTIVITY_TROOP_TRAINING].Populate(AssetContainerController.Instance.uiAsset.activity.train,
            title, text, tracker,
            () => TroopService.TrainingLink(true), TroopService.TrainingLink, TroopService.TrainingLink,
            null,
            () => InventoryService.TroopTrainingSpeedupLink(tracker),
            null,
            null,
            onMenuItemBadgeUpdate);

        if (observing) {
            UpdateMenuContent();
        }
    }

    /// <summary>
    /// The healing item is shown when injured troops are waiting or a healing is running. Idle
    /// injured troops show Heal with no timer, and a running healing shows Healing with the first
    /// entry's amount.
    /// </summary>
    public void OnTroopHealingUpdate() {
        activityItemMap[ActivityMenuItemType.ACTIVITY_TROOP_HEALING].SetActive(false);

        HealingTimerTracker tracker = null;
        string title = new LocalizedString("Heal");
        string text = string.Empty;

        if (Singleton<TroopStore>.Instance.troopHealings.Count > 0) {
            TroopHealing healingInProgress = null;
            int healingId = -1;

            foreach (var hh in Singleton<TroopStore>.Instance.troopHealings) {
                healingInProgress = hh.Value;
                healingId = hh.Key;
                break;
            }

            // The key of the first healing entry selects its timer.
            tracker = (HealingTimerTracker)TimerTrackingController.Instance.GetTracker(TimerType.HEALING, healingId);
            title = new LocalizedString("Healing");
            text = string.Format(new LocalizedString("{0} troops"), healingInProgress.amount);
        }

        if (Singleton<TroopStore>.Instance.GetCityInjuredTroopCount() > 0 || Singleton<TroopStore>.Instance.troopHealings.Count > 0) {
            activityItemMap[ActivityMenuItemType.ACTIVITY_TROOP_HEALING].SetActive(true);

            activityItemMap[ActivityMenuItemType.ACTIVITY_TROOP_HEALING].Populate(AssetContainerController.Instance.uiAsset.activity.heal,
                title, text, tracker,
                ()=> TroopService.HealingLink(true), TroopService.HealingLink, TroopService.HealingLink,
                null,//help
                () => InventoryService.TroopHealingSpeedupLink(tracker),
                null,//speedup
                null,
                onMenuItemBadgeUpdate);
        }

        if (observing) {
            UpdateMenuContent();
        }
    }

    /// <summary>
    /// Picks the dragon content by priority: a running tier timer first, then a running rank timer,
    /// then the first hero that can tier up or rank up. If none applies, the datum is still
    /// populated but stays inactive.
    /// </summary>
    public void OnHeroUpdate() {
        var activity = activityItemMap[ActivityMenuItemType.ACTIVITY_HERO_UPGRADE];
        activity.SetActive(false);

        AbstractTimerTracker tracker = null;
        string text = string.Empty;
        var title = new LocalizedString("Dragon Upgrade");

        // By default the main, badge and expansion actions all open the hero dialog, and the timer
        // actions are null until a running timer is found.
        JALMELIO.Observation.ObserverCallback mainAction = HeroService.HeroDialogLink;
        JALMELIO.Observation.ObserverCallback badgeAction = HeroService.HeroDialogLink;
        JALMELIO.Observation.ObserverCallback expansionAction = HeroService.HeroDialogLink;
        JALMELIO.Observation.ObserverCallback staffingAction = null;
        
        JALMELIO.Observation.ObserverCallback helpAction = null;
        JALMELIO.Observation.ObserverCallback speedupAction = null;

        int heroTierType = HeroStore.Instance.GetTierTimerHeroType();
        int heroRankType = HeroStore.Instance.GetRankTimerHeroType();
        // A positive value is the hero key whose tier timer is running. It indexes userHeroes and
        // the timer lookup.
        if (heroTierType > 0) {
            activity.SetActive(true);

            UserHero hero = HeroStore.Instance.userHeroes[heroTierType];
            tracker = TimerTrackingController.Instance.GetTracker(TimerType.HERO_TIER, heroTierType);
            title = new LocalizedString("Dragon Tiering");
            // The number shown is the stored tier plus one; for example, a stored heroTier of 2 is
            // shown as Tier 3. The rank branch below does the same with heroRank.
            text = string.Format(new LocalizedString("{0} Tier {1}"), hero.HeroTier.name, hero.heroTier+1);
                // While a timer runs, all actions open the dragon dialog on the relics tab, except
                // help and staffingAction, which use the tier tracker.
                mainAction = delegate {
                    KrakenScreenController.Instance.ShowDialog<DragonSpireDialogController>(hero, false, DragonSpireDialogController.Tab.RELICS);
                };
                expansionAction = delegate {
                    KrakenScreenController.Instance.ShowDialog<DragonSpireDialogController>(hero, false, DragonSpireDialogController.Tab.RELICS);
                };
                helpAction = delegate { 
                    TimerService.RequestHeroTierTimerHelp(gameObject, (HeroTierTimerTracker)tracker);
                };
                speedupAction = delegate {
                    KrakenScreenController.Instance.ShowDialog<DragonSpireDialogController>(hero, false, DragonSpireDialogController.Tab.RELICS);
                };
                staffingAction = delegate { 
                    HeroService.HeroTierSpeedup(gameObject, (HeroTierTimerTracker)tracker);
                };
        }
        else if (heroRankType > 0) {
            activity.SetActive(true);

            UserHero hero = HeroStore.Instance.userHeroes[heroRankType];
            tracker = TimerTrackingController.Instance.GetTracker(TimerType.HERO_RANK, heroRankType);
            title = new LocalizedString("Dragon Ranking");
            text = string.Format(new LocalizedString("{0} Rank {1}"), hero.HeroRank.name, hero.heroRank+1);
                // The rank branch opens the abilities tab and uses the rank tracker instead.
                mainAction = delegate {
                    KrakenScreenController.Instance.ShowDialog<DragonSpireDialogController>(hero, false, DragonSpireDialogController.Tab.ABILITIES);
                };
                expansionAction = delegate {
                    KrakenScreenController.Instance.ShowDialog<DragonSpireDialogController>(hero, false, DragonSpireDialogController.Tab.ABILITIES);
                };
                helpAction = delegate {
                    TimerService.RequestHeroRankTimerHelp(gameObject, (HeroRankTimerTracker)tracker);
                };
                speedupAction = delegate {
                    KrakenScreenController.Instance.ShowDialog<DragonSpireDialogController>(hero, false, DragonSpireDialogController.Tab.ABILITIES);
                };
                staffingAction = delegate {
                    HeroService.HeroRankSpeedup(gameObject, (HeroRankTimerTracker)tracker);
                };
        }
        else {
            // With no timer running, the first hero in enumeration order that qualifies wins, and
            // tier-up is checked before rank-up for that hero. Only the main and badge actions
            // change; expansion keeps the default hero dialog link.
            foreach (var hero in HeroStore.Instance.userHeroes.Values) {
                if (hero.CanTierUp()) {
                    activity.SetActive(true);

                    title = new LocalizedString("Dragon Tiering");
                    mainAction = delegate {
                        KrakenScreenController.Instance.ShowDialog<DragonSpireDialogController>(hero, false, DragonSpireDialogController.Tab.RELICS);
                    };
                    badgeAction = delegate {
                        KrakenScreenController.Instance.ShowDialog<DragonSpireDialogController>(hero, false, DragonSpireDialogController.Tab.RELICS);
                    };
                    break;
                }else if (hero.CanRankUp()) {
                    activity.SetActive(true);
                    
                    title = new LocalizedString("Dragon Ranking");
                        mainAction = delegate {
                            KrakenScreenController.Instance.ShowDialog<DragonSpireDialogController>(hero, false, DragonSpireDialogController.Tab.ABILITIES);
                    };
                    badgeAction = delegate {
                        KrakenScreenController.Instance.ShowDialog<DragonSpireDialogController>(hero, false, DragonSpireDialogController.Tab.ABILITIES);
                    };
                    break;
                }
            }   
        }

        // Runs whether or not the activity is active, so the datum always holds the latest
        // content. The delegates fill the Populate slots in the order listed.
        activity.Populate(AssetContainerController.Instance.uiAsset.activity.dragon,
            title, text, tracker,
            mainAction, expansionAction, badgeAction,
            helpAction, speedupAction, staffingAction, null,
            onMenuItemBadgeUpdate);

        if (observing) {
            UpdateMenuContent();
        }
    }

    #endregion
}
