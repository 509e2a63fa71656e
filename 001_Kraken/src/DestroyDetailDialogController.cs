/*
 * Runs the dialog that confirms and tracks the demolition of the building on one land. Setup takes
 * the land id and resets the cached building id and level to -1, so the first update loads
 * everything. OnShow observes that land's entry and runs OnLandUpdate at once with its current
 * value. OnLandUpdate closes all dialogs if the land, its building or its tech tree data is
 * missing, and rebuilds the header, icon and power line when the building or level changes. It
 * then calls UpdateDestruction, which shows either the cost and Destroy button or a running timer
 * with help and speedup actions. OnDestroyPressed only sends the start request; once the land
 * reports a construction, the observation switches the footer to the timer.
 */
using System;
using System.Collections.Generic;
using JALMELIO;
using JALMELIO.Extension;
using JALMELIO.Observation;
using JALMELIO.Utility;
using UnityEngine;
using UnityEngine.UI;

public class DestroyDetailDialogController : KrakenDialogController
{
    ////////////////////////////////////////////////////////////////
    // Inspector Properties
    ////////////////////////////////////////////////////////////////
    [Header("Header Components")]
    public Text header;
    public Image icon;
    public Text description;
    public Text powerText;

    /////////////////////////////////////////////////////////
    /// Footer
    ///////////////////////////////////////////////////////// 
    [Header("Footer Costs")]
    public GameObject costContainer;
    public GameObject resourceCostContainer;
    public GameObject goldCostContainer;
    public Text goldCost;
    public GameObject foodCostContainer;
    public Text foodCost;
    public GameObject timeCostContainer;
    public Text timeCost;

    [Header("Footer Timers")]
    public Text timerText;
    public ProgressBarTimerDriver timerProgress;
  
    [Header("Footer Buttons")]
    public ButtonStyleController destroyButton;
    public Text destroyButtonText;
    public Image destroyButtonCostIcon;
    public ButtonStyleTimerDriver timerButton;

    ////////////////////////////////////////////////////////////////
    // Properties
    ////////////////////////////////////////////////////////////////
    private int landId;
    private int buildingId;
    private int buildingLevel;
    private bool underDestruction;

    private Building building;
    private BuildingStats stats;
    
    ////////////////////////////////////////////////////////////////
    // Lifecycle
    ////////////////////////////////////////////////////////////////
    public override void Setup(params object[] args)
    {
        // With the wrong argument count the error is logged and all fields keep their previous
        // values.
        if (args.Length != 1)
        {
            Logging.LogError("{0}: 1 parameter expected [(int) landId], got {1}", Logging.GetLogPrefix(this), args.Length);
            return;
        }

        // Convert.ToInt32 accepts any convertible numeric value, not just a boxed int.
        this.landId = Convert.ToInt32(args[0]);
        // The -1 values never match real data, so the first OnLandUpdate always looks up the
        // building and its stats.
        this.buildingId = -1;
        this.buildingLevel = -1;
        this.underDestruction = true;
    }

    public override void OnShow()
    {
        LandStore.Instance.lands.ObserveKey(this.landId, this.OnLandUpdate);
        // GetValueOrDefault yields null for an unknown land, which makes OnLandUpdate close the
        // dialogs. oldLand is not used, so null is passed.
        this.OnLandUpdate(null, LandStore.Instance.lands.GetValueOrDefault(this.landId));

        base.OnShow();
    }

    public override void OnHide()
    {
        LandStore.Instance.lands.RemoveObservationOnKey(this.landId, this.OnLandUpdate);

        // Passing nulls detaches the timer button and progress bar from any tracker while the
        // dialog is hidden.
        this.timerButton.Setup(null, null, null, null, null, null, null);
        this.timerProgress.Setup(null, null);

        base.OnHide();
    }

    public override void OnPop()
    {
        // The icon sprite is cleared together with the asset queries this dialog made.
        this.assetStore.ClearQueriedAssets(this);
        this.icon.sprite = null;

        base.OnPop();
    }

