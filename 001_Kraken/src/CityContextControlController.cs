/*
 * Drives a context menu placed in the world at a chosen point over a city land, showing the land's
 * name and level and the actions that fit its state. Setup places the menu, fetches its canvas and
 * moves the LandStore observer to the new land id. Every land or requirement notification ends in
 * UpdateMenu. UpdateMenu first calls Clean to hide all prompts and reset the button pool. It then
 * rebuilds for one state: no store entry (explorable or locked), under construction, being
 * explored, built, or a PvE target. Setup must have run before any notification, because Clean and
 * UpdateMenu use the canvas it fetches.
 */
using JALMELIO;
using JALMELIO.Observation;
using JALMELIO.UI;
using JALMELIO.Utility;
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

using TMPro;

public class CityContextControlController : AbstractViewController
{
    [Header("References")]
    public Transform buttonParent;
    /// <summary>
    /// Pool that supplies the action buttons through GetNewButton; Clean resets it on every rebuild
    /// before UpdateMenu requests new buttons.
    /// </summary>
    public ObjectPool buttonPool;
    /// <summary>
    /// Clean makes it interactable and the hidden-land paths turn it off; ColliderRefresh refreshes
    /// it at the end of the frame after buttons change.
    /// </summary>
    public UICollider buttonCollider;
    
    [Header("Views")]
    public TextMeshProUGUI levelView;
    public TextMeshProUGUI nameView;
    public GameObject pveContainer;
    public TextMeshProUGUI power;
    public TextMeshProUGUI pveIndex;

    [Header("Upgrade Prompt")]
    public GameObject upgradePrompt;
    public TextMeshProUGUI upgradePromptText;
    [Space]
    public GameObject upgradeCostContainer;
    public SimpleResourceDisplay upgradeCostDisplay;
    [Space]
    public GameObject upgradeSpeedupContainer;
    public ButtonStyleTimerDriver upgradeSpeedupButton;

    [Header("Exploration")]
    public ButtonStyleTimerDriver exploreSpeedupButton;
    public SimpleResourceDisplay exploreStartButton;
    public ButtonStyleController exploreStartButtonStyle;
    public GameObject exploreStartButtonIcon;
    public GameObject exploreStartButtonResource;
    public GameObject exploreSpacer;

    /// <summary>
    /// Fetched lazily from this object in Setup; Clean, UpdateMenu and CameraUpdate all dereference
    /// it.
    /// </summary>
    private Canvas canvas;
    /// <summary>
    /// Zero means no land is selected; UpdateMenu hides the menu for any value at or below zero.
    /// </summary>
    private int landId = 0;
    /// <summary>
    /// Cached store value for landId, refreshed in OnLandUpdate; null means the land has no store
    /// entry and is shown as explorable or locked.
    /// </summary>
    private Land land = null;
    /// <summary>
    /// Set only when an upgrade is allowed, affordable and no construction is running;
    /// OnUpgradePromptPressed ignores presses while it is null.
    /// </summary>
    private System.Action upgradeAction = null;
    /// <summary>
    /// Captured in Awake and reapplied in Setup, so each placement at a context point starts from
    /// the scale the object had at Awake.
    /// </summary>
    private Vector3 baseScale;

    #region Lifecycle

    protected override void Awake()
    {        
        base.Awake();
        baseScale = transform.localScale;
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        // Observers are keyed on the current landId; ResetLandObserver moves the land registration
        // when Setup changes the id.
        LandStore.Instance.lands.ObserveKey(landId, OnLandUpdate);
        RequirementStore.Instance.userRequirements.Observe(OnRequirementUpdate);
    }

    protected override void OnDisable()
    {
        base.OnDisable();
        // Mirrors OnEnable; when UpdateMenu deactivates the object for landId 0 this runs too, so
        // a hidden menu stops rebuilding.
        LandStore.Instance.lands.RemoveObservationOnKey(landId, OnLandUpdate);
        RequirementStore.Instance.userRequirements.RemoveObservation(OnRequirementUpdate);
    }

