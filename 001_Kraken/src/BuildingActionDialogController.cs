/*
 * Shows a dialog for the building on one land plot. It has a header, a 3D preview, an attribute
 * comparison, prerequisites and costs, and either a build/upgrade button or a construction timer.
 * Setup stores the land id and an optional override building id, then resets the cached ids.
 * OnShow subscribes to requirement and land changes and runs OnLandUpdate once with the current
 * land. OnLandUpdate picks the building definition, one of three states (under construction, not
 * owned, owned) and the matching stats, then calls PopulateView to rebuild the UI.
 * OnUpgradeConfirmed acts on the prereqsMet and canAfford values that the last population left
 * behind.
 */
using UnityEngine;
using UnityEngine.UI;
using JALMELIO.Observation;
using JALMELIO.Extension;
using JALMELIO.Utility;
using TMPro;
using System.Collections.Generic;
using JALMELIO.UI;
using System;

public class BuildingActionDialogController : KrakenDialogController
{
    [Header("Header Components")]
    public TextMeshProUGUI header;
    public TextMeshProUGUI subheader;
    public TextMeshProUGUI description;

    [Header("3D Building")]
    public RectTransform clipRectTransform;
    public Transform buildingPerspectiveTarget;
    /// <summary>
    /// Bounds height (the z extent) that OnBuildingPrefabLoaded measures the loaded preview
    /// against.
    /// </summary>
    public float expectedHeight = 0.75f;
    /// <summary>
    /// World-space downward shift per unit of clamped preview height above expectedHeight.
    /// </summary>
    public float heightOffset = 0.2f;
    /// <summary>
    /// Blends between no rescaling (0) and full inverse-height scaling (1) in
    /// OnBuildingPrefabLoaded.
    /// </summary>
    public float scaleRatio = 0.75f;
    public Transform buildingLocation;

    [Header("Details Components")]
    public GameObject detailsList;
    public ScrollRect detailsScrollRect;
    public Scrollbar detailsScrollBar;
    public TextMeshProUGUI upgradeHeader;
    public AttributeDisplay attributeDisplay;

    public GameObject prerequisiteHeader;
    public PrerequisiteDisplayRoot prerequisiteDisplay;
    public ResourceCostDisplay resourceCostDisplay;

    [Header("Footer Buttons")]
    public GameObject upgradeContainer;
    public GameObject timeCostContainer;
    public TextMeshProUGUI upgradeTimeText;
    public ButtonStyleController upgradeButton;
    public TextMeshProUGUI upgradeLabel;

    [Header("Footer Timers")]
    public GameObject timerContainer;
    public ImageTimerDriver timerImage;
    public ProgressBarTimerDriver timerProgress;
    public ButtonStyleTimerDriver timerButton;

    /// <summary>
    /// Set in Setup. It is the key for the land observation, the constructability checks and the
    /// construction timer lookup.
    /// </summary>
    private int landId;
    private BuildingState currentState;

    /// <summary>
    /// Cached tech-tree id. The value -1 makes the next OnLandUpdate look up the building
    /// definition again.
    /// </summary>
    private int buildingId;
    /// <summary>
    /// When set, OnLandUpdate treats the land as not owned and offers to build this building.
    /// SetupUpgrade also skips the level requirement in that case.
    /// </summary>
    private int? overrideBuildingId;
    private int buildingLevel;
    /// <summary>
    /// The value -2 is a reset marker that matches no real construction level.
    /// </summary>
    private int constructionLevel;

    private Building building;
    private BuildingStats buildingStats;
    private BuildingStats constructionStats;
    private BuildingController buildingController;
    /// <summary>
    /// Taken from the building's constructability in the not-owned and owned branches of
    /// PopulateView. OnUpgradeConfirmed and setUpgradeButtonText read it.
    /// </summary>
    private bool canAfford;
    private ResourceType failedResourceType;

