/*
 * Keeps one city land tile's building model, progress bar and context bubble in step with the
 * player's data for that land. Observers keyed by landId on the land store (land state plus
 * construction, exploration and combat timers) all funnel into OnLandUpdated. OnLandUpdated folds
 * them into a single OwnedState, and SetState applies that state by swapping UI pieces and loading
 * building prefabs asynchronously through AssetStore, with this component as the query owner.
 * Awake registers the tile under landId and Initialize does the first pull; OnEnable and OnDisable
 * pair up subscriptions, with a re-sync on re-enable once initialized. State and selection changes
 * go out to delegate sets, and per-building-type bubble logic subscribes to extra stores that
 * OnDisable unsubscribes.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System.Linq;
using JALMELIO;
using JALMELIO.Extension;
using JALMELIO.Observation;
using JALMELIO.Utility;
using UnfoldingStepEnum = UnfoldingStep;

[RequireComponent(typeof(Collider2D))]
[RequireComponent(typeof(CityLandResourceTracker))]
public partial class CityLayoutLandController : MonoBehaviour
{

    /// <summary>
    /// Add a new states to this mask if it's relevant for logic of not showing type button in LAUNCH:BUILD section
    /// </summary>
    public static OwnedState UNEXPLORED_STATES_BITMASK = OwnedState.UNAVAILABLE | OwnedState.UNEXPLORED | OwnedState.EXPLORING | OwnedState.PVE_YES_HIDEOUT | OwnedState.PVE_NO_HIDEOUT | OwnedState.PVE_DYING | OwnedState.PVE_WON | OwnedState.PVE_FIGHTING | OwnedState.PVE_PREVIEW;

    /// <summary>
    /// Receives landId and the old and new OwnedState; NotifyLandStateObservers fires it from
    /// SetState only when the stored state actually differs from the new one.
    /// </summary>
    public delegate void LandStateObserver(int landId, OwnedState oldState, OwnedState newState);

    /// <summary>
    /// OnLandSelected maps the selected id to these values: -1 gives NOSELECTION, this tile's
    /// landId gives SELECTED, and any other land gives NOTSELECTED.
    /// </summary>
    public enum SelectionState
    {
        NOSELECTION,
        SELECTED,
        NOTSELECTED
    }

    public delegate void SelectionStateObserver(int landId, SelectionState landState);
    /// <summary>
    /// One bit per member so masks such as UNEXPLORED_STATES_BITMASK can combine them, but SetState
    /// accepts only values with exactly one bit set.
    /// </summary>
    [System.Flags]
    public enum OwnedState
    {
        /// <summary>
        /// Awake sets this before any store data has been read; no other code here sets it.
        /// </summary>
        UNKNOWN = 1,
        UNAVAILABLE = 2,
        UNEXPLORED = 4,
        EXPLORING = 8,
        COLLECTABLE = 16,
        AVAILABLE = 32,
        CONSTRUCTING = 64,
        CONSTRUCTED = 128,
        PVE_YES_HIDEOUT = 256,
        PVE_NO_HIDEOUT = 512,
        PVE_DYING = 1024,
        PVE_WON = 2048,
        PVE_FIGHTING = 4096,
        PVE_PREVIEW = 8192
    }

    /// <summary>
    /// Key into every LandStore dictionary used here and into the CityLayoutController registry; it
    /// must be set before Awake, which registers under it, and before OnEnable, which observes by
    /// it.
    /// </summary>
    [Header("Data Mapping")]
    public int landId;

    /// <summary>
    /// Parent for the instantiated building prefab, the progress bar, the upgrade particles and the
    /// reward accumulation; Awake falls back to this object's transform when unset.
    /// </summary>
    [Header("Art Mapping")]
    public Transform buildingLocation;
    /// <summary>
    /// Parent of the context bubble and fallback anchor for the city menu and the vignette center;
    /// Awake defaults it to buildingLocation.
    /// </summary>
    public Transform contextLocation;

    public MeshRenderer meshRenderer;

    /// <summary>
    /// Fetched in Awake before the first SetState, because SetState ends in SetSelectionState,
    /// which calls into the tracker.
    /// </summary>
    private CityLandResourceTracker resourceTracker;
    /// <summary>
    /// Becomes true only after Initialize has done its first state pull; it gates the asset cleanup
    /// in OnDisable and the forced re-sync in OnEnable.
    /// </summary>
    private bool initialized = false;
    /// <summary>
    /// Backing field of State. SetState writes it last, after notifying observers, so inside
    /// SetState it still holds the previous state; OnLandUpdated also writes it directly in its two
    /// PVE_WON exits.
    /// </summary>
    private OwnedState _state;

    /// <summary>
    /// The private setter routes through SetState, so assigning State triggers all the same side
    /// effects as calling SetState.
    /// </summary>
    public OwnedState State
    {
        get { return _state; }
        private set { SetState(value); }
    }

    /// <summary>
    /// Null whenever currentBuilding is null; SetState nulls currentBuilding when a state that
    /// reaches its building-swap branch supplies no building.
    /// </summary>
    public int? currentBuildingLevel
    {
        get
        {
            int? level = null;
            if (currentBuilding != null)
            {
                level = currentBuilding.level;
            }
            return level;
        }
    }

    /// <summary>
    /// A HashSet, so adding the same delegate twice stores it once and one removal drops it.
    /// </summary>
    private HashSet<LandStateObserver> landStateObservers = new HashSet<LandStateObserver>();
    /// <summary>
    /// Guards against subscribing OnResourceUpdate to displayedResources twice; OnDisable reads it
    /// to decide whether to unsubscribe.
    /// </summary>
    private bool observingResources = false;
    /// <summary>
    /// Same guard for OnUserRequirementUpdate on userRequirements; set by OnEnable and by the
    /// AVAILABLE and CONSTRUCTED cases of SetState.
    /// </summary>
    private bool observingUserRequirements = false;
    /// <summary>
    /// The id and level pair whose prefab was last requested; SetState compares it with
    /// Building.Equals to skip reloading an unchanged building.
    /// </summary>
    private Building currentBuilding;
    /// <summary>
    /// The instantiated prefab, or a standalone dragon egg; CleanBuildingAssets destroys it and
    /// notifies structureObservable.
    /// </summary>
    private GameObject buildingObject;
    /// <summary>
    /// Taken from the shared pool when a building swap enters CONSTRUCTING, and destroyed and
    /// nulled on the next swap into any other state.
    /// </summary>
    private ConstructionParticleController constructionParticles;
    /// <summary>
    /// The CityStructureController on buildingObject, or null when there is none; it supplies the
    /// pivot and attach points used by the bubble, the menu and the vignette.
    /// </summary>
    public CityStructureController structureController;
    /// <summary>
    /// The structure cast to BuildingController; it stays null for structures of other kinds, which
    /// also skips the level, lock and upgradable updates.
    /// </summary>
    private BuildingController buildingController;
    private BuildingProgressBarController buildingProgressBar;
    private LandContextBubble landContextBubble;
    /// <summary>
    /// The int.MinValue vector is a sentinel meaning the bubble's prefab local position has not yet
    /// been captured; see SetupContextBubble.
    /// </summary>
    private Vector3 originalLandContextBubblePos;
    private SelectionState selectionState;
    private HashSet<SelectionStateObserver> selectionStateObservers = new HashSet<SelectionStateObserver>();
    /// <summary>
    /// Iterated by PlayPveTargetDeathAnimation; entries may be destroyed objects, which the polling
    /// loop skips.
    /// </summary>
    private IList<RealmTroopController> pveTargetTroops = new List<RealmTroopController>();
    /// <summary>
    /// Notified with landId and this tile each time a building object is created or cleaned, so
    /// listeners can re-read structureController.
    /// </summary>
    public SimpleObservable<int, CityLayoutLandController> structureObservable = new SimpleObservable<int, CityLayoutLandController>();
    /// <summary>
    /// When true, SetState rebuilds the building even if its id and level match currentBuilding;
    /// SetState resets it after rebuilding.
    /// </summary>
    private bool forceUpdateBuilding = false;
    protected AssetStore assetStore { get { return AssetStore.Instance; } }

    /// <summary>
    /// Sets the fallbacks and the sentinel, drives the first SetState and registers with the layout
    /// controller; no store data is read yet.
    /// </summary>
    public void Awake()
    {
        this.originalLandContextBubblePos = new Vector3(int.MinValue, int.MinValue, int.MinValue);
        resourceTracker = GetComponent<CityLandResourceTracker>();
        if (buildingLocation == null)
        {
            buildingLocation = transform;
        }
        if (contextLocation == null)
        {
            contextLocation = buildingLocation;
        }
        // _state starts at 0, which no OwnedState member has, so this first call always counts as
        // a change; UNKNOWN passes the single-bit check because 1 & 0 is 0.
        SetState(OwnedState.UNKNOWN);
        CityLayoutController.Instance.RegisterLandController(landId, this);
    }

    /// <summary>
    /// Runs on every enable. The four keyed land-store observations are always added here; resource
    /// and requirement observations are added only when the current state needs them and the
    /// matching flag says none is active yet.
    /// </summary>
    public void OnEnable()
    {
        Singleton<LandStore>.Instance.userLandStates.ObserveKey(landId, OnLandStateUpdate);
        Singleton<LandStore>.Instance.userConstructions.ObserveKey(landId, OnConstructionTimerUpdate);
        Singleton<LandStore>.Instance.userExplorations.ObserveKey(landId, OnExplorationTimerUpdate);
        Singleton<LandStore>.Instance.userCityCombats.ObserveKey(landId, OnCityCombatTimerUpdate);

        if (State == OwnedState.CONSTRUCTED && !observingResources)
        {
            Singleton<ResourceStore>.Instance.displayedResources.Observe(OnResourceUpdate);
            observingResources = true;
        }

        if ((State == OwnedState.CONSTRUCTED || State == OwnedState.AVAILABLE) && !observingUserRequirements)
        {
            Singleton<RequirementStore>.Instance.userRequirements.Observe(OnUserRequirementUpdate);
            observingUserRequirements = true;
        }

        // OnDisable destroyed the building and cleared pending asset queries when initialized, so
        // on re-enable the state is re-derived with forceUpdateBuilding set, which reloads the
        // building even if its id and level are unchanged.
        if (this.initialized)
        {
            forceUpdateBuilding = true;
            OnLandStateUpdate(null, Singleton<LandStore>.Instance.userLandStates.GetValueOrDefault(landId));
        }

        // Applies the current vignette immediately as well as subscribing, so a tile enabled while
        // a vignette is active is tinted at once.
        CityLayoutController.Instance.vignetteController.Observe(OnVignetteUpdate);
        OnVignetteUpdate(CityLayoutController.Instance.vignetteController.Active, CityLayoutController.Instance.vignetteController.Color);
    }

    /// <summary>
    /// Must be called after Awake; it performs the first full state derivation from the store
    /// before marking the tile initialized, then starts listening for land selections.
    /// </summary>
    public void Initialize()
    {
        OnLandStateUpdate(null, Singleton<LandStore>.Instance.userLandStates.GetValueOrDefault(landId));
        this.initialized = true;

        CityLayoutController.Instance.ObserveLandSelections(OnLandSelected);
    }

    /// <summary>
    /// Undoes OnEnable's subscriptions and, when initialized, cancels this tile's asset queries and
    /// destroys the building object.
    /// </summary>
    public void OnDisable()
    {
        Singleton<LandStore>.Instance.userLandStates.RemoveObservationOnKey(landId, OnLandStateUpdate);
        Singleton<LandStore>.Instance.userConstructions.RemoveObservationOnKey(landId, OnConstructionTimerUpdate);
        Singleton<LandStore>.Instance.userExplorations.RemoveObservationOnKey(landId, OnExplorationTimerUpdate);
        Singleton<LandStore>.Instance.userCityCombats.RemoveObservationOnKey(landId, OnCityCombatTimerUpdate);

        if (observingResources)
        {
            Singleton<ResourceStore>.Instance.displayedResources.RemoveObservation(OnResourceUpdate);
            observingResources = false;
        }

        if (observingUserRequirements)
        {
            Singleton<RequirementStore>.Instance.userRequirements.RemoveObservation(OnUserRequirementUpdate);
            observingUserRequirements = false;
        }
        // Skipped before Initialize, when no asset queries or building can exist yet.
        if (initialized)
        {
            assetStore.ClearQueriedAssets(this);
            CleanBuildingAssets();
        }

        // Clean all context bubble observation
        Singleton<TroopStore>.Instance.troopTrainings.RemoveObservation(UpdateTrainingPitContextBubble);
        Singleton<TroopStore>.Instance.cityInjuredTroops.RemoveObservation(UpdateHospitalContextBubble);
        Singleton<TroopStore>.Instance.troopHealings.RemoveObservation(UpdateHospitalContextBubble);
        Singleton<ResourceStore>.Instance.userEnergy.RemoveObservationOnKey(ResourceElement.ENERGY, UpdateHospitalContextBubble);
        Singleton<RequirementStore>.Instance.researches.RemoveObservation(UpdateUniversityContextBubble);
        AllyStore.Instance.allyStatsInfo.RemoveObservation(UpdateWarritoriumContextBubble);
        Singleton<AttributeStore>.Instance.attributes.RemoveObservationOnKey(AttributeKey.ALLY_SLOTS_ADDITION, UpdateWarritoriumContextBubble);
        Singleton<NoticeStore>.Instance.notices.RemoveObservation(UpdateWarritoriumContextBubble);
        Singleton<NoticeStore>.Instance.RemoveNoticeViewedCallback(UpdateWarritoriumContextBubble);
        Singleton<HeroStore>.Instance.userHeroes.RemoveObservation(UpdateDragonSpireContextBubble);
        Singleton<HeroStore>.Instance.heroTierTimers.RemoveObservation(UpdateDragonSpireContextBubble);
        Singleton<HeroStore>.Instance.heroRankTimers.RemoveObservation(UpdateDragonSpireContextBubble);
        Singleton<ClanRewardStore>.Instance.chests.RemoveObservation(UpdateClanTavernContextBubble);
        Singleton<DurationQuestStore>.Instance.observableQuestInfo.RemoveObservation(UpdateTownHallContextBubble);
        Singleton<RequirementStore>.Instance.userRequirements.RemoveObservation(UpdateRubbleContextBubble);

        // Paired with the Observe call in OnEnable.
        CityLayoutController.Instance.vignetteController.RemoveObservation(OnVignetteUpdate);
    }

    /// <summary>
    /// Rebuilds the tile's state from scratch on any store change. A timer counts only while
    /// TimeRemained is positive, so a record whose completion date has passed falls through to the
    /// finished state. For example, UNBUILT with 30 seconds left on its construction gives
    /// CONSTRUCTING, and with 0 left gives AVAILABLE. A missing land record yields PVE_PREVIEW or
    /// UNAVAILABLE, depending on the first LandPve entry for this land.
    /// </summary>
    public void OnLandUpdated()
    {
        var constructionTimer = Singleton<LandStore>.Instance.userConstructions.GetValueOrNull(landId);
        var explorationTimer = Singleton<LandStore>.Instance.userExplorations.GetValueOrNull(landId);
        var cityCombatTimer = Singleton<LandStore>.Instance.userCityCombats.GetValueOrNull(landId);
        var landState = Singleton<LandStore>.Instance.userLandStates.GetValueOrNull(landId);
        // Drops the resource observation up front; within this method only the BUILT branch
        // subscribes again.
        Singleton<ResourceStore>.Instance.displayedResources.RemoveObservation(OnResourceUpdate);

        // No user land record exists yet, so the first LandPve entry (index 0) for this land
        // decides whether it is shown as a preview.
        if (landState == null)
        {
            var landPve = Singleton<TechTreeStore>.Instance.GetLandPveByLandId(landId, 0);
            SetState(landPve.alwaysDisplay ? OwnedState.PVE_PREVIEW : OwnedState.UNAVAILABLE, landState);
        }
        else
        {
            switch (landState.state)
            {
                case LandState.PVE:
                    // An active combat goes through PVE_YES_HIDEOUT first, so the hideout prefab
                    // request and bubble setup start, and then PVE_FIGHTING swaps in the progress
                    // bar.
                    if (cityCombatTimer != null && Singleton<TimeSyncStore>.Instance.TimeRemained(cityCombatTimer.completionDate).TotalSeconds > 0)
                    {
                        SetState(OwnedState.PVE_YES_HIDEOUT, landState);
                        SetState(OwnedState.PVE_FIGHTING, landState);
                    }
                    else if (State == OwnedState.PVE_FIGHTING)
                    {
                        SetState(OwnedState.PVE_WON, landState);
                    }
                    else if (Singleton<TechTreeStore>.Instance.GetLandPveByLandId(landState.landId, landState.landPveIndex.Value).displayedAsset != null)
                    {
                        // Leaving PVE_WON writes the field directly, bypassing SetState, so no
                        // prefab reload happens and no land state observers are notified; only the
                        // bubble is refreshed.
                        if (_state == OwnedState.PVE_WON)
                        {
                            _state = OwnedState.PVE_YES_HIDEOUT;
                            SetupContextBubble();
                        }
                        else
                        {
                            SetState(OwnedState.PVE_YES_HIDEOUT, landState);
                        }
                    }
                    else
                    {
                        // Same direct write as above, but here not even the bubble is refreshed.
                        if (_state == OwnedState.PVE_WON)
                        {
                            _state = OwnedState.PVE_NO_HIDEOUT;
                        }
                        else
                        {
                            SetState(OwnedState.PVE_NO_HIDEOUT, landState);
                        }
                    }
                    break;
                case LandState.COLLECTABLE:
                    SetState(OwnedState.COLLECTABLE, landState);
                    break;
                // If the tile was fighting and the land is now UNEXPLORED again, PVE_DYING plays
                // the death animation; its coroutine then sets UNEXPLORED itself.
                case LandState.UNEXPLORED:
                    if (explorationTimer != null && Singleton<TimeSyncStore>.Instance.TimeRemained(explorationTimer.completionDate).TotalSeconds > 0)
                    {
                        SetState(OwnedState.EXPLORING, landState);
                    }
                    else if (State == OwnedState.PVE_FIGHTING)
                    {
                        SetState(OwnedState.PVE_DYING, landState);
                    }
                    else
                    {
                        SetState(OwnedState.UNEXPLORED, landState);
                    }
                    break;
                case LandState.UNBUILT:
                    if (constructionTimer != null && Singleton<TimeSyncStore>.Instance.TimeRemained(constructionTimer.completionDate).TotalSeconds > 0)
                    {
                        SetState(OwnedState.CONSTRUCTING, landState);
                    }
                    else
                    {
                        SetState(OwnedState.AVAILABLE, landState);
                    }
                    break;
                // BUILT covers upgrades too: a running construction timer keeps it in CONSTRUCTING
                // until the timer ends.
                case LandState.BUILT:
                    Singleton<ResourceStore>.Instance.displayedResources.Observe(OnResourceUpdate);
                    if (constructionTimer != null && Singleton<TimeSyncStore>.Instance.TimeRemained(constructionTimer.completionDate).TotalSeconds > 0)
                    {
                        SetState(OwnedState.CONSTRUCTING, landState);
                    }
                    else
                    {
                        SetState(OwnedState.CONSTRUCTED, landState);
                    }
                    // Refreshes the upgradable indicator right away rather than waiting for the
                    // next resource change.
                    OnResourceUpdate();
                    break;
                default:
                    SetState(OwnedState.UNAVAILABLE, landState);
                    break;
            }
        }

        // Called for every outcome, including a null landState when the land has no user record.
        resourceTracker.SetupTracking(landState);
    }

    /// <summary>
    /// Ignores both arguments and recomputes from the store, as do the three timer handlers below;
    /// a change to any of the four keyed entries leads to a full re-derivation.
    /// </summary>
    public void OnLandStateUpdate(UserLandState oldLandState, UserLandState newLandState)
    {
        OnLandUpdated();
    }

    public void OnConstructionTimerUpdate(Construction oldTimerState, Construction newTimerState)
    {
        OnLandUpdated();
    }

    public void OnExplorationTimerUpdate(Exploration oldTimerState, Exploration newTimerState)
    {
        OnLandUpdated();
    }

    public void OnCityCombatTimerUpdate(CityCombat oldTimerState, CityCombat newTimerState)
    {
        OnLandUpdated();
    }

    /// <summary>
    /// Only AVAILABLE tiles react to requirement changes. Re-applying the same state re-evaluates
    /// whether the construct bubble should show; no land state observers are notified because the
    /// state itself does not change.
    /// </summary>
    public void OnUserRequirementUpdate()
    {
        if (State == OwnedState.AVAILABLE)
        {
            // Update "construct" button available for available lands
            SetState(State, Singleton<LandStore>.Instance.userLandStates.GetValueOrNull(landId));
            OnResourceUpdate();
        }
    }

    /// <summary>
    /// Looks up rank 1 of the given hero type for its displayed asset name; when that rank is
    /// missing it prompts a restart and returns null, which is then passed into the asset name.
    /// </summary>
    private string GetDragonEggDisplayedAsset(int heroType)
    {
        HeroRank heroRank = HeroRank.GetHeroRank(heroType, 1);
        if (heroRank == null)
        {
            KrakenUtility.PromptToRestartGame(string.Format("missing_hero_rank_{0}_{1}", heroType, 1),
                (string)new LocalizedString("We are missing some info about this dragon. Please restart the game!"));
            return null;
        }
        return heroRank.displayedAsset;
    }

    /// <summary>
    /// Applies one OwnedState in five steps. The per-state switch sets up the progress bar and
    /// bubble, and picks newBuilding for CONSTRUCTING and CONSTRUCTED. Building swap, or the corpse
    /// load for EXPLORING and UNEXPLORED, follows. An exploration-finished particle plays next.
    /// Observers are notified only on a real change, and the selection visuals are reapplied last.
    /// Because _state is written near the end, every earlier check that reads _state or State sees
    /// the previous state.
    /// </summary>
    public void SetState(OwnedState newState, UserLandState landState = null)
    {
        // n & (n - 1) clears the lowest set bit, so a nonzero result means two or more bits. For
        // example, CONSTRUCTING | CONSTRUCTED is 192, and 192 & 191 is 128, so it is rejected;
        // CONSTRUCTING alone is 64, and 64 & 63 is 0, so it is accepted.
        if ((newState & (newState - 1)) != 0) // if more than one state selected
        {
            Logging.LogError("CityLayoutLandController: {0} attempted to set state to multiple values! {1}", landId, (int)newState);
            return;
        }

        // Stays null except in CONSTRUCTING with a construction record and in CONSTRUCTED. For the
        // other states that reach the building-swap branch, null replaces any current building
        // with nothing.
        Building newBuilding = null;

        switch (newState)
        {
            // CleanProgressBar
            // HideContextBubble
            case OwnedState.UNAVAILABLE:
                CleanProgressBar();
                HideContextBubble();
                CleanContextBubble();
                break;

            case OwnedState.PVE_PREVIEW:
                {
                    // Any pending asset query for this tile is cancelled before the preview asset
                    // is requested, so a slower earlier request cannot overwrite it.
                    forceUpdateBuilding = false;
                    assetStore.ClearQueriedAssets(this);
                    LandPve previewLandPve = Singleton<TechTreeStore>.Instance.GetLandPveByLandId(landId, 0);
                    // Uses the first LandPve entry because a previewed land has no user record.
                    // This callback runs later, after the synchronous cleanup calls at the end of
                    // this case.
                    assetStore.GetAssetAsync<GameObject>(this, AssetStore.GetAssetName(AssetChannel.CityBuilding, previewLandPve.displayedAsset), (buildingPrefab) =>
                    {
                        int dragonUnlockRewardId = previewLandPve.GetDragonUnlockRewardId();
                        if (buildingPrefab != null)
                        {
                            OnBuildingPrefabUpdate(buildingPrefab, landState);
                            if (dragonUnlockRewardId > 0)
                            {
                                // With a prefab loaded, the dragon reward egg is placed in the
                                // structure's cage slot when it is a combat structure with one;
                                // otherwise it goes at the pivot, scaled to 0.6 and tipped -90
                                // degrees on X.
                                assetStore.GetManagedAssetAsync(AssetStore.GetAssetName(AssetChannel.Dragon, GetDragonEggDisplayedAsset(dragonUnlockRewardId), "Shard"), (egg) =>
                                {
                                    CityCombatStructureController structureController = this.structureController as CityCombatStructureController;
                                    if (structureController != null && structureController.dragonCageLocation != null)
                                    {
                                        egg.transform.SnapTo(this.structureController.transform, structureController.dragonCageLocation);
                                    }
                                    else
                                    {
                                        egg.transform.SetParent(this.structureController.transform, false);
                                        egg.transform.localPosition = this.structureController.pivot.localPosition;
                                        egg.transform.localScale = Vector3.one * 0.6f;
                                        egg.transform.localEulerAngles = new Vector3(-90, 0, 0);
                                    }
                                });
                            }
                        }
                        else if (dragonUnlockRewardId > 0)
                        {
                            // Without a prefab, the egg itself becomes buildingObject, so later
                            // cleanup destroys it; it sits half a unit forward on Z under
                            // buildingLocation.
                            assetStore.GetManagedAssetAsync(AssetStore.GetAssetName(AssetChannel.Dragon, GetDragonEggDisplayedAsset(dragonUnlockRewardId), "Shard"), (egg) =>
                            {
                                CleanBuildingAssets();
                                this.buildingObject = egg;
                                egg.transform.SetParent(buildingLocation, false);
                                egg.transform.localPosition = new Vector3(0, 0, -0.5f);
                                egg.transform.localScale = Vector3.one * 0.6f;
                                egg.transform.localEulerAngles = new Vector3(-90, 0, 0);
                            });
                        }
                    });
                }
                // These run immediately, before the asset callback above fires.
                CleanProgressBar();
                HideContextBubble();
                CleanContextBubble();
                break;

            // For PVE lands that still need to be unlocked
            // SetupContextBubble
            case OwnedState.UNEXPLORED:
                {
                    // The corpse prefab for this state is loaded after the switch, in the
                    // EXPLORING/UNEXPLORED branch.
                    CleanProgressBar();
                    SetupContextBubble();
                }
                break;

            // For PVE lands that still need to be defeated / can click for further info
            // SetupContextBubble
            case OwnedState.PVE_YES_HIDEOUT:
                {
                    forceUpdateBuilding = false;
                    CleanProgressBar();
                    // landState must be non-null here; a missing PVE index falls back to entry 0.
                    LandPve landPve = Singleton<TechTreeStore>.Instance.GetLandPveByLandId(landState.landId, landState.landPveIndex.GetValueOrDefault());
                    assetStore.ClearQueriedAssets(this);
                    int dragonUnlockRewardId = landPve.GetDragonUnlockRewardId();
                    assetStore.GetAssetAsync<GameObject>(this, AssetStore.GetAssetName(AssetChannel.CityBuilding, landPve.displayedAsset), (buildingPrefab) =>
                    {
                        if (buildingPrefab != null)
                        {
                            OnBuildingPrefabUpdate(buildingPrefab, landState);
                            if (dragonUnlockRewardId > 0)
                            {
                                assetStore.GetManagedAssetAsync(AssetStore.GetAssetName(AssetChannel.Dragon, GetDragonEggDisplayedAsset(dragonUnlockRewardId), "Shard"), (egg) =>
                                {
                                    CityCombatStructureController structureController = this.structureController as CityCombatStructureController;
                                    if (structureController != null && structureController.dragonCageLocation != null)
                                    {
                                        egg.transform.SnapTo(this.structureController.transform, structureController.dragonCageLocation);
                                    }
                                    else
                                    {
                                        egg.transform.SetParent(this.structureController.transform, false);
                                        egg.transform.localPosition = this.structureController.pivot.localPosition;
                                        egg.transform.localScale = Vector3.one * 0.6f;
                                        egg.transform.localEulerAngles = new Vector3(-90, 0, 0);
                                    }
                                });
                            }
                        }
                        else if (dragonUnlockRewardId > 0)
                        {
                            assetStore.GetManagedAssetAsync(AssetStore.GetAssetName(AssetChannel.Dragon, GetDragonEggDisplayedAsset(dragonUnlockRewardId), "Shard"), (egg) =>
                            {
                                CleanBuildingAssets();
                                this.buildingObject = egg;
                                egg.transform.SetParent(buildingLocation, false);
                                egg.transform.localPosition = new Vector3(0, 0, -0.5f);
                                egg.transform.localScale = Vector3.one * 0.6f;
                                egg.transform.localEulerAngles = new Vector3(-90, 0, 0);
                            });
                        }
                        // Set up inside the callback so the bubble can attach to the freshly
                        // created structure's attach point, then raised by 10 in sorting order
                        // over its current value.
                        SetupContextBubble();
                        landContextBubble.GetComponent<Canvas>().sortingOrder += 10;
                    });
                }
                break;

            // For PVE lands that still need to be defeated / can click for further info
            // SetupContextBubble
            case OwnedState.PVE_NO_HIDEOUT:
                // No asset is requested in this state; the bubble is set up against whatever
                // structure is currently present.
                CleanProgressBar();
                SetupContextBubble();
                landContextBubble.GetComponent<Canvas>().sortingOrder += 10;
                break;

            // Pve Exploring / Rebuilding
            // SetupProgressBar
            case OwnedState.EXPLORING:
            case OwnedState.PVE_FIGHTING:
                // Reuses an existing bar and only re-runs its Setup, so repeated calls do not
                // stack bars.
                SetupProgressBar(landId);
                CleanContextBubble();
                break;
            // For PVE owned lands - Play hero attack animation
            // CleanProgressBar
            case OwnedState.PVE_DYING:
                {
                    CleanProgressBar();
                    CleanContextBubble();
                    // The coroutine waits for the target troops' death animations to finish, then
                    // switches the tile to UNEXPLORED.
                    StartCoroutine(PlayPveTargetDeathAnimation(landState));
                }
                break;

            // Entering dialog after defeating pve target
            // SetupContextBubble
            case OwnedState.PVE_WON:
                {
                    CleanProgressBar();
                    // Unlike the hideout states, the bubble here keeps its sorting order
                    // unchanged.
                    SetupContextBubble();
                }
                break;


            // For Collectable lands
            // SetupContextBubble
            case OwnedState.COLLECTABLE:
                CleanProgressBar();

                // Clean context bubble and set up context bubble must be called in the order
                // Otherwise Collect button is not going to display
                CleanContextBubble();
                SetupContextBubble();

                // The explored land no longer shows a building while its reward waits for
                // collection.
                CleanBuildingAssets();

                // -1 is the id that OnLandSelected maps to NOSELECTION, so a selected tile is
                // deselected when it becomes collectable.
                if (selectionState == SelectionState.SELECTED)
                {
                    CityLayoutController.Instance.OnLandClicked(-1);
                }
                break;

            // For lands that are still available (for buying, not yet constructed)
            // SetupContextBubble
            case OwnedState.AVAILABLE:
                CleanProgressBar();
                CleanBuildingAssets();
                // HideContextBubble keeps the bubble object for reuse, while the construct bubble
                // shows only where LandService allows it.
                if (LandService.ConstructionDisplayedByLand(landId))
                {
                    SetupContextBubble();
                }
                else
                {
                    HideContextBubble();
                }
                // State is still the previous state here, so this deselects only a tile moving
                // from EXPLORING to AVAILABLE.
                if (selectionState == SelectionState.SELECTED && State == OwnedState.EXPLORING)
                {
                    CityLayoutController.Instance.OnLandClicked(-1);
                }

                // AVAILABLE tiles need requirement updates to re-evaluate the construct bubble;
                // the flag prevents a double subscription.
                if (!observingUserRequirements)
                {
                    Singleton<RequirementStore>.Instance.userRequirements.Observe(OnUserRequirementUpdate);
                    observingUserRequirements = true;
                }
                break;


            // For lands being constructed
            // SetupProgressBar
            case OwnedState.CONSTRUCTING:
                {
                    SetupProgressBar(landId);
                    CleanContextBubble();
                    // Forces a rebuild so the building is replaced even when the displayed id and
                    // level are unchanged.
                    forceUpdateBuilding = true;

                    Construction construction = Singleton<LandStore>.Instance.userConstructions.GetValueOrNull(landId);
                    if (construction != null)
                    {
                        // construction.level is the target level, so the prefab shown during work
                        // is one level lower. An upgrade to 3 shows level 2, and a new build to
                        // level 1 shows level 0, the rubble form.
                        newBuilding = new Building(construction.levelRegenUnitId, construction.level - 1);
                    }
                }
                break;

            // For constructed / owned / produce able lands
            case OwnedState.CONSTRUCTED:
                CleanProgressBar();
                // Clears the building at once and forces the reload below, so entering CONSTRUCTED
                // always rebuilds the model.
                CleanBuildingAssets();
                forceUpdateBuilding = true;

                if (!observingResources)
                {
                    Singleton<ResourceStore>.Instance.displayedResources.Observe(OnResourceUpdate);
                    observingResources = true;
                }
                if (!observingUserRequirements)
                {
                    Singleton<RequirementStore>.Instance.userRequirements.Observe(OnUserRequirementUpdate);
                    observingUserRequirements = true;
                }
                // Both buildingId and buildingLevel must have values on the land record when a
                // land reaches this state.
                newBuilding = new Building(landState.buildingId.Value, landState.buildingLevel.Value);
                break;

            default:
                break;
        }


        // The excluded states manage their building asset in their own case or in the
        // EXPLORING/UNEXPLORED branch below; every other state goes through the id and level
        // comparison.
        if (newState != OwnedState.UNEXPLORED &&
           newState != OwnedState.PVE_PREVIEW &&
           newState != OwnedState.EXPLORING &&
           newState != OwnedState.PVE_NO_HIDEOUT &&
            newState != OwnedState.PVE_YES_HIDEOUT &&
            newState != OwnedState.PVE_DYING)
        {
            // For example, AVAILABLE applied again with no current building compares null with
            // null, and forceUpdateBuilding is false, so nothing is rebuilt.
            if (!Building.Equals(newBuilding, currentBuilding) || forceUpdateBuilding)
            {
                assetStore.ClearQueriedAssets(this);
                CleanBuildingAssets();
                forceUpdateBuilding = false;

                // Optional particles
                bool shouldPlayUpgradeParticles = this._state == OwnedState.CONSTRUCTING && newState == OwnedState.CONSTRUCTED;
                bool shouldPlayConstructionParticles = newState == OwnedState.CONSTRUCTING;

                currentBuilding = newBuilding;
                if (currentBuilding != null)
                {
                    // The pooled particle object is fetched once and kept across repeated
                    // CONSTRUCTING updates.
                    if (shouldPlayConstructionParticles && this.constructionParticles == null)
                    {
                        this.constructionParticles = CityLayoutController.Instance.constructionParticlePool.GetObject<ConstructionParticleController>();
                    }

                    // Asynchronous: the callback reads currentBuilding and the captured newState
                    // and landState when the prefab arrives.
                    assetStore.GetCityBuildingPrefabAsync(this, currentBuilding.id, currentBuilding.level, (buildingPrefab) =>
                    {
                        OnBuildingPrefabUpdate(buildingPrefab, landState);
                        // Skips the bubble refresh only for a fresh construction whose displayed
                        // level is 0; upgrades still refresh it.
                        if (newState != OwnedState.CONSTRUCTING || currentBuilding.level > 0)
                        {
                            UpdateLandContextBubble();
                        }

                        if (shouldPlayUpgradeParticles)
                        {
                            var particle = Instantiate(CityLayoutController.Instance.buildingUpgradeParticlePrefab, buildingLocation);
                            particle.transform.localPosition = Vector3.zero;
                        }
                    }, true);
                }

                // Particles are released on any rebuild into a state other than CONSTRUCTING,
                // including rebuilds with no building.
                if (!shouldPlayConstructionParticles && this.constructionParticles != null)
                {
                    this.constructionParticles.Destroy();
                    this.constructionParticles = null;
                }

                // Reopens the city menu so it anchors to the new structure.
                if (selectionState == SelectionState.SELECTED)
                {
                    ShowContextMenu();
                }
            }
        }
        else if (newState == OwnedState.EXPLORING ||
                 newState == OwnedState.UNEXPLORED)
        {
            // Exploration states show the land's corpse prefab from its first LandPve entry, or a
            // fixed rubble asset name when none exists; the default city building prefab is passed
            // as the fallback.
            assetStore.ClearQueriedAssets(this);
            CleanBuildingAssets();
            LandPve landPve = Singleton<TechTreeStore>.Instance.GetLandPveByLandId(this.landId, 0);
            GameObject defaultPrefab = AssetStore.Instance.GetDefaultCityBuildingPrefab(this);
            string prefabName = AssetStore.GetAssetName(AssetChannel.CityBuilding, landPve != null ? landPve.GetCorpseAssetName() : "GoblinRubble1");

            AssetStore.Instance.GetAssetAsync<GameObject>(this, prefabName, (buildingPrefab) =>
            {
                OnBuildingPrefabUpdate(buildingPrefab, landState);
                UpdateLandContextBubble();
            }, defaultPrefab);
        }

        // _state still holds the old value, so this fires once when an exploration finishes into
        // AVAILABLE or COLLECTABLE.
        if ((newState == OwnedState.AVAILABLE || newState == OwnedState.COLLECTABLE) && this._state == OwnedState.EXPLORING)
        {
            var particle = Instantiate(CityLayoutController.Instance.buildingUpgradeParticlePrefab, buildingLocation);
            particle.transform.localPosition = Vector3.zero;
        }

        // Observers are called before the field changes, so during their callbacks State still
        // returns the old state.
        if (this._state != newState)
        {
            NotifyLandStateObservers(this._state, newState);
            this._state = newState;
        }

        // Reapplies the current selection so new structures and bubbles get the right highlight
        // and Locked flag.
        SetSelectionState(selectionState);
    }


    /// <summary>
    /// Chooses the bubble rule for the current building by type, evaluates it once, and subscribes
    /// it to the stores it depends on; OnDisable removes all of these subscriptions. Level 0 or
    /// below is the rubble form, which checks whether the next level can be built. Without a
    /// building, or with id 0, nothing happens, and gold mines get no bubble rule.
    /// </summary>
    private void UpdateLandContextBubble()
    {
        if (currentBuilding == null || currentBuilding.id == 0)
        {
            return;
        }

        if (currentBuilding.level <= 0)
        {
            UpdateRubbleContextBubble();
            Singleton<RequirementStore>.Instance.userRequirements.Observe(UpdateRubbleContextBubble);
            return;
        }
        Singleton<RequirementStore>.Instance.userRequirements.RemoveObservation(UpdateRubbleContextBubble);

        // global:: is needed because the nested private Building class hides the top-level
        // Building type inside this class.
        global::Building building = Singleton<TechTreeStore>.Instance.techTree.buildings[currentBuilding.id];
        switch (building.type)
        {
            case BuildingTypeEnum.TOWN_HALL:
                UpdateTownHallContextBubble();
                Singleton<DurationQuestStore>.Instance.observableQuestInfo.Observe(UpdateTownHallContextBubble);
                break;
            case BuildingTypeEnum.DRAGON_SPIRE:
                UpdateDragonSpireContextBubble();
                Singleton<HeroStore>.Instance.userHeroes.Observe(UpdateDragonSpireContextBubble);
                Singleton<HeroStore>.Instance.heroTierTimers.Observe(UpdateDragonSpireContextBubble);
                Singleton<HeroStore>.Instance.heroRankTimers.Observe(UpdateDragonSpireContextBubble);
                break;
            case BuildingTypeEnum.UNIVERSITY:
                UpdateUniversityContextBubble();
                Singleton<RequirementStore>.Instance.researches.Observe(UpdateUniversityContextBubble);
                break;
            case BuildingTypeEnum.GOLD_MINE:
                break;
            case BuildingTypeEnum.TRAINING_PIT:
                UpdateTrainingPitContextBubble();
                Singleton<TroopStore>.Instance.troopTrainings.Observe(UpdateTrainingPitContextBubble);
                break;
            case BuildingTypeEnum.HOSPITAL:
                UpdateHospitalContextBubble();
                Singleton<TroopStore>.Instance.cityInjuredTroops.Observe(UpdateHospitalContextBubble);
                Singleton<TroopStore>.Instance.troopHealings.Observe(UpdateHospitalContextBubble);
                Singleton<ResourceStore>.Instance.userEnergy.ObserveKey(ResourceElement.ENERGY, UpdateHospitalContextBubble);
                break;
            case BuildingTypeEnum.CLAN_TAVERN:
                UpdateClanTavernContextBubble();
                Singleton<ClanRewardStore>.Instance.chests.Observe(UpdateClanTavernContextBubble);
                break;
            case BuildingTypeEnum.WARRITORIUM:
                UpdateWarritoriumContextBubble();
                AllyStore.Instance.allyStatsInfo.Observe(UpdateWarritoriumContextBubble);
                Singleton<AttributeStore>.Instance.attributes.ObserveKey(AttributeKey.ALLY_SLOTS_ADDITION, UpdateWarritoriumContextBubble);
                Singleton<NoticeStore>.Instance.notices.Observe(UpdateWarritoriumContextBubble);
                Singleton<NoticeStore>.Instance.AddNoticeViewedCallback(UpdateWarritoriumContextBubble);
                break;

            case BuildingTypeEnum.TOWNWALL:
                UpdateWallContextBubble();
                break;
        }
    }

    /// <summary>
    /// Shows the bubble only while no troop training is running.
    /// </summary>
    private void UpdateTrainingPitContextBubble()
    {
        if (Singleton<TroopStore>.Instance.troopTrainings.Count == 0)
        {
            SetupContextBubble();
        }
        else
        {
            CleanContextBubble();
        }
    }

    /// <summary>
    /// Shows the bubble only when injured troops exist and no healing is in progress.
    /// </summary>
    private void UpdateHospitalContextBubble()
    {
        ulong cityInjuredTroopCount = Singleton<TroopStore>.Instance.GetCityInjuredTroopCount();
        if (cityInjuredTroopCount > 0 && Singleton<TroopStore>.Instance.troopHealings.Count == 0)
        {
            SetupContextBubble();
        }
        else
        {
            CleanContextBubble();
        }
    }

    /// <summary>
    /// Matches the two-argument signature of the keyed energy observation; both values are ignored.
    /// </summary>
    private void UpdateHospitalContextBubble(object oldValue, object newValue)
    {
        UpdateHospitalContextBubble();
    }

    /// <summary>
    /// Shows the bubble only while no research is running.
    /// </summary>
    private void UpdateUniversityContextBubble()
    {
        if (Singleton<RequirementStore>.Instance.researches.Count == 0)
        {
            SetupContextBubble();
        }
        else
        {
            CleanContextBubble();
        }
    }

    /// <summary>
    /// Needs a free ally slot, plus either unread ally notices or no allies at all. For example,
    /// with 3 slots, 2 allies and 0 notices, 3 - 2 &gt; 0 holds but the second test fails, so the
    /// bubble is cleaned.
    /// </summary>
    private void UpdateWarritoriumContextBubble()
    {
        AllyStatsInfo allyInfo = AllyStore.Instance.Stats;
        int maxAlly = (int)Singleton<AttributeStore>.Instance.GetValueForAttributeKey(AttributeKey.ALLY_SLOTS_ADDITION, true);
        if (maxAlly - allyInfo.count > 0 && (Singleton<NoticeStore>.Instance.GetAllyNoticeCount(true) > 0 || AllyStore.Instance.Stats.count == 0))
        {
            SetupContextBubble();
        }
        else
        {
            CleanContextBubble();
        }
    }

    /// <summary>
    /// Adapter for the keyed attribute observation; both values are ignored.
    /// </summary>
    private void UpdateWarritoriumContextBubble(object oldAllySlots, object newAllySlots)
    {
        UpdateWarritoriumContextBubble();
    }

    /// <summary>
    /// The availability decision comes entirely from HeroService.
    /// </summary>
    private void UpdateDragonSpireContextBubble()
    {
        if (HeroService.DragonUpdateAvailable())
        {
            SetupContextBubble();
        }
        else
        {
            CleanContextBubble();
        }
    }

    /// <summary>
    /// Shows the bubble while any clan chest is present.
    /// </summary>
    private void UpdateClanTavernContextBubble()
    {
        if (Singleton<ClanRewardStore>.Instance.chests.Count > 0)
        {
            SetupContextBubble();
        }
        else
        {
            CleanContextBubble();
        }
    }

    /// <summary>
    /// City quest badges always count, but clan quest badges count only once the GROUP unfolding
    /// step 1 is reached.
    /// </summary>
    private void UpdateTownHallContextBubble()
    {
        if (Singleton<DurationQuestStore>.Instance.CityQuestBadgeCount > 0 ||
            (Singleton<DurationQuestStore>.Instance.ClanQuestBadgeCount > 0 && UnfoldingService.IsUnfolded(UnfoldingStepEnum.GROUP, 1, true)))
        {
            SetupContextBubble();
        }
        else
        {
            CleanContextBubble();
        }
    }

    /// <summary>
    /// Checks whether the next level can be built and both shows the bubble and unlocks the
    /// building model to match. For a rubble building at level 0, that is level 1.
    /// </summary>
    private void UpdateRubbleContextBubble()
    {
        BuildingConstructability buildingConstructability = BuildingConstructability.Get(landId, currentBuilding.id, currentBuilding.level + 1);
        if (buildingConstructability.available)
        {
            SetupContextBubble();
        }
        else
        {
            CleanContextBubble();
        }
        if (buildingController != null)
        {
            buildingController.SetLocked(!buildingConstructability.available);
        }
    }

    /// <summary>
    /// Town walls always show their bubble.
    /// </summary>
    private void UpdateWallContextBubble()
    {
        SetupContextBubble();
    }

    /// <summary>
    /// Starts every target troop's death animation, yields one frame, then polls each frame until
    /// no animator on layer 0 is in a transition and each has normalizedTime of at least 1. It then
    /// sets UNEXPLORED and re-derives the state from the store.
    /// </summary>
    private IEnumerator PlayPveTargetDeathAnimation(UserLandState landState)
    {
        foreach (RealmTroopController troopController in pveTargetTroops)
        {
            troopController.animator.PlayDeathAnimation();
        }
        yield return null;
        while(true)
        {
            bool isAnimPlaying = false;
            foreach(RealmTroopController troopController in pveTargetTroops)
            {
                if(troopController == null)
                {
                    continue;
                }
                if (troopController.GetComponent<AnimatorParameterController>().animator.IsInTransition(0))
                {
                    isAnimPlaying = true;
                    break;
                }
                if(troopController.GetComponent<AnimatorParameterController>().animator.GetCurrentAnimatorStateInfo(0).normalizedTime < 1)
                {
                    isAnimPlaying = true;
                    break;
                }
            }
            if (isAnimPlaying)
                yield return null;
            else
                break;
        }
        SetState(OwnedState.UNEXPLORED, landState);
        if (landState != null)
        {
            // OnLandStateUpdate ignores its arguments, so this re-reads the store and can move the
            // tile on to EXPLORING or another state.
            this.OnLandStateUpdate(null, landState);
        }
    }

    /// <summary>
    /// Replaces the current building object with a new instance of the prefab, sets up its
    /// structure, and gives building controllers the land's level (0 when none). landState must be
    /// non-null here. A new object starts with default highlight and color, so selection, context
    /// menu and vignette are all reapplied.
    /// </summary>
    protected void OnBuildingPrefabUpdate(GameObject buildingPrefab,UserLandState landState)
    {
        CleanBuildingAssets();
        buildingObject = Instantiate(buildingPrefab, buildingLocation, false);
        buildingObject.transform.localPosition = Vector3.zero;

        structureController = buildingObject.GetComponent<CityStructureController>();
        if (structureController)
        {
            structureController.Setup();
            structureController.FixHighlightMaterials(CityLayoutController.Instance.spriteHighlight);

            buildingController = structureController as BuildingController;
            if (buildingController != null)
            {
                buildingController.SetLevel(landState.buildingLevel == null ? 0 : landState.buildingLevel.Value);
            }
        }

        // Listeners re-read structureController now that it points at the new object.
        structureObservable.NotifyObservers(landId, this);

        if (constructionParticles != null)
        {
            // Moves an active construction effect onto the replacement structure.
            constructionParticles.AttachToBuilding(structureController);
        }

        if (selectionState == SelectionState.SELECTED)
        {
            ShowContextMenu();
        }

        SetSelectionState(selectionState);
        OnVignetteUpdate(CityLayoutController.Instance.vignetteController.Active, CityLayoutController.Instance.vignetteController.Color);
    }

    /// <summary>
    /// Notifies structure observers only when there was an object to remove.
    /// </summary>
    private void CleanBuildingAssets()
    {
        if (buildingObject != null)
        {
            Destroy(buildingObject);
            buildingObject = null;

            structureController = null;
            structureObservable.NotifyObservers(landId, this);
        }
    }

    /// <summary>
    /// Creates the bar once, under buildingLocation, with a sorting order derived from its
    /// transform, and then rebinds it to the given land on every call.
    /// </summary>
    protected void SetupProgressBar(int landId)
    {
        if (buildingProgressBar == null)
        {
            var progressBar = Instantiate(CityLayoutController.Instance.progressBarPrefab, buildingLocation, false);
            buildingProgressBar = progressBar.GetComponent<BuildingProgressBarController>();
            progressBar.GetComponent<Canvas>().sortingOrder = KrakenUtility.CityOverlayTransformToSortingOrder(progressBar.transform);
        }

        buildingProgressBar.Setup(landId);
    }

    protected void CleanProgressBar()
    {
        if (buildingProgressBar != null)
        {
            Destroy(buildingProgressBar.gameObject);
            buildingProgressBar = null;
        }
    }

    /// <summary>
    /// Uses the structure's bubble attach point, then its pivot, and falls back to contextLocation
    /// when there is no structure.
    /// </summary>
    public Vector3 GetContextPoint()
    {
        Vector3 contextPoint = contextLocation.position;
        if(structureController != null)
        {
            contextPoint = structureController.contextBubbleAttachPoint != null ? structureController.contextBubbleAttachPoint.position : structureController.pivot.position;
        }
        return contextPoint;
    }

    /// <summary>
    /// Reuses the existing bubble and creates one only when none exists, sorting it by the
    /// structure pivot when present. Its position follows the structure's attach point, or its
    /// pivot, including rotation. Without a structure it goes back to the first captured local
    /// position, so a bubble moved by an earlier structure returns to place.
    /// </summary>
    protected void SetupContextBubble()
    {
        if (this.landContextBubble == null || this.landContextBubble.gameObject == null)
        {
            landContextBubble = Instantiate(CityLayoutController.Instance.contextBubblePrefab, contextLocation, false).GetComponent<LandContextBubble>();
            landContextBubble.GetComponent<Canvas>().sortingOrder = KrakenUtility.CityOverlayTransformToSortingOrder(structureController != null ? structureController.pivot : contextLocation);
        }

        landContextBubble.Setup(landId);
        landContextBubble.transform.SetParent(contextLocation, false);
        // A first guess at the lock; SetSelectionState later refines it per state.
        landContextBubble.Locked = (selectionState != SelectionState.NOSELECTION);

        // Captured only once, from the freshly instantiated prefab, before any structure-based
        // repositioning.
        if (originalLandContextBubblePos == new Vector3(int.MinValue, int.MinValue, int.MinValue))
        {
            originalLandContextBubblePos = landContextBubble.transform.localPosition;
        }
        if (structureController != null)
        {
            Transform attach = structureController.contextBubbleAttachPoint != null ? structureController.contextBubbleAttachPoint : structureController.pivot;
            this.landContextBubble.transform.position = attach.position;
            this.landContextBubble.transform.rotation = attach.rotation;
        }
        else
        {
            this.landContextBubble.transform.localPosition = originalLandContextBubblePos;
        }
    }

    /// <summary>
    /// Passes -1 instead of landId and keeps the object alive for reuse, unlike CleanContextBubble,
    /// which destroys it.
    /// </summary>
    protected void HideContextBubble()
    {
        if (this.landContextBubble != null)
        {
            landContextBubble.Setup(-1);
        }
    }

    /// <summary>
    /// Runs the bubble's own cleanup before destroying it, and nulls the field so
    /// SetupContextBubble builds a new one.
    /// </summary>
    protected void CleanContextBubble()
    {
        if (this.landContextBubble != null)
        {
            landContextBubble.Setup(-1);
            landContextBubble.Clean();
            Destroy(landContextBubble.gameObject);
            landContextBubble = null;
        }
    }

    /// <summary>
    /// Refreshes the upgrade marker of a built land. While any land has a construction running, the
    /// building cannot be upgraded. Otherwise the next level is checked: a level 5 building is
    /// tested for level 6, and both availability and affordability are passed on.
    /// </summary>
    public void OnResourceUpdate()
    {
        Land land = null;

        if (Singleton<LandStore>.Instance.lands.TryGetValue(landId, out land))
        {
            if (land.userBuilding != null && buildingController != null)
            {
                if (Singleton<LandStore>.Instance.GetConstructionLandID() > 0)
                {
                    buildingController.SetUpgradable(false);
                }
                else
                {
                    BuildingConstructability buildingConstructability = BuildingConstructability.Get(landId, land.userBuilding.levelRegenUnitId, land.userBuilding.level + 1, true);
                    buildingController.SetUpgradable(buildingConstructability.available, buildingConstructability.canAfford);
                }
            }
        }
    }

    /// <summary>
    /// Adds the callback to the delegate set that SetState notifies with old and new OwnedState
    /// values.
    /// </summary>
    public void ObserveLandState(LandStateObserver callback)
    {
        landStateObservers.Add(callback);
    }

    public void RemoveLandStateObservation(LandStateObserver callback)
    {
        landStateObservers.Remove(callback);
    }

    /// <summary>
    /// Called by SetState only when the new state differs from the stored one.
    /// </summary>
    public void NotifyLandStateObservers(OwnedState oldState, OwnedState newState)
    {
        if (landStateObservers.Count > 0)
        {
            // make a copy of the observers array, so observers can unobserve without causing an error. 
            LandStateObserver[] landStateObserversArray = new LandStateObserver[landStateObservers.Count];
            landStateObservers.CopyTo(landStateObserversArray, 0);
            for (int i = 0; i < landStateObserversArray.Length; i++)
            {
                landStateObserversArray[i](landId, oldState, newState);
            }
        }
    }

    /// <summary>
    /// Dispatches a tap by state. UNAVAILABLE and PVE_DYING are ignored, and PVE states open the
    /// preview dialog after the camera zoom. COLLECTABLE collects the land's reward and returns
    /// false, and AVAILABLE opens the building list plus the menu. Any other state opens the menu
    /// only if the tile is not already selected.
    /// </summary>
    public bool PerformTouchAction()
    {
        if (State == OwnedState.UNAVAILABLE || State == OwnedState.PVE_DYING) return false;
        else if (State == OwnedState.PVE_YES_HIDEOUT || State == OwnedState.PVE_NO_HIDEOUT || State == OwnedState.PVE_PREVIEW)
        {
            StartCoroutine(ShowPvePreviewDialog());
            return true;
        }
        else if (State == OwnedState.COLLECTABLE)
        {
            // The first drop's type and amount are copied before the collect request, so the
            // callback uses the values from the moment of the tap.
            Reward dropReward = Singleton<LandStore>.Instance.lands[landId].drops != null
                    && Singleton<LandStore>.Instance.lands[landId].drops.Count > 0 ? Singleton<LandStore>.Instance.lands[landId].drops[0] : null;

            Tuple<Reward.Type, int> storedReward = null;
            if(dropReward != null)
            {
                storedReward = new Tuple<Reward.Type, int>(dropReward.rewardType, dropReward.amount);
            }

            LandService.ExplorationRewardCollect(gameObject, landId, () =>
            {
                AudioController.Instance.PlayInterfaceCityTileCollect();
                ActivityIndicatorController.StopActivityIndicator(gameObject);
                if (storedReward != null)
                {
                    RewardAccumulationController rewardAccumulationPrefab = CityLayoutController.Instance.GetRewardAccumulationPrefab(storedReward.First);
                    if (rewardAccumulationPrefab != null)
                    {
                        RewardAccumulationController rewardAccumulation = Instantiate(rewardAccumulationPrefab, Vector3.zero, Quaternion.identity);
                        rewardAccumulation.transform.SetParent(buildingLocation, false);
                        rewardAccumulation.Accumulate(storedReward.Second);
                    }
                }
            });
            if(storedReward != null)
            {
                // The burst animation starts on tap rather than in the callback, and relies on the
                // bubble that the COLLECTABLE state set up.
                landContextBubble.rewardBurstingDriver.PlayBurstingCollectingAnimation(Singleton<LandStore>.Instance.lands[landId].drops);
                AudioController.Instance.PlayInterfaceCityTileCollectClick();
            }


            return false;
        }
        else if (State == OwnedState.AVAILABLE)
        {
            StartCoroutine(ShowBuildingListDialog());
            ShowContextMenu();
            return true;
        }
        else
        {
            if (selectionState == SelectionState.SELECTED)
            {
                return false;
            }
            else
            {
                ShowContextMenu();
                return true;
            }
        }
    }

    public void CreateResource()
    {
        resourceTracker.CreateResource();
    }

    /// <summary>
    /// Waits out the camera zoom, then shows the dialog only if no other dialog is open. Preview
    /// lands use the first LandPve entry from the tech tree because they have no user land record.
    /// </summary>
    public IEnumerator ShowPvePreviewDialog()
    {
        yield return new WaitForSeconds(NavigationController.Instance.cityCameraController.zoomTransitionDuration);
        if (KrakenScreenController.Instance.DialogCount <= 0)
        {
            if (State != OwnedState.PVE_PREVIEW)
            {
                KrakenScreenController.Instance.ShowDialog<PvePreviewDialogController>(PvePreviewDialogController.Mode.LAND, Singleton<LandStore>.Instance.lands[landId].landPve);
            }
            else
            {
                KrakenScreenController.Instance.ShowDialog<PvePreviewDialogController>(PvePreviewDialogController.Mode.PREVIEW_LAND, Singleton<TechTreeStore>.Instance.GetLandPveByLandId(landId, 0));
            }
        }
    }

    /// <summary>
    /// Same zoom wait and open-dialog guard as the preview dialog.
    /// </summary>
    public IEnumerator ShowBuildingListDialog()
    {
        yield return new WaitForSeconds(NavigationController.Instance.cityCameraController.zoomTransitionDuration);
        if (KrakenScreenController.Instance.DialogCount <= 0)
        {
            KrakenScreenController.Instance.ShowDialog<BuildingListDialogController>(landId);
        }
    }

    /// <summary>
    /// Anchors the city menu to the same point the bubble uses when a structure exists.
    /// </summary>
    public void ShowContextMenu()
    {
        Transform contextLocation = this.contextLocation;
        if(structureController)
        {
            contextLocation = structureController.contextBubbleAttachPoint != null ? structureController.contextBubbleAttachPoint : structureController.pivot;
        }
        KrakenScreenController.Instance.UpdateCityMenu(landId, contextLocation);
    }

    /// <summary>
    /// Both arguments are ignored; the tint is computed per target by the vignette controller. When
    /// there is no structure, only the first SpriteRenderer under the building object is tinted.
    /// </summary>
    public void OnVignetteUpdate(bool active, Color color)
    {
        if (structureController != null)
        {
            structureController.SetColor(CityLayoutController.Instance.vignetteController.GetObjectColor(structureController));
        }
        else if (buildingObject != null)
        {
            SpriteRenderer spriteRenderer = buildingObject.GetComponentInChildren<SpriteRenderer>();
            if (spriteRenderer != null)
            {
                spriteRenderer.color = CityLayoutController.Instance.vignetteController.GetObjectColor(spriteRenderer);
            }
        }
        if (buildingProgressBar != null)
        {
            buildingProgressBar.SetColor(CityLayoutController.Instance.vignetteController.GetObjectColor(buildingProgressBar));
        }
    }

    /// <summary>
    /// When this tile loses its selection, created resources are re-synced through
    /// ResourceUpdateController, if one exists.
    /// </summary>
    public void OnLandSelected(int landId)
    {
        SelectionState oldSelection = this.selectionState;
        SetSelectionState(landId == -1 ? SelectionState.NOSELECTION : landId == this.landId ? SelectionState.SELECTED : SelectionState.NOTSELECTED);
        if (oldSelection == SelectionState.SELECTED && this.selectionState != SelectionState.SELECTED && ResourceUpdateController.Instance != null)
        {
            ResourceUpdateController.Instance.SyncCreatedResources(null, null, true);
        }
    }

    /// <summary>
    /// Registers the same targets that OnVignetteUpdate tints, so selecting the tile keeps it out
    /// of the vignette's darkening.
    /// </summary>
    public void AddToVignetteController()
    {
        if (structureController)
        {
            CityLayoutController.Instance.vignetteController.AddVignetteTarget(structureController);
        }
        else if (buildingObject != null)
        {
            SpriteRenderer spriteRenderer = buildingObject.GetComponentInChildren<SpriteRenderer>();
            if (spriteRenderer != null)
            {
                CityLayoutController.Instance.vignetteController.AddVignetteTarget(spriteRenderer);
            }
        }
        if (buildingProgressBar != null)
        {
            CityLayoutController.Instance.vignetteController.AddVignetteTarget(buildingProgressBar);
        }
    }

    /// <summary>
    /// AVAILABLE and COLLECTABLE bubbles lock only when another land is selected, so they stay
    /// usable while this tile is selected. Bubbles in other states lock whenever any land is
    /// selected. The value is stored and observers are notified even when it is unchanged.
    /// </summary>
    protected void SetSelectionState(SelectionState newSelectionState)
    {
        if (structureController != null)
        {
            structureController.OnSelected(newSelectionState == SelectionState.SELECTED);
        }

        if (newSelectionState == SelectionState.SELECTED)
        {
            AddToVignetteController();
            CityLayoutController.Instance.vignetteController.Center = contextLocation.position;
        }

        if (landContextBubble != null)
        {
            switch (State)
            {
                case OwnedState.AVAILABLE:
                    landContextBubble.Locked = newSelectionState == SelectionState.NOTSELECTED;
                    break;
                case OwnedState.COLLECTABLE:
                    landContextBubble.Locked = newSelectionState == SelectionState.NOTSELECTED;
                    break;
                default:
                    landContextBubble.Locked = (newSelectionState != SelectionState.NOSELECTION);
                    break;
            }
        }

        // Resource accumulation is darkened only while another land is selected.
        resourceTracker.SetAccumulationDarkened(newSelectionState == SelectionState.NOTSELECTED);

        this.selectionState = newSelectionState;
        NotifySelectionStateObservers();
    }

    public void ObserveSelectionState(SelectionStateObserver callback)
    {
        selectionStateObservers.Add(callback);
    }

    public void RemoveSelectionStateObservation(SelectionStateObserver callback)
    {
        selectionStateObservers.Remove(callback);
    }

    /// <summary>
    /// Iterates over a copy so callbacks may remove themselves during notification.
    /// </summary>
    public void NotifySelectionStateObservers()
    {
        if (selectionStateObservers.Count > 0)
        {
            // make a copy of the observers array, so observers can unobserve without causing an error. 
            SelectionStateObserver[] observersArray = new SelectionStateObserver[selectionStateObservers.Count];
            selectionStateObservers.CopyTo(observersArray, 0);
            for (int i = 0; i < observersArray.Length; i++)
            {
                observersArray[i](landId, selectionState);
            }
        }
    }

    /// <summary>
    /// Identifies which building prefab is shown by id and level; the static Equals treats two
    /// nulls as equal, so an absent building compared with an absent building needs no reload.
    /// </summary>
    private class Building
    {
        public int id;
        public int level;

        public Building(int id, int level)
        {
            this.id = id;
            this.level = level;
        }

        public static bool Equals(Building one, Building another)
        {
            if (one == null && another == null)
            {
                return true;
            }
            if (one == null || another == null)
            {
                return false;
            }
            if (one.id != another.id || one.level != another.level)
            {
                return false;
            }
            return true;
        }
    }
}
