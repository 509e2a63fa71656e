using System.Collections;
using JALMELIO.UI;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The menu for the selected plot. It rebuilds its buttons from the pool whenever the land, the
/// resource with key 4 or the heroes change.
/// </summary>
public class CitySelectionMenuController : AbstractViewController {
    [Header("References")]
    public Transform buttonParent;
    public ObjectPool buttonPool;
    public UICollider buttonCollider;

    [Header("Views")]
    public Text levelView;
    public Text nameView;

    private bool dialogEnabled = true;
    private int dialogEnabledBuildingId = 0;

    private bool upgradeEnabled = true;
    private int upgradeEnabledBuildingId = 0;

    public bool createEnabled = true;
    private bool exploreEnabled = true;

    private int landId;
    private Land land;
    private UserBuilding userBuilding;

    public void SetDialogEnabled(bool enabled, int buildingId) {
        dialogEnabled = enabled;
        dialogEnabledBuildingId = buildingId;
        UpdateMenu();
    }

    public void SetUpgradeEnabled(bool enabled, int buildingId) {
        upgradeEnabled = enabled;
        upgradeEnabledBuildingId = buildingId;
        UpdateMenu();
    }

    public void SetCreateButtonEnabled(bool enabled) {
        createEnabled = enabled;
    }

    private bool _observeHero = false;
    private bool ObserveHero {
        get { return _observeHero; }

        set {
            if (value && !_observeHero) {
                HeroStore.Instance.userHeroes.Observe(OnHeroUpdate);
            } else if (!value && _observeHero) {
                HeroStore.Instance.userHeroes.RemoveObservation(OnHeroUpdate);
            }
            _observeHero = value;
        }
    }

    protected override void OnEnable() {
        base.OnEnable();
        // The key 4 resource is watched so the menu rebuilds when its whole amount changes.
        LandStore.Instance.lands.ObserveKey(landId, OnLandUpdate);
		ResourceStore.Instance.displayedResources.ObserveKey(4, OnResourceUpdate);

        // Re-subscribe only if the flag is already set, because the ObserveHero setter subscribes
        // only on a false-to-true change.
        if (ObserveHero) {
            HeroStore.Instance.userHeroes.Observe(OnHeroUpdate);
        }
    }

    protected override void OnDisable() {
        base.OnDisable();
        LandStore.Instance.lands.RemoveObservationOnKey(landId, OnLandUpdate);
		ResourceStore.Instance.displayedResources.RemoveObservationOnKey(4, OnResourceUpdate);

        if (ObserveHero) {
            HeroStore.Instance.userHeroes.RemoveObservation(OnHeroUpdate);
        }

		// Reward icons queried with this as owner, such as the clear-rubble cost icon, are
		// released here.
		AssetStore.Instance.ClearQueriedAssets(this);
    }

	public override void OnBack() {
        CityLayoutController.Instance.OnLandClicked(-1, true);
    }

    public void ResetLandObserver(int oldLandId, int newLandId) {
        LandStore.Instance.lands.RemoveObservationOnKey(oldLandId, OnLandUpdate);

        // Only an active menu with a real land id subscribes, and OnEnable subscribes with the
        // current landId later. This keeps a callback from being added twice.
        if (gameObject.activeInHierarchy && newLandId > 0) {
            LandStore.Instance.lands.ObserveKey(newLandId, OnLandUpdate);
        }
    }

    public bool Setup(int landId) {
        // We put this check in here instead of making it the responsibility of the caller so
        // that we don't have to handle checking if we are activeInHierarchy in the caller.
        if (this.landId != landId) {
            ResetLandObserver(this.landId, landId);
            this.landId = landId;
            // Passing the old land as oldLand forces a store lookup for the new id. It also makes
            // OnLandUpdate rebuild when the lookup result differs, or when it is null.
            OnLandUpdate(land, null);
        }

        // Zero or a negative id means no plot is selected, and the caller gets false.
        return (this.landId > 0);
    }