    /// <summary>
    /// Written by SetupUpgrade. The value false always comes from a non-null
    /// constructionPrerequisites, because a null set counts as met.
    /// </summary>
    private bool prereqsMet;
    /// <summary>
    /// The merged prerequisites for the offered build or upgrade. OnUpgradeConfirmed reads its
    /// failureMessage when prerequisites are missing.
    /// </summary>
    private PrerequisiteSet constructionPrerequisites;
    public Color requirementNotMeetOutLineColor;
    public Color requirementMetTextColor;
    public Color requirementNotMetTextColor;
    public GameObject requirementsHeaderTextContainer;
    public TextMeshProUGUI requirementsHeaderText;

    /// <summary>
    /// Passed to prerequisiteDisplay.Populate. Given a requirement id, it returns an action that
    /// closes the dialogs and focuses the land that can satisfy that requirement. It returns null
    /// for unknown ids, for non-building requirement types, and when no land with a positive id is
    /// found.
    /// </summary>
    PrerequisiteDisplayRoot.PrerequisiteHotlink RequirementHotlinkDelegate(int id)
    {
        TechTreeDictionary<int, Requirement> requirements = TechTreeStore.Instance.techTree.requirements;
        Dictionary<int, Building> buildingsByLevelRequirementId = TechTreeStore.Instance.BuildingsByLevelRequirementId;
        Dictionary<int, Building> buildingsByCountRequirementId = TechTreeStore.Instance.BuildingsByCountRequirementId;
        // This local shadows the landId field. -1 means no target land was found.
        int landId = -1;

        Requirement req;
        if (!requirements.TryGetValue(id, out req))
        {
            Debug.LogError(string.Format("Requirement not found with ID {0}", id));
            return null;
        }
        switch (req.type)
        {
            case RequirementType.BUILDING:
                Building b;
                // The level-requirement map is checked before the count-requirement map.
                // GetTargetLandId gets true for a level requirement and false for a count
                // requirement.
                if(buildingsByLevelRequirementId.TryGetValue(req.id, out b)) {
                    landId = LandService.GetTargetLandId(b, true);
                }
                else if (buildingsByCountRequirementId.TryGetValue(req.id, out b))
                {
                    landId = LandService.GetTargetLandId(b, false);
                }
                break;
            default:
                Debug.LogError(string.Format("Requirement lookup not supported for requirement tyoe {0}", req.type));
                break;
        }

        // A land id of zero or below produces no hotlink, so the prerequisite row gets null.
        if(landId > 0)
        {
            // The lambda captures the local landId, not the dialog's own field.
            return () =>
            {
                KrakenScreenController.Instance.HideDialogs();
                CityLayoutController.Instance.OnLandClicked(landId, true);
            };
        }
        return null;
    }