    #endregion
    #region Lifecycle
    public override void OnBack()
    {
        // Reports a click on land -1, the same non-positive id this menu treats as nothing
        // selected.
        CityLayoutController.Instance.OnLandClicked(-1, true);
    }
    /// <summary>
    /// Moves the land observer from oldLandId to newLandId. The new key is observed only while the
    /// object is active in the hierarchy and the id is positive; otherwise OnEnable registers
    /// landId later.
    /// </summary>
    public void ResetLandObserver(int oldLandId, int newLandId)
    {
        LandStore.Instance.lands.RemoveObservationOnKey(oldLandId, OnLandUpdate);
        if (gameObject.activeInHierarchy && newLandId > 0)
        {
            LandStore.Instance.lands.ObserveKey(newLandId, OnLandUpdate);
        }
    }


    /// <summary>
    /// Places the menu and points it at landId. The canvas lookup and the camera observer happen
    /// only on the first call. A changed id moves the observer and then calls OnLandUpdate with a
    /// null new value, which reads the land from the store and rebuilds. A repeat call with the
    /// same id only repositions.
    /// </summary>
    public void Setup(int landId, Transform contextPoint)
    {
        if (transform.parent != null)
        {
            // Detached so the position, rotation and scale set below are in world terms and not
            // relative to a previous parent.
            transform.SetParent(null);
        }
        if (canvas == null)
        {
            canvas = gameObject.GetComponent<Canvas>();
            // canvas is null only on the first Setup, so CameraUpdate is subscribed once.
            NavigationController.Instance.ObserveCamera(CameraUpdate);
        }
        if (contextPoint != null)
        {
            transform.position = contextPoint.position;
            transform.rotation = contextPoint.rotation;
            transform.localScale = baseScale;
        }
        if (this.landId != landId)
        {
            ResetLandObserver(this.landId, landId);
            this.landId = landId;
            // The previously cached land is passed as the old value so OnLandUpdate can compare it
            // with what it looks up for the new id.
            OnLandUpdate(land, null);
        }
    }

    /// <summary>
    /// Binds the canvas to the city camera while the city view is active and unbinds it otherwise.
    /// </summary>
    void CameraUpdate()
    {
        if (NavigationController.Instance.inCityView)
        {
            canvas.worldCamera = NavigationController.Instance.cityCameraController.cityCamera;
        }
        else
        {
            canvas.worldCamera = null;
        }
    }
    /// <summary>
    /// Parents the pooled button without keeping its world position so it follows the layout, and
    /// moves it last so buttons appear in the order UpdateMenu requests them.
    /// </summary>
    private CityContextControlButton GetNewButton()
    {
        GameObject obj = buttonPool.GetObject();
        obj.transform.SetParent(buttonParent, false);
        obj.transform.SetAsLastSibling();

        return obj.GetComponent<CityContextControlButton>();
    }