    protected void OnLandUpdate(Land oldLand, Land newLand)
    {
        ////////////////////////////////////
        /// Update land data
        ////////////////////////////////////
        if ((newLand == null) || (newLand.userBuilding == null))
        {
            KrakenScreenController.Instance.HideDialogs();
            return;
        }

        ////////////////////////////////////
        /// Update building data
        ////////////////////////////////////
        bool refreshTimer = false;
        // levelRegenUnitId is the key used to look up the building in the tech tree.
        if (this.buildingId != newLand.userBuilding.levelRegenUnitId)
        {
            refreshTimer = true;

            this.buildingId = newLand.userBuilding.levelRegenUnitId;
            // On failure TryGetValue leaves this.building at its default and the dialogs close, so
            // no further step runs with it.
            if (!TechTreeStore.Instance.techTree.buildings.TryGetValue(this.buildingId, out this.building))
            {
                Logging.LogError("{0}: Unknown building id: LandId{1} LevelRegenUnitId:{2}", Logging.GetLogPrefix(this), this.landId, this.buildingId);
                KrakenScreenController.Instance.HideDialogs();
                return;
            }
        }

        // Stats are looked up again when the level changes or the building changed; e.g. the same
        // building going from level 2 to 3 loads the level 3 stats and marks the display for
        // refresh.
        if ((this.buildingLevel != newLand.userBuilding.level) || refreshTimer)
        {
            refreshTimer = true;

            this.buildingLevel = newLand.userBuilding.level;
            if (!this.building.stats.TryGetValue(this.buildingLevel, out this.stats))
            {
                Logging.LogError("{0}: Unknown building level: LandId{1} LevelRegenUnitId:{2} StatsId:{3}", Logging.GetLogPrefix(this), this.landId, this.buildingId, this.buildingLevel);
                KrakenScreenController.Instance.HideDialogs();
                return;
            }
        }

        // The header, icon and power line depend only on building and level, so they are rebuilt
        // only when one of those changed.
        if (refreshTimer)
        {
            this.header.text = string.Format(new LocalizedString("DESTROY {0}"), this.building.name.ToUpper());

            // Earlier asset queries owned by this dialog are dropped before the new sprite is
            // requested.
            this.assetStore.ClearQueriedAssets(this);
            this.assetStore.GetCityBuildingSpriteAsync(this, this.buildingId, this.buildingLevel, delegate(Sprite sprite)
            {
                this.icon.sprite = sprite;
            }, true);

            if (this.stats.attributes.ContainsKey(AttributeKey.BUILDING_POWER_ADDITION.GetDatabaseKey()))
            {
                // The attribute value is truncated to int and shown as a loss, e.g. "-12
                // <attribute name>".
                int pwrAmount = (int)this.stats.attributes[AttributeKey.BUILDING_POWER_ADDITION.GetDatabaseKey()];

                AttributeStringContainer attributeString = AssetStore.Instance.GetAttributeStrings(this);
                AttributeRenderOptions attributeRenderOptions = attributeString.GetAttributeRenderOptions(AttributeKey.BUILDING_POWER_ADDITION);

                this.powerText.text = string.Format(new LocalizedString("-{0} {1}"), KrakenUtility.FormatDecimal(pwrAmount, true, true), attributeRenderOptions.name);
                this.powerText.gameObject.SetActive(true);
            }
            else
            {
                this.powerText.gameObject.SetActive(false);
            }
        }

        ////////////////////////////////////
        /// Update destruction info
        ////////////////////////////////////
        bool newUnderDestroy = (newLand.construction != null) && (newLand.construction.level <= 0);
        // Runs on every update while demolition is in progress, so the timer footer is refreshed
        // each time. Otherwise it runs only when the state flips or the building or level changed,
        // so the idle confirm footer is not rebuilt needlessly.
        if (newUnderDestroy != this.underDestruction || newUnderDestroy || refreshTimer)
        {
            this.underDestruction = newUnderDestroy;
            this.UpdateDestruction(newLand.construction);
        }
    }