    /// <summary>
    /// Fills the attribute comparison and the upgrade section. A non-null nextStats gets a header,
    /// a build time, prerequisites and costs. A null nextStats is shown as max level. PopulateView
    /// calls it with (null, level-1 stats) for a not-owned land and (current, next) for an owned
    /// one.
    /// </summary>
    public void SetupUpgrade(Building building, int level, BuildingStats currentStats, BuildingStats nextStats) {
        attributeDisplay.Clean();
        prerequisiteDisplay.Clean();

        // Figure out unique attribute list
        HashSet<string> attributeKeys = new HashSet<string>();
        // The keys from both sides are unioned so that an attribute present on only one level
        // still gets a row. For example, current {A, B} and next {B, C} produce rows A, B and C.
        // Null stats add no keys.
        if (currentStats != null && currentStats.attributes != null) {
            attributeKeys.UnionWith(currentStats.attributes.Keys);
        }
        if (nextStats != null && nextStats.attributes != null) {
            attributeKeys.UnionWith(nextStats.attributes.Keys);
        }
        var currentAttributes = LandStore.Instance.GetAttributesFromBuildingStats(currentStats, attributeKeys);
        var nextAttributes = LandStore.Instance.GetAttributesFromBuildingStats(nextStats, attributeKeys);

        // A null nextStats means there is no level above the current one, which is the max-level
        // branch below.
        if (nextStats != null) {
            attributeDisplay.SetStyle(AttributeDisplay.DisplayStyle.UPGRADE);
            attributeDisplay.DisplayAttributes(currentAttributes, nextAttributes, new List<string>(attributeKeys));

            // For an owned building at level 3 the header reads "Upgrade To Level 4?". At level 0
            // it reads "Rebuild" if the building defines stats for key 0, otherwise "Build".
            if (level > 0) {
                upgradeHeader.text = string.Format(new LocalizedString("Upgrade To Level {0}?"), level+1);
            } else {
                string rebuildMessageFormat = building.stats.ContainsKey(0) ? new LocalizedString("Rebuild {0}?") : new LocalizedString("Build {0}?");
                upgradeHeader.text = string.Format(rebuildMessageFormat, nextStats.name);
            }

            // The base build time goes through the attribute store under CONSTRUCTION_TIMER so
            // that modifiers apply. It is then floored to whole seconds before formatting, so 90.7
            // is shown as 90 seconds.
            float buildTime = AttributeStore.Instance.Query(AttributeType.CONSTRUCTION_TIMER, nextStats.buildTime, AttributeContext.NONE, AttributeTarget.GENERAL, AttributeModifier.ALL, null);
            prerequisiteHeader.gameObject.SetActive(true);
            buildTime = Mathf.Floor(buildTime);
            upgradeTimeText.text = KrakenUtility.FormatAbbreviatedTimeSpan(TimeSpan.FromSeconds(buildTime));

            // Setup up attributes and prerequisites
            if (prerequisiteDisplay != null)
            {
                // Reset before merging so that prerequisites from an earlier population never
                // carry over. The merge starts from null.
                constructionPrerequisites = null;
                // Without an override, the level requirement entry for level+1 is added, for
                // example entry 4 when upgrading from level 3.
                if (overrideBuildingId == null)
                {
                    Requirement req = null;
                    if (TechTreeStore.Instance.techTree.requirements.TryGetValue(nextStats.levelRequirementId, out req)) {
                        RequirementLevel reqLevel = null;
                        if(req.levels.TryGetValue(level+1, out reqLevel)) {
                            if(reqLevel.prerequisites != null) {
                                constructionPrerequisites = PrerequisiteSet.Merge(constructionPrerequisites,reqLevel.prerequisites);
                            }
                        }
                    }
                }
                // A level-0 build also adds the count requirement. The user's current count comes
                // from RequirementStore, or 0 if there is no entry. The entry for count+1 is used,
                // so a user who owns 2 gets the prerequisites of entry 3.
                if (level == 0)
                {
                    Requirement req = null;
                    if (TechTreeStore.Instance.techTree.requirements.TryGetValue(nextStats.countRequirementId, out req))
                    {
                        int count = 0;
                        UserRequirement ur = null;
                        if(Singleton<RequirementStore>.Instance.userRequirements.TryGetValue(req.id, out ur) && ur != null) {
                            count = ur.level;
                        }
                        RequirementLevel reqLevel = null;
                        if (req.levels.TryGetValue(count+1, out reqLevel))
                        {
                            if (reqLevel.prerequisites != null)
                            {
                                constructionPrerequisites = PrerequisiteSet.Merge(constructionPrerequisites, reqLevel.prerequisites);
                            }
                        }
                    }
                }

                resourceCostDisplay.DisplayAttributes(nextStats.costRes1, nextStats.costRes2, nextStats.costRes3, nextStats.costRes4);
                prerequisiteDisplay.Populate(constructionPrerequisites, null, RequirementHotlinkDelegate);

                // canAfford is set by PopulateView before this call, so the header colour reflects
                // both affordability and prerequisites.
                prereqsMet = (constructionPrerequisites == null || constructionPrerequisites.AreMet());
                requirementsHeaderText.color = prereqsMet && canAfford ? requirementMetTextColor : requirementNotMetTextColor;
            }
        } else {
            // The max-level branch hides the prerequisite area and replaces the header with the
            // current stats name. It reads currentStats.name, so currentStats must be non-null
            // here.
            upgradeHeader.text = new LocalizedString("At Max Level");
            attributeDisplay.SetStyle(AttributeDisplay.DisplayStyle.MAXED);
            attributeDisplay.DisplayAttributes(currentAttributes, nextAttributes, new List<string>(attributeKeys));

            // Hide all viewports
            prerequisiteHeader.gameObject.SetActive(false);
            header.text = currentStats.name;
        }
    }