    /// <summary>
    /// Rebuilds the whole menu from landId, land and the tech tree. The first branch chooses one
    /// state-specific setup, and a land with nothing to show hides the canvas and returns early. A
    /// second block then fills the name, level and activity button for a building, or the PvE panel
    /// for a target.
    /// </summary>
    private void UpdateMenu()
    {
        bool enable = landId > 0;

        Clean();
        // Deactivating for landId 0 triggers OnDisable, which drops the store observers until the
        // menu is enabled again.
        gameObject.SetActive(enable);
        pveContainer.SetActive(false);
        if (enable)
        {
            int offsetLandId = landId < ConfigStore.Instance.startingLandId ? landId : landId - ConfigStore.Instance.startingLandId + 1;

            // No store entry: the tech-tree detail decides whether the land can be explored or is
            // locked.
            if (land == null)
            {
                LandDetail landDetail = TechTreeStore.Instance.techTree.landDetails.GetValueOrNull(landId);
                if (landDetail != null && landDetail.active)
                {
                    nameView.text = (string)new LocalizedString("CLEAR CORPSES");
                    levelView.text = (string)new LocalizedString("Plug your nose!");

                    long gold;
                    long food;
                    long stone;
                    long ironium;
                    long oil;
                    long deadDragonBone;

                    // Returns true when exploring costs nothing; OnExplorePressed repeats this
                    // call to pick the matching sound.
                    bool free = LandService.GetExploreCosts(landId, out gold, out food, out stone, out ironium, out oil, out deadDragonBone);
                    exploreStartButton.gameObject.SetActive(true);
                    exploreStartButton.Setup(gold, food, stone, ironium, oil);
                    // Free exploration uses the green style and hides the cost icon and resource,
                    // so only the plain button shows.
                    exploreStartButtonStyle.SetStyle(free ? ButtonStyleEnum.BUTTON_STYLE_ROUND_GREEN : ButtonStyleEnum.BUTTON_STYLE_ROUND_YELLOW);
                    exploreStartButtonIcon.SetActive(!free);
                    exploreStartButtonResource.SetActive(!free);

                    exploreSpacer.SetActive(true);
                    // Pending explore-complete toasts are cleared whenever an explorable land is
                    // shown.
                    KrakenScreenController.Instance.toastOverlay.DismissCategory(ToastType.ExploreComplete);
                }
                else
                {
                    nameView.text = (string)new LocalizedString("LOCKED LAND");
                    levelView.text = (string)new LocalizedString("Unexplorable");
                    
                    exploreSpacer.SetActive(false);
                    exploreStartButton.gameObject.SetActive(false);
                }
            }
            else
            {
                // Checked before exploration and userBuilding, so a land under construction shows
                // its construction timer even when it also has a building.
                if (land.construction != null)
                {
                    // The building comes from the construction's levelRegenUnitId, not from the
                    // existing building's id.
                    Building building = TechTreeStore.Instance.techTree.buildings[land.construction.levelRegenUnitId];
                    // A construction level of 0 falls back to the existing building's level, so in
                    // that case land.userBuilding must be present; for example, construction level
                    // 0 with building level 2 reads stats[2].
                    BuildingStats buildingStats = building.stats[land.construction.level > 0 ? land.construction.level : land.userBuilding.level];

                    // When the land also has a userBuilding, the block after the branches
                    // overwrites these two texts with the building's own level and name.
                    levelView.text = land.construction.level > 0 ? string.Format((string)new LocalizedString("LEVEL {0}"), land.construction.level) : (string)new LocalizedString("FIX IT!");
                    nameView.text = buildingStats.name.ToUpper();

                    CityContextControlButton demolishButton = GetNewButton();
                    demolishButton.Setup((string)new LocalizedString("Info"), AssetContainerController.Instance.uiAsset.citySelectionButton.info,
                        () => LandService.BuildingDetailLink(landId));

                    // The cast assumes the CONSTRUCTION tracker for this land is a
                    // ConstructionTimerTracker.
                    ConstructionTimerTracker tracker = (ConstructionTimerTracker)TimerTrackingController.Instance.GetTracker(TimerType.CONSTRUCTION, landId);

                    upgradePrompt.SetActive(true);
                    upgradeCostContainer.SetActive(false);
                    upgradeSpeedupContainer.SetActive(true);
                    // The callbacks, in order, ask for help, open paid speedups, apply a free
                    // speedup and finish a completed timer; the last two both call
                    // ConstructionSpeedup.
                    upgradeSpeedupButton.Setup(tracker, null,
                        () =>
                        {
                            AudioController.Instance.PlayInterfaceGenericHelpButton();
                            TimerService.RequestConstructionTimerHelp(gameObject, tracker);
                        },
                        () =>
                        {
                            AudioController.Instance.PlayInterfaceCityContextUpgradeButtonSpeedup();
                            InventoryService.ConstructionSpeedupLink(tracker);
                        },
                        () =>
                        {
                            AudioController.Instance.PlayInterfaceCityContextUpgradeButtonSpeedupFree();
                            LandService.ConstructionSpeedup(gameObject, tracker, null);
                        },
                        () =>
                        {
                            AudioController.Instance.PlayInterfaceCityContextUpgradeButtonCompleted();
                            LandService.ConstructionSpeedup(gameObject, tracker, null);
                        }, null, true);

                    // Here the prompt only hosts the speedup button, so pressing the prompt does
                    // nothing.
                    upgradeAction = null;
                }
                else if (land.exploration != null)
                {
                    // Exploration is checked only when no construction is running.
                    nameView.text = (string)new LocalizedString("CLEARING CORPSES");
                    levelView.text = (string)new LocalizedString("Plug your nose!");

                    // The cast assumes the EXPLORATION tracker for this land is an
                    // ExplorationTimerTracker.
                    ExplorationTimerTracker tracker = (ExplorationTimerTracker)TimerTrackingController.Instance.GetTracker(TimerType.EXPLORATION, landId);

                    exploreSpeedupButton.gameObject.SetActive(true);
                    // Same callback order as the construction timer; the free and completed
                    // callbacks both play the free-speedup sound and call ExplorationSpeedup.
                    exploreSpeedupButton.Setup(tracker, null,
                        () =>
                        {
                            AudioController.Instance.PlayInterfaceGenericHelpButton();
                            TimerService.RequestExplorationTimerHelp(gameObject, tracker);
                        },
                        () =>
                        {
                            AudioController.Instance.PlayInterfaceCityContextExploreButtonSpeedup();
                            InventoryService.ExplorationSpeedupLink(tracker);
                        }, 
                        () =>
                        {
                            AudioController.Instance.PlayInterfaceCityContextExploreButtonSpeedupFree();
                            LandService.ExplorationSpeedup(gameObject, tracker, null);
                        },
                        () =>
                        {
                            AudioController.Instance.PlayInterfaceCityContextExploreButtonSpeedupFree();
                            LandService.ExplorationSpeedup(gameObject, tracker, null);
                        }, null, true);

                    exploreSpacer.SetActive(true);
                }
                else if (land.userBuilding != null)
                {
                    // Building stats for the current level come from the tech tree;
                    // levelRegenUnitId selects the building entry.
                    Building building = TechTreeStore.Instance.techTree.buildings[land.userBuilding.levelRegenUnitId];
                    BuildingStats buildingStats = building.stats[land.userBuilding.level];
                    // This local shadows the field: the Upgrade or Rebuild button calls it. The
                    // field is set below only in the affordable case and drives the prompt.
                    ObserverCallback upgradeAction = null;

                    // Checks the next level, so a level 3 building is checked at level 4 on this
                    // land.
                    BuildingConstructability target = building.GetConstructability(landId, land.userBuilding.level + 1);
                    // All four must hold: the next level is available and affordable, the building
                    // is not at max level, and no land is under construction
                    // (GetConstructionLandID at or below 0).
                    if (target.available && target.canAfford && !target.atMaxLevel && LandStore.Instance.GetConstructionLandID() <= 0)
                    {
                        upgradeAction = () => LandService.BuildingUpgradeLink(landId, null);

                        upgradePrompt.SetActive(true);
                        upgradePromptText.text = (string)(land.userBuilding.level > 0 ? new LocalizedString("UPGRADE AVAILABLE") : new LocalizedString("REBUILD AVAILABLE"));
                        upgradeCostContainer.SetActive(true);
                        upgradeSpeedupContainer.SetActive(false);

                        // The four costs are cast to int for the display, and the fifth slot is
                        // passed as 0.
                        upgradeCostDisplay.Setup((int)target.costRes1, (int)target.costRes2, (int)target.costRes3, (int)target.costRes4, 0);

                        this.upgradeAction = () => LandService.BuildingUpgradeLink(landId, null);
                    }
                    else
                    {
                        // When an upgrade can't start now, the button opens the building details
                        // instead; the prompt stays hidden and the field stays null.
                        upgradeAction = () => LandService.BuildingDetailLink(landId);
                    }

                    CityContextControlButton upgradeButton = GetNewButton();
                    // Level 0 is labelled FIX IT! above, so the button reads Rebuild with the
                    // build icon.
                    if (land.userBuilding.level > 0)
                    {
                        upgradeButton.Setup((string)new LocalizedString("Upgrade"), AssetContainerController.Instance.uiAsset.citySelectionButton.upgrade, upgradeAction);
                    }
                    else
                    {
                        upgradeButton.Setup((string)new LocalizedString("Rebuild"), AssetContainerController.Instance.uiAsset.activity.build, upgradeAction);
                    }
                }
                else if (land.landPve != null && land.landCombat == null)
                {
                    // Reached only when the PvE target has no combat; a target with combat falls
                    // through to the hidden branch.
                    CityContextControlButton pveButton = GetNewButton();
                    pveButton.Setup((string)new LocalizedString("Attack"),
                        AssetContainerController.Instance.uiAsset.citySelectionButton.attack,
                        () => LandService.LandPveAttackLink(land));
                    pveButton.buttonStyleController.SetStyle(ButtonStyleEnum.BUTTON_STYLE_SQUARE_RED);
                }
                else // Hide if no info is needed for the land
                {
                    // Returns before the info block and ColliderRefresh; the canvas stays disabled
                    // and the collider inert until a later rebuild runs Clean.
                    canvas.enabled = false;
                    buttonCollider.Interactable = false;
                    return;
                }

                // Runs after the construction, exploration, building and PvE branches; a
                // construction or PvE land without a building skips to the PvE check.
                if (land.userBuilding != null)
                {
                    Building building = TechTreeStore.Instance.techTree.buildings[land.userBuilding.levelRegenUnitId];
                    BuildingStats buildingStats = building.stats[land.userBuilding.level];

                    levelView.text = land.userBuilding.level > 0 ? string.Format((string)new LocalizedString("LEVEL {0}"), land.userBuilding.level) : (string)new LocalizedString("FIX IT!");
                    nameView.text = buildingStats.name.ToUpper();
                    // Activity buttons appear only at level 1 and above; level 0 keeps only the
                    // Rebuild button.
                    if (land.userBuilding.level > 0)
                    {
                        // Building types not listed here add no extra button.
                        switch (building.type)
                        {
                            case (int)BuildingEnum.STORY:
                                {
                                    CityContextControlButton questButton = GetNewButton();
                                    questButton.Setup((string)new LocalizedString("Adventure"), 
                                        AssetContainerController.Instance.uiAsset.activity.quest,
                                        QuestService.TimerQuestLink);
                                    break;
                                }
                            case (int)BuildingEnum.HERO:
                                {
                                    CityContextControlButton heroButton = GetNewButton();
                                    heroButton.Setup((string)new LocalizedString("Dragons"),
                                        AssetContainerController.Instance.uiAsset.activity.dragon,
                                        HeroService.HeroDialogLink);
                                    break;
                                }
                            case (int)BuildingEnum.RESEARCH:
                                {
                                    CityContextControlButton researchButton = GetNewButton();
                                    researchButton.Setup((string)new LocalizedString("Research"), 
                                        AssetContainerController.Instance.uiAsset.activity.research,
                                        ResearchService.ResearchLink);
                                    break;
                                }
                            case (int)BuildingEnum.RESOURCE:
                                {
                                    CityContextControlButton resourceButton = GetNewButton();
                                    ResourceType type = ResourceType.GOLD;
                                    // Picks the first resource type, in enum value order, with a
                                    // positive per-tap addition. For example,
                                    // res1_per_tap_addition 0 and res2_per_tap_addition 5 select
                                    // the type whose value is 2. With no match the type stays
                                    // GOLD.
                                    foreach (ResourceType enumeratedType in System.Enum.GetValues(typeof(ResourceType)))
                                    {
                                        float attribute;
                                        if (buildingStats != null && buildingStats.attributes.TryGetValue(string.Format("res{0}_per_tap_addition", (int)enumeratedType), out attribute) && attribute > 0)
                                        {
                                            type = enumeratedType;
                                            break;
                                        }
                                    }
                                    switch (type)
                                    {
                                        case ResourceType.GOLD:
                                            resourceButton.Setup((string)new LocalizedString("Get Gold"),
                                                AssetContainerController.Instance.uiAsset.activity.collectGold,
                                                () => StartCoroutine(OpenResourceButton()));
                                            break;
                                        case ResourceType.FOOD:
                                            resourceButton.Setup((string)new LocalizedString("Get Food"),
                                                AssetContainerController.Instance.uiAsset.activity.collectFood,
                                                () => StartCoroutine(OpenResourceButton()));
                                            break;
                                        case ResourceType.STONE:
                                            resourceButton.Setup((string)new LocalizedString("Get Stone"),
                                                AssetContainerController.Instance.uiAsset.activity.collectGold,
                                                () => StartCoroutine(OpenResourceButton()));
                                            break;
                                        default:
                                            // Only gold, food and stone get a label and action;
                                            // for any other type the pooled button is left without
                                            // Setup.
                                            Logging.LogError("Building Attempting to generate non-gold non-food resource!");
                                            break;
                                    }
                                    break;
                                }
                            case (int)BuildingEnum.TRAINING:
                                {
                                    CityContextControlButton trainingButton = GetNewButton();
                                    trainingButton.Setup((string)new LocalizedString("Train"),
                                        AssetContainerController.Instance.uiAsset.activity.train,
                                        TroopService.TrainingLink);
                                    break;
                                }
                            case (int)BuildingEnum.HEAL:
                                {
                                    CityContextControlButton healingButton = GetNewButton();
                                    healingButton.Setup((string)new LocalizedString("Heal"),
                                        AssetContainerController.Instance.uiAsset.activity.heal,
                                        TroopService.HealingLink);
                                    break;
                                }
                            case (int)BuildingEnum.CLAN_CHEST:
                                {
                                    CityContextControlButton chestButton = GetNewButton();
                                    chestButton.Setup((string)new LocalizedString("Chests"),
                                        AssetContainerController.Instance.uiAsset.activity.chest,
                                        ClanRewardService.ClanChestLink);
                                    break;
                                }
                            case (int)BuildingEnum.CLAN_RALLY:
                                {
                                    CityContextControlButton allyButton = GetNewButton();
                                    allyButton.Setup((string)new LocalizedString("Allies"),
                                        AssetContainerController.Instance.uiAsset.activity.ally,
                                        AllyService.AllyLink);
                                    break;
                                }
                            case (int)BuildingEnum.CLAN_HELP:
                                {
                                    CityContextControlButton defenseButton = GetNewButton();
                                    defenseButton.Setup((string)new LocalizedString("Defense"),
                                        AssetContainerController.Instance.uiAsset.activity.defend,
                                        CityManager.DefenceLink);
                                    break;
                                }
                        }
                    }
                    // Do nothing for buildings we don't have an action for at this point in time
                }
                else if (land.landPve != null)
                {
                    // The name and attack come from the land's LandPve definition, and the level
                    // line is cleared.
                    nameView.text = land.landPve.LandPve.name.ToUpper();
                    levelView.text = string.Empty;
                    power.text = KrakenUtility.FormatDecimal(land.landPve.LandPve.attack);

                    // The stage counter shows only for multi-stage targets. Both values are
                    // zero-based, so index 0 with max 2 reads 1 of 3.
                    if (land.landPve.LandPve.landPveMaxIndex > 0)
                    {
                        pveIndex.text = string.Format((string)new LocalizedString("{0} of {1}"), land.landPve.landPveIndex + 1, land.landPve.LandPve.landPveMaxIndex + 1);
                        pveIndex.gameObject.SetActive(true);
                    }
                    else
                    {
                        pveIndex.gameObject.SetActive(false);
                    }

                    pveContainer.SetActive(true);
                }
            }
            // Reached for every visible state; the refresh is deferred to the end of the frame so
            // it sees the buttons added in this pass.
            StartCoroutine(ColliderRefresh());
        }
        else
        {
            canvas.enabled = false;
            buttonCollider.Interactable = false;
        }
    }