    private CitySelectionMenuButton GetNewButton() {
        GameObject buttonGO = buttonPool.GetObject();
        buttonGO.transform.SetParent(buttonParent, false);
        // Buttons appear in the order they are requested.
        buttonGO.transform.SetAsLastSibling();

        return buttonGO.GetComponent<CitySelectionMenuButton>();
    }

    private void UpdateMenu() {
        // We only enable when we have a landId.
        bool enabled = (landId > 0);

        // The dialogEnabled gate applies only to a built, non-exploring plot whose building id
        // differs from dialogEnabledBuildingId.
        if (land != null && land.exploration == null && userBuilding != null && userBuilding.levelRegenUnitId != dialogEnabledBuildingId) {
            enabled &= this.dialogEnabled;
        }

        // Deactivating here runs OnDisable, which drops the land and resource observers.
        gameObject.SetActive(enabled);

        // OnLandUpdate may be waiting for us in some cases and so we don't have a land value yet. Only execute the button setup
        // logic if we are certain the land object is accurate.
        if (enabled) {
            bool observeHero = false;

            // Reset the pool at the beginning of every update so we don't get cruft from previous menu updates.
            buttonPool.Reset();
            CitySelectionMenuButton button;

			// Ids at or above startingLandId are renumbered to start at 1. For example, with
			// startingLandId 100, land 105 shows as 6; land 40 shows as 40.
			int visualLandId = (landId < ConfigStore.Instance.startingLandId) ? 
				landId : landId - ConfigStore.Instance.startingLandId + 1;

            if (land == null) {
                if (exploreEnabled) {
                    levelView.text = LandStore.Instance.GetFormattedVisualLandId(visualLandId);
                    nameView.text = new LocalizedString("UNCLEARED LAND");

                    // The cost is always 0, so the detail shows a zero amount next to the resource
                    // icon.
                    int cost = 0;

                    button = GetNewButton();
                    button.Setup(new LocalizedString("Clear Rubble"), SingletonBehaviour<AssetContainerController>.Instance.uiAsset.activity.clearCorpse, () => LandService.ExplorationStart(gameObject, landId),
						KrakenUtility.FormatDecimal(cost), 
						AssetStore.Instance.GetRewardIconAsset(this, Reward.Type.RESOURCE, 1, SizeVarientSprite.Size.SMALL));
                }
            } else {
                // Only show Info button if the building is under construction. Otherwise show all
                // the buttons. We don't show the info button when in construction because the land
                // costs of the upgrade are fixed and it doesn't really make sense to say that you
                // are upgrading and there are additional land fees that need to be paid.
                if (land.construction != null) {
                    button = GetNewButton();
                    button.Setup(new LocalizedString("Info"), SingletonBehaviour<AssetContainerController>.Instance.uiAsset.citySelectionButton.info, () => LandService.BuildingDetailLink(landId));
                } else if (land.exploration != null) {
                    levelView.text = LandStore.Instance.GetFormattedVisualLandId(visualLandId);
                    nameView.text = new LocalizedString("AVAILABLE LAND");

                    button = GetNewButton();
                    AbstractTimerTracker tracker = TimerTrackingController.Instance.GetTracker(TimerType.EXPLORATION, landId);
                    button.Setup(
                        tracker, onHelp: () => TimerService.RequestExplorationTimerHelp(gameObject, (ExplorationTimerTracker) tracker), 
                        onSpeedup:() => LandService.ExplorationSpeedup(gameObject, (ExplorationTimerTracker) tracker), 
                        onFree:() => LandService.ExplorationSpeedup(gameObject, (ExplorationTimerTracker) tracker)
                    );
                } else if (land.userBuilding != null) {
                    // This lookup has no visible effect here, but it still throws if the building
                    // id or level is missing from the tech tree.
                    Building building = TechTreeStore.Instance.techTree.buildings[userBuilding.levelRegenUnitId];
                    BuildingStats buildingStats = building.stats[userBuilding.level];

                    button = GetNewButton();
                    button.Setup(new LocalizedString("Info"), SingletonBehaviour<AssetContainerController>.Instance.uiAsset.citySelectionButton.info, () => LandService.BuildingDetailLink(landId));
                } else {
                    // A land with nothing on it leaves the pool empty and skips the hero and
                    // collider refresh.
                    return;
                }

                // If we pass in the first if and we know we don't have a null land and then
                // we check here that we have a userBuilding and so we don't need to do any
                // null checks.
                if (land.userBuilding != null) {
                    Building building = TechTreeStore.Instance.techTree.buildings[userBuilding.levelRegenUnitId];
                    BuildingStats buildingStats = building.stats[userBuilding.level];
                    // levelView and nameView are set only for a built plot or in the branches
                    // above. A constructing plot without a userBuilding keeps the previous plot's
                    // text.
                    levelView.text = string.Format(new LocalizedString("LEVEL {0}"), land.userBuilding.level);
                    nameView.text = building.name.ToUpper();

                    switch (building.type) {
                        // Types 1 and 7 and 3 to 5 get an extra action; other types show only
                        // Info. Profile has no callback and so appears dimmed.
                        case (int)Building.BuildingType.TOWNHALL:
                            button = GetNewButton();
                            button.Setup(new LocalizedString("Profile"), SingletonBehaviour<AssetContainerController>.Instance.uiAsset.activity.goal, null);
                            break;
                        case (int)Building.BuildingType.HERO:
                            button = GetNewButton();
                            button.Setup(new LocalizedString("Dragon"), SingletonBehaviour<AssetContainerController>.Instance.uiAsset.activity.dragon, HeroService.HeroDialogLink);
                            break;
                        case (int)Building.BuildingType.RESEARCH:
                            button = GetNewButton();
                            button.Setup(new LocalizedString("Research"), SingletonBehaviour<AssetContainerController>.Instance.uiAsset.activity.research, ResearchService.ResearchLink);
                            break;
                        case (int)Building.BuildingType.TRAIN:
                            button = GetNewButton();
                            button.Setup(new LocalizedString("Train"), SingletonBehaviour<AssetContainerController>.Instance.uiAsset.activity.train, TroopService.TrainingLink);
                            break;
                        case (int)Building.BuildingType.HEAL:
                            button = GetNewButton();
                            button.Setup(new LocalizedString("Heal"), SingletonBehaviour<AssetContainerController>.Instance.uiAsset.activity.heal, TroopService.HealingLink);
                            break;
                    }
                }
            }

            // observeHero is never set to true above, so this always turns hero observation off.
            ObserveHero = observeHero;

            // The UICollider bounds is only valid for a single frame and so we need to refresh it
            // after we add any buttons and before we end the frame so the selection state will log
            // as selected.
            StartCoroutine(ColliderRefresh());
        } else {
            ObserveHero = false;
        }
    }

    private IEnumerator ColliderRefresh() {
        yield return new WaitForEndOfFrame();
        buttonCollider.RefreshCollider();
    }

    private void OnLandUpdate(Land oldLand, Land newLand) {
        if (newLand == null) {
            // A null newLand means a reload from the store; a missing key gives null.
            land = LandStore.Instance.lands.TryGetValue(landId, out land) ? land : null;
        } else {
            land = newLand;
        }

        userBuilding = (land != null) ? land.userBuilding : null;

        // Once we get a value for the land to display we never clear it except if we get a null, which
        // should always be on OnDisable.
        if (oldLand != land || land == null) {
            UpdateMenu();
        }
    }

	private void OnResourceUpdate(Resource oldValue, Resource newValue) {
		// Only whole-number changes count; for example, 3.2 to 3.9 causes no rebuild.
		if ((int) oldValue.amount != (int) newValue.amount) {
			UpdateMenu();
		}
	}

    private void OnHeroUpdate() {
        UpdateMenu();
    }
}