    /// <summary>
    /// Expects a land id at index 0 and an optional override building id at index 2. The argument
    /// at index 1 is not read here. Convert.ToInt32 accepts any boxed numeric or numeric string.
    /// </summary>
    public override void Setup(params object[] args)
    {
        if (args.Length < 1 || args.Length > 3)
        {
            Logging.LogError("{0}: 1-2 parameter(s) expected [(int) landId, (bool) showUpgradeTray, (int) overrideBuildingId], got {1}", Logging.GetLogPrefix(this), args.Length);
            return;
        }
        this.landId = Convert.ToInt32(args[0]);
        // Only a three-argument call sets the override. Any shorter call clears an override left
        // over from a previous use of the dialog.
        if(args.Length == 3)
        {
            this.overrideBuildingId = Convert.ToInt32(args[2]);
        }
        else
        {
            this.overrideBuildingId = null;
        }

        // These marker values match no real id or level, so the first OnLandUpdate after Setup
        // always resolves the building definition.
        buildingId = -1;
        buildingLevel = -1;
        constructionLevel = -2;

        prereqsMet = true;
        canAfford = true;
    }

    /// <summary>
    /// The subscriptions are made before the direct OnLandUpdate call, so later changes also
    /// refresh the view. The scroll position is reset to 0. If the land is missing, the null passed
    /// in makes OnLandUpdate close the dialog.
    /// </summary>
    public override void OnShow() {
        RequirementStore.Instance.userRequirements.Observe(OnRequirementsUpdate);
        LandStore.Instance.lands.ObserveKey(landId, OnLandUpdate);
        detailsScrollRect.verticalNormalizedPosition = 0f;
        OnLandUpdate(null, LandStore.Instance.lands.GetValueOrDefault(landId));
        base.OnShow();
    }

    /// <summary>
    /// Mirrors OnShow. Removing the observations stops updates while hidden, and Setup(null)
    /// detaches the three timer drivers from the construction tracker.
    /// </summary>
    public override void OnHide() {
        RequirementStore.Instance.userRequirements.RemoveObservation(OnRequirementsUpdate);
        LandStore.Instance.lands.RemoveObservationOnKey(landId, OnLandUpdate);
        timerButton.Setup(null);
        timerImage.Setup(null);
        timerProgress.Setup(null);
        // Destroys the preview and releases the assets before the cached ids are reset.
        Clean();

        //Negative out the stats (they are don't correspond to a landId)
        buildingId = -1;
        buildingLevel = -1;
        constructionLevel = -2;

        //Reset values
        canAfford = true;
        prereqsMet = true;

        base.OnHide();
    }

    /// <summary>
    /// Popping also destroys the preview and clears the displays.
    /// </summary>
    public override void OnPop() {
        Clean();
        base.OnPop();
    }

    /// <summary>
    /// Destroys the preview instance and undoes what the owned max-level path changes: it shows the
    /// time-cost container and makes the button actionable again. It also clears the three displays
    /// and releases the assets queried under this dialog. PopulateView calls it on every pass, so
    /// each pass starts from this baseline.
    /// </summary>
    public void Clean() {
        if (buildingController != null) {
            Destroy(buildingController.gameObject);
            buildingController = null;
        }
        timeCostContainer.SetActive(true);

        upgradeButton.Actionable = true;

        attributeDisplay.Clean();
        prerequisiteDisplay.Clean();
        resourceCostDisplay.Clean();

        assetStore.ClearQueriedAssets(this);
    }