    /// <summary>
    /// Waits for the end of the frame, then opens the creation menu for this land and passes -1 to
    /// the city menu update.
    /// </summary>
    public System.Collections.IEnumerator OpenResourceButton()
    {
        yield return new WaitForEndOfFrame();
        KrakenScreenController.Instance.UpdateCreationMenu(landId);
        KrakenScreenController.Instance.UpdateCityMenu(-1);
    }

    /// <summary>
    /// Undoes everything UpdateMenu may have shown and leaves the canvas and collider enabled, so
    /// each branch only needs to turn on its own widgets.
    /// </summary>
    protected void Clean()
    {
        canvas.enabled = true;
        buttonCollider.Interactable = true;
        // Both timer drivers are given null trackers and callbacks before any branch sets them
        // again.
        exploreSpeedupButton.Setup(null, null, null, null, null, null, null);
        upgradeSpeedupButton.Setup(null, null, null, null, null, null, null);
        upgradePrompt.SetActive(false);
        upgradeCostContainer.SetActive(false);
        upgradeSpeedupContainer.SetActive(false);
        exploreStartButton.gameObject.SetActive(false);
        exploreSpeedupButton.gameObject.SetActive(false);
        exploreSpacer.SetActive(false);
        // Button pool is reset before any branch requests buttons.
        buttonPool.Reset();
        upgradeAction = null;
    }
    #endregion