    protected void UpdateDestruction(Construction construction)
    {
        // Any non-null construction shows timer mode, including one whose level is above zero.
        if (construction != null)
        {
            this.description.text = string.Format(new LocalizedString("Destroying this {0} is delicate work. It might take us a while..."), this.building.name);

            // The tracker is keyed by this dialog's land id.
            ConstructionTimerTracker tracker = (ConstructionTimerTracker)TimerTrackingController.Instance.GetTracker(TimerType.CONSTRUCTION, this.landId);
            
            // Cost
            this.costContainer.gameObject.SetActive(false);

            // Timer
            this.timerProgress.Setup(tracker, null);
            this.timerText.gameObject.SetActive(true);
            this.timerProgress.gameObject.SetActive(true);

            // Timer Button
            this.timerButton.gameObject.SetActive(true);
            // The timer button is bound to this land's tracker. One action requests help and three
            // others each call ConstructionSpeedup on the same tracker.
            this.timerButton.Setup(tracker,
                null,
                delegate()
                {
                    TimerService.RequestConstructionTimerHelp(this.gameObject, tracker);
                },
                delegate()
                {
                    LandService.ConstructionSpeedup(this.gameObject, tracker);
                },
                delegate()
                {
                    LandService.ConstructionSpeedup(this.gameObject, tracker);
                },
                delegate()
                {
                    LandService.ConstructionSpeedup(this.gameObject, tracker);
                },
                null);

            // Destroy Button
            this.destroyButton.gameObject.SetActive(false);
        }
        else
        {
            // Falls back to a default text when the level's stats have no demolition text.
            this.description.text = (this.stats.destroyText != null) ? this.stats.destroyText : new LocalizedString("Are you sure you want to destroy this magnificent work of art?");

            // Each base cost goes through AttributeStore under CONSTRUCTION_COST before it is
            // shown.
            int costRes1 = (int)AttributeStore.Instance.Query(AttributeType.CONSTRUCTION_COST, this.stats.destroyCostRes1);
            int costRes2 = (int)AttributeStore.Instance.Query(AttributeType.CONSTRUCTION_COST, this.stats.destroyCostRes2);
            int costRes3 = (int)AttributeStore.Instance.Query(AttributeType.CONSTRUCTION_COST, this.stats.destroyCostRes3);

            // When the first two costs are both positive, both appear in the resource container
            // and the button simply reads "Destroy".
            if (costRes1 > 0 && costRes2 > 0)
            {
                // Cost
                this.resourceCostContainer.SetActive(true);
                this.goldCostContainer.SetActive(costRes1 > 0);
                this.goldCost.text = KrakenUtility.FormatDecimal(costRes1);
                this.foodCostContainer.SetActive(costRes2 > 0);
                this.foodCost.text = KrakenUtility.FormatDecimal(costRes2);

                // Destroy Button
                this.destroyButtonText.text = new LocalizedString("Destroy");
                this.destroyButtonCostIcon.gameObject.SetActive(false);
            }
            else
            {
                // Otherwise the button itself carries the cost. The icon comes from
                // GetResourceTypeFromCost over all three costs, while the amount is the larger of
                // the first two; e.g. costs 0 and 500 show 500.
                this.resourceCostContainer.SetActive(false);

                ResourceType resourceType = Resource.GetResourceTypeFromCost(costRes1, costRes2, costRes3);
                this.destroyButtonCostIcon.sprite = AssetStore.Instance.GetRewardBtnAsset(this, Reward.Type.RESOURCE, (int)resourceType);
                int cost = Mathf.Max(costRes1, costRes2);
                this.destroyButtonText.text = KrakenUtility.FormatDecimal(cost, true, true);
                this.destroyButtonCostIcon.gameObject.SetActive(true);
            }

            // Seconds after the CONSTRUCTION_TIMER query; a zero time hides the time cost
            // entirely.
            int time = (int)AttributeStore.Instance.Query(AttributeType.CONSTRUCTION_TIMER, this.stats.destroyTime);

            // Cost
            this.costContainer.SetActive(true);
            this.timeCostContainer.gameObject.SetActive(time > 0);
            this.timeCost.text = string.Format("{0}", KrakenUtility.FormatAbbreviatedTimeSpan(TimeSpan.FromSeconds(time), true, 0));

            // Timer
            this.timerButton.Setup(null, null, null, null, null, null, null);
            this.timerButton.gameObject.SetActive(false);

            // Destroy Button
            this.destroyButton.gameObject.SetActive(true);

            // Timer
            this.timerProgress.Setup(null, null);
            this.timerText.gameObject.SetActive(false);
            this.timerProgress.gameObject.SetActive(false);
        }
    }

    ////////////////////////////////////////////////////////////////
    // Actions
    ////////////////////////////////////////////////////////////////
    public void OnDestroyPressed()
    {
        // Only sends the request; the dialog changes once the land store reports the construction
        // through OnLandUpdate.
        LandService.DestructionStart(this.gameObject, this.landId);
    }
}