    /// <summary>
    /// Any change to user requirements re-renders from the cached state and stats without reading
    /// the land again.
    /// </summary>
    protected void OnRequirementsUpdate() {
        PopulateView();
    }

    /// <summary>
    /// Works out the building id, the display state and the stats from the land record. It closes
    /// the dialog when the land, the building definition or a valid level is missing. It then hands
    /// off to PopulateView.
    /// </summary>
    protected void OnLandUpdate(Land oldLand, Land newLand) {
        // Attempt1 to retrieve buildingId, on fail --message-- and return to CityPanel
        if ((newLand == null) || //HARD FAIL -- we didn't get /any/ land
            (overrideBuildingId == null && //SOFT FAIL -- overrideBuildIdNotSet
             newLand.userBuilding == null &&  //AND we don't have userBuilding on land
             newLand.construction == null)) {  //AND we don't have construction on land
            Logging.LogWarning("{0}: No building on Land: LandId:{1}", Logging.GetLogPrefix(this), landId);
            KrakenScreenController.Instance.HideDialog<BuildingActionDialogController>();
            return;
        }

        // Compare ownership levels to deduce building client state
        int newBuildingId;
        // An override id takes precedence. Otherwise the user building's id is used, falling back
        // to the construction's id.
        if(overrideBuildingId != null) {
            newBuildingId = overrideBuildingId.Value;
        } else {
            newBuildingId = (newLand.userBuilding != null) ?
                newLand.userBuilding.levelRegenUnitId : newLand.construction.levelRegenUnitId;
        }
        // The tech tree is looked up only when the id changes. Otherwise the cached building field
        // is reused.
        if (newBuildingId != buildingId) {
            buildingId = newBuildingId;
            if (!TechTreeStore.Instance.techTree.buildings.TryGetValue(buildingId, out building)) {
                Logging.LogError("{0}: Unknown building id: LandId{1} LevelRegenUnitId:{2}", Logging.GetLogPrefix(this), landId, buildingId);
                KrakenScreenController.Instance.HideDialog<BuildingActionDialogController>();
                return;
            }
        }
        // Construction takes priority over a user building on the same land. Construction stats
        // come from the level being built, and building stats from the level below it, when that
        // level is above 1.
        if (newLand.construction != null) {
            currentState = BuildingState.UNDERCONSTRUCTION;
            // Verify it exists
            if(!building.stats.TryGetValue(newLand.construction.level, out constructionStats)) {
                Logging.LogError("Failed to grab constructionStats in underconstruction case for: LandId:{1}, buildingId:{2}, constructionLevel:{3}", Logging.GetLogPrefix(this), landId, buildingId, constructionLevel);
            }

            // BUT it might reference message for the upgrade that is currently underway, so let's assume that
            // Also, don't get buildingStats until we verify it exists
            buildingLevel = constructionLevel-1;

            // So now update our constructionLevel
            constructionLevel = newLand.construction.level;

            // If we're not building the first level, get building stats
            if (constructionLevel > 1 && !building.stats.TryGetValue(constructionLevel - 1, out buildingStats)) {
                Logging.LogError("Failed to grab buildingStats in underconstruction case for: LandId:{1}, buildingId:{2}, buildingStatsLevelKey:{3}", Logging.GetLogPrefix(this), landId, buildingId, constructionLevel-1);
            }
        } else {
            // An override, or a user building at level 0, is shown as a build of level 1. The
            // level 1 stats become the target and buildingLevel becomes 0.
            if (overrideBuildingId != null || newLand.userBuilding.level == 0) {
                currentState = BuildingState.NOTOWNED;
                if (!building.stats.TryGetValue(1, out buildingStats)) {
                    Logging.LogError("Failed to grab buildingStats in notowned case for: LandId:{1}, buildingId:{2}, buildingLevel:{3}", Logging.GetLogPrefix(this), landId, buildingId, 1);
                }
                buildingLevel = 0;
            } else {
                buildingLevel = newLand.userBuilding.level;
                // The level is checked against the number of stats entries. With 10 entries, level
                // 11 closes the dialog.
                if (buildingLevel > building.stats.Count) {
                    Logging.LogError("{0}: Building above max level: LandId{1} LevelRegenUnitId:{2} StatsId:{3}", Logging.GetLogPrefix(this), landId, buildingId, buildingLevel);
                    KrakenScreenController.Instance.HideDialog<BuildingActionDialogController>();
                    return;
                }
                currentState = BuildingState.OWNED;
                if (!building.stats.TryGetValue(newLand.userBuilding.level, out buildingStats)) {
                    Logging.LogError("Failed to grab buildingStats in owned case for: LandId:{1}, buildingId:{2}, buildingLevel:{3}", Logging.GetLogPrefix(this), landId, buildingId, newLand.userBuilding.level);
                }
                // If there are no stats for the next level, constructionStats stays null.
                // SetupUpgrade then shows the max-level layout.
                if (!building.stats.TryGetValue(newLand.userBuilding.level+1, out constructionStats)) {
                    constructionStats = null;
                    Logging.Log("Failed to grab constructionStats in owned case for: LandId:{1}, buildingId:{2}, constructionLevel:{3} building likely max level.", Logging.GetLogPrefix(this), landId, buildingId, newLand.userBuilding.level + 1);
                }
            }
        }

        PopulateView();
    }