    #region Observers

    /// <summary>
    /// Handles store notifications and the direct call from Setup. A null new value means look up
    /// landId in the store, leaving land null when there is no entry. The menu rebuilds when the
    /// resolved land differs from oldLand or is null, so a notification whose land equals oldLand
    /// causes no rebuild.
    /// </summary>
    private void OnLandUpdate(Land oldLand, Land newLand)
    {
        if (newLand == null)
        {
            // if the new value is null, set it
            // if it's greater than 0, try and get the value
            // if it's less than or equal to 0, set it null too - because we don't have a value for it and as such it is null
            land = LandStore.Instance.lands.TryGetValue(landId, out land) ? land : null;
        }
        else
        {
            // in this case newLand isn't actually null so we just set it
            land = newLand;
        }
        if (oldLand != land || land == null)
        {
            UpdateMenu();
        }
    }

    /// <summary>
    /// Any requirement change rebuilds the whole menu for the current landId.
    /// </summary>
    private void OnRequirementUpdate()
    {
        UpdateMenu();
    }

    #endregion

    #region Button Callbacks
    /// <summary>
    /// Waits for the end of the frame, then asks the collider to refresh so it reflects this
    /// rebuild's buttons.
    /// </summary>
    private System.Collections.IEnumerator ColliderRefresh()
    {
        yield return new WaitForEndOfFrame();
        buttonCollider.RefreshCollider();
    }

    /// <summary>
    /// Plays the free or paid sound using the same cost check as the button style; ExplorationStart
    /// runs in both cases.
    /// </summary>
    public void OnExplorePressed()
    {
        long gold;
        long food;
        long stone;
        long ironium;
        long oil;
        long deadDragonBone;
        if (LandService.GetExploreCosts(landId, out gold, out food, out stone, out ironium, out oil, out deadDragonBone))
        {
            AudioController.Instance.PlayInterfaceCityContextExploreButtonFree();
        }
        else
        {
            AudioController.Instance.PlayInterfaceCityContextExploreButton();
        }
        LandService.ExplorationStart(gameObject, landId);
    }

    /// <summary>
    /// Acts only when the last rebuild found an allowed, affordable upgrade; otherwise the press is
    /// ignored.
    /// </summary>
    public void OnUpgradePromptPressed()
    {
        if (upgradeAction != null)
        {
            AudioController.Instance.PlayInterfaceCityContextGenericButton();
            upgradeAction();
        }
    }

    #endregion
}