    /// <summary>
    /// Replaces the current preview with an instance of the loaded prefab, parented under
    /// buildingLocation. A null result leaves the current preview in place.
    /// </summary>
    public void OnBuildingPrefabLoaded(GameObject loadedBuilding)
    {
        if (loadedBuilding != null)
        {
            // Destroy existing preview
            if (buildingController != null)
            {
                Destroy(buildingController.gameObject);
                buildingController = null;
            }
            
            // Create and attach new preview
            buildingController = Instantiate(loadedBuilding).GetComponent<BuildingController>();
            Bounds? buildingBounds = buildingController.SetupForUI(buildingPerspectiveTarget.position);

            // Get building positioned /into/ window
            Transform buildingTransform = buildingController.transform;
            buildingTransform.SetParent(buildingLocation, false);
            buildingTransform.SetToIndentity();

            if(buildingBounds.HasValue) {
                // modify scale based on the bounds!
                float relativeHeight = Mathf.Clamp(buildingBounds.Value.size.z, 0.7f * expectedHeight, 1.5f * expectedHeight);
                buildingTransform.localScale = buildingTransform.localScale * (1.0f - scaleRatio + (scaleRatio / relativeHeight));
                buildingTransform.position = buildingTransform.position - Vector3.up * heightOffset * (relativeHeight - expectedHeight);
            }
        }
    }

    /// <summary>
    /// Rebuilds the whole dialog for currentState. Under construction it shows a timer. Not owned
    /// and owned show the upgrade footer, go through SetupUpgrade and refresh canAfford and
    /// failedResourceType first. The final label colour is applied at the end.
    /// </summary>
    protected void PopulateView() {
        header.text = buildingStats != null ? buildingStats.name : building.name;

        // Only show difference when upgrading
        attributeDisplay.displayDifference = true;
        // The requirements header is shown only in the states that offer a build or upgrade
        // action.
        requirementsHeaderTextContainer.SetActive(currentState == BuildingState.OWNED || currentState == BuildingState.NOTOWNED);
        // Runs after the header text is set but before any branch fills in the displays or
        // requests a preview.
        Clean();
        if (currentState == BuildingState.UNDERCONSTRUCTION) {
            BuildingConstructability buildingConstructability = building.GetConstructability(landId, constructionLevel);

            // Construction at level 1 is a brand-new building, so the header shows the
            // construction stats name with "NEW".
            if (constructionLevel == 1) {
                header.text = string.Format(new LocalizedString("NEW {0}"), constructionStats.name);
            }

            // The preview shows the level being built, not the current one.
            assetStore.GetCityBuildingPrefabAsync(this, buildingId, constructionLevel, OnBuildingPrefabLoaded, true);
            subheader.text = string.Format(new LocalizedString("{0}/{1} Built"), buildingConstructability.currentBuiltCount, buildingConstructability.maxBuiltCount);
            upgradeHeader.text = string.Format((constructionLevel > 1) ? new LocalizedString("Upgrading to level {0}!") : new LocalizedString("Building level {0}!"), constructionLevel);
            description.text = constructionStats.upgradeText != null ? constructionStats.upgradeText : new LocalizedString("Building is currently under construction.");

            // Show the difference from the current building to the building being upgraded
            attributeDisplay.SetStyle(AttributeDisplay.DisplayStyle.UPGRADE);

            // The tracker for this land is cast directly, so a tracker of any other type would
            // throw an InvalidCastException here.
            ConstructionTimerTracker timer = (ConstructionTimerTracker)TimerTrackingController.Instance.GetTracker(TimerType.CONSTRUCTION, landId);
            upgradeContainer.SetActive(false);
            timerContainer.SetActive(true);
            timerProgress.Setup(timer);
            timerImage.Setup (timer);

            Land land;
            if (!LandStore.Instance.lands.TryGetValue(landId, out land)) {
                Logging.LogError("unable to map landId to Land!");
            }
            // The actions passed are: a help request, an inventory speedup link, and two identical
            // speedup requests. Both speedup requests close the dialog when their completion
            // callback runs.
            timerButton.Setup(timer,
                              null,
                              () => { TimerService.RequestConstructionTimerHelp(gameObject, timer); },
                              () => { InventoryService.ConstructionSpeedupLink(timer); },
                              () => { LandService.ConstructionSpeedup(gameObject, timer,
                                                                  () => { KrakenScreenController.Instance.HideDialog<BuildingActionDialogController>(); });},
                              () => { LandService.ConstructionSpeedup(gameObject, timer,
                                                                  () => { KrakenScreenController.Instance.HideDialog<BuildingActionDialogController>(); });},
                              null,
                              true);

            // The previous level's attributes are compared only for an upgrade (level above 1). A
            // new building is compared against nothing.
            attributeDisplay.DisplayAttributes((constructionLevel > 1) ? buildingStats.attributes : null, (constructionStats != null) ? constructionStats.attributes : null, null);

        } else if (currentState == BuildingState.NOTOWNED) {
            // A not-owned land checks whether level 1 can be built. canAfford is updated before
            // SetupUpgrade uses it for the header colour.
            BuildingConstructability buildingConstructability = building.GetConstructability(landId, 1);
            canAfford = buildingConstructability.canAfford;
            failedResourceType = buildingConstructability.failedResourceType;
            assetStore.GetCityBuildingPrefabAsync(this, buildingId, 1, OnBuildingPrefabLoaded, true);

            subheader.text = string.Format(new LocalizedString("{0}/{1} Built"), buildingConstructability.currentBuiltCount, buildingConstructability.maxBuiltCount);
            description.text = buildingStats.descriptionText != null ? buildingStats.descriptionText : building.description;

            SetupUpgrade(building, buildingLevel, null, buildingStats);

            upgradeContainer.SetActive(true);
            // The label reads BUILD when an override building is offered, and REBUILD for a
            // level-0 user building.
            upgradeLabel.text = overrideBuildingId != null ? (new LocalizedString("BUILD")) : (new LocalizedString("REBUILD"));
            timerProgress.Setup(null);
            timerImage.Setup(null);
            timerButton.Setup(null);
            timerContainer.SetActive(false);
        } else {
            // An owned building checks the next level. The preview shows the current level.
            BuildingConstructability buildingConstructability = building.GetConstructability(landId, buildingLevel + 1);
            canAfford = buildingConstructability.canAfford;
            failedResourceType = buildingConstructability.failedResourceType;
            assetStore.GetCityBuildingPrefabAsync(this, buildingId, buildingLevel, OnBuildingPrefabLoaded, true);

            subheader.text = string.Format(new LocalizedString("{0}/{1} Built"), buildingConstructability.currentBuiltCount, buildingConstructability.maxBuiltCount);
            description.text = buildingStats.descriptionText != null ? buildingStats.descriptionText : building.description;

            SetupUpgrade(building, buildingLevel, buildingStats, constructionStats);

            // At max level the button becomes unactionable, and pressing it shows
            // OnUpgradeUnactionable instead. Clean restores the button on the next pass.
            if (buildingConstructability.atMaxLevel) {
                upgradeLabel.color = Color.white;
                timeCostContainer.SetActive(false);
                upgradeButton.Actionable = false;
                upgradeButton.SetUnactionableAction(OnUpgradeUnactionable);
            }

            upgradeContainer.SetActive(true);
            upgradeLabel.text = (new LocalizedString("UPGRADE"));
            timerProgress.Setup(null);
            timerImage.Setup(null);
            timerButton.Setup(null);
            timerContainer.SetActive(false);
        }
        // Runs in every state. Under construction, prereqsMet and canAfford keep their last values
        // or the defaults from Setup.
        setUpgradeButtonText();
    }

    private bool RefreshRequirements()
    {
        return true;
    }

    /// <summary>
    /// Shows an alert that includes a preview of the building's current level.
    /// </summary>
    public void OnUpgradeUnactionable()
    {
        KrakenScreenController.Instance.ShowAlertModalAsyncWithPrefab(buildingLevel > 0 ? new LocalizedString("Cannot Upgrade") : new LocalizedString("Cannot Rebuild"), new LocalizedString("Building is at max level!"),
        (object caller, System.Action<GameObject> OnPrefabUpdate) =>
        {
            AssetStore.Instance.GetCityBuildingPrefabAsync(caller, building.id, buildingLevel, OnPrefabUpdate, true);
        });
    }

    /// <summary>
    /// Prerequisites are checked first, then affordability. Without an override, the land is
    /// upgraded and the dialog closes on the service callback. With an override, construction of
    /// that building starts on the land. When the user can't afford it, the resource link opens for
    /// failedResourceType.
    /// </summary>
    public void OnUpgradeConfirmed()
    {
        if (prereqsMet)
        {
            if (canAfford)
            {
                if (overrideBuildingId == null)
                {
                    LandService.ConstructionUpgrade(gameObject, landId, () => { KrakenScreenController.Instance.HideDialog<BuildingActionDialogController>(); });
                }else {
                    LandService.ConstructionStart(gameObject, landId, overrideBuildingId.Value);
                }
            } else
            {
                InventoryService.ResourceTokenLink(failedResourceType, 0, 0, 0);
            }

        }else
        {
            // This branch is reached only with a non-null constructionPrerequisites, since a null
            // set counts as met. The alert preview shows the next level.
            KrakenScreenController.Instance.ShowAlertModalAsyncWithPrefab(buildingLevel > 0 ? new LocalizedString("Cannot Build") : new LocalizedString("Cannot Rebuild"),
                string.Format(new LocalizedString("Missing Prerequisite:\n   {0}"), constructionPrerequisites.failureMessage),
                (object caller, System.Action<GameObject> OnPrefabUpdate) =>
                {
                    AssetStore.Instance.GetCityBuildingPrefabAsync(caller, building.id, buildingLevel+1, OnPrefabUpdate, true);
                });
        }
        
    }

    /// <summary>
    /// The label uses the shared resourceNotMet colour and an underlay outline when either check
    /// fails, and white otherwise.
    /// </summary>
    private void setUpgradeButtonText()
    {
        if(!prereqsMet || !canAfford)
        {
            upgradeLabel.color = SingletonBehaviour<AssetContainerController>.Instance.colorAsset.resourceNotMet;
            upgradeLabel.fontMaterial.SetColor("_UnderlayColor", requirementNotMeetOutLineColor);
        } else
        {
            upgradeLabel.color = Color.white;
        }
    }
}
