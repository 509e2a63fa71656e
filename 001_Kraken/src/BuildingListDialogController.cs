/*
 * Shows the list of buildings that can be built on one land and keeps it current while the dialog
 * is visible. Setup stores the land id. OnShow subscribes to the land and requirement stores and
 * rebuilds the list; on the first showing it also opens a construction speedup link if some land
 * is under construction. RefreshContent rebuilds the list from pooled rows and dividers, placing
 * buildable rows first and locked or maxed rows after them, then waits one frame to decide whether
 * the list should scroll. Store changes rebuild the list, or close the dialog once the land is
 * gone or has a building; OnHide unsubscribes, and OnPop returns every pooled object.
 */
using JALMELIO;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class BuildingListDialogController : KrakenDialogController
{
    ////////////////////////////////////////////////////////////////
    // Inspector Objects
    ////////////////////////////////////////////////////////////////
    [Header("3D Settings")]
    public Transform perspectiveTarget;
    public Color ambientLight = Color.white;
    public RectTransform clipRectTransform;

    [Header("Object Pools")]
    public ObjectPool itemPool;
    public ObjectPool dividerPool;

    [Header("List Objects")]
    public RectTransform scrollView;
    public RectTransform listView;
    public Scrollbar scrollBar;

    ////////////////////////////////////////////////////////////////
    // Properties
    ////////////////////////////////////////////////////////////////
    public int buildingLandId { get; private set; }

    /// <summary>
    /// Set after the first OnShow, so later showings keep the scroll position and do not reopen the
    /// speedup link.
    /// </summary>
    private bool firstTimeDisplayFlag = false;

    ////////////////////////////////////////////////////////////////
    // Lifecycle
    ////////////////////////////////////////////////////////////////
    public override void Setup(params object[] args)
    {
        // args[0] must be a boxed int: an empty array or any other type throws here.
        this.buildingLandId = (int)args[0];
    }

    /// <summary>
    /// Looks for whichever land is currently under construction, which need not be this dialog's
    /// land. If there is one, it opens the speedup link for that land's construction timer and
    /// hides the back button of the dialog then on top of the screen stack.
    /// </summary>
    private void ShowSpeedUpInventoryDialogIfNeed()
    {
        Land unfinishedConstructionLand;
        int unfinishedConstructionLandId;

        LandStore.Instance.GetConstructionLand(out unfinishedConstructionLand, out unfinishedConstructionLandId);

        if (unfinishedConstructionLand != null)
        {
            ConstructionTimerTracker tracker = (ConstructionTimerTracker)TimerTrackingController.Instance.GetTracker(TimerType.CONSTRUCTION, unfinishedConstructionLandId);
            InventoryService.ConstructionSpeedupLink(tracker);

            KrakenDialogController buildingListDialogController = (KrakenDialogController)KrakenScreenController.Instance.TopDialog;
            buildingListDialogController.dialogBackButton.SetActive(false);
        }
        
    }

    public override void OnShow()
    {
        // Both observations are removed again in OnHide, so store-driven refreshes only happen
        // while the dialog is shown.
        LandStore.Instance.lands.Observe(this.OnMapUpdate);
        RequirementStore.Instance.userRequirements.Observe(this.OnRequirementsUpdate);

        // The first showing resets the scroll to the top; later showings keep the user's position.
        if (firstTimeDisplayFlag == false)
        {
            this.RefreshContent(true);
            ShowSpeedUpInventoryDialogIfNeed();
            firstTimeDisplayFlag = true;
        } else {
            this.RefreshContent(false);
        }
        
        
        KrakenScreenController.Instance.toastOverlay.DismissCategory(ToastType.ConstructionComplete);
        base.OnShow();
       
    }

    public override void OnHide()
    {
        LandStore.Instance.lands.RemoveObservation(this.OnMapUpdate);
        RequirementStore.Instance.userRequirements.RemoveObservation(this.OnRequirementsUpdate);

        base.OnHide();
    }

    public override void OnPop()
    {
        // Returns every row and divider to its pool when the dialog leaves the stack.
        this.itemPool.Reset();
        this.dividerPool.Reset();
        base.OnPop();
    }

    ////////////////////////////////////////////////////////////////
    // Controller methods
    ////////////////////////////////////////////////////////////////
    private void AddDivider(bool firstSibling = false)
    {
        GameObject dividerGameObject = this.dividerPool.GetObject();
        dividerGameObject.transform.SetParent(this.listView, false);

        if (firstSibling)
        {
            dividerGameObject.transform.SetAsFirstSibling();
        }
    }

    private void RefreshContent(bool resetScrollViewNormalizedPosition = true)
    {
        Land targetLand = null;
        int landTargetId = -1;

        LandStore.Instance.GetConstructionLand(out targetLand, out landTargetId);

        List<Building> buildings = TechTreeStore.Instance.ConstructableBuildingsForLand(this.buildingLandId);
        List<BuildingListDialogItemController> lockedBuildings = new List<BuildingListDialogItemController>();

        // Both pools are emptied before repopulating, so no rows or dividers from the previous
        // refresh stay in the list.
        this.itemPool.Reset();
        this.dividerPool.Reset();

        // When the land allows only one building and that building is not yet available, no list
        // is shown. The dialog hides itself and shows an alert naming the requirement, and the
        // list stays empty because of the early return.
        if (buildings.Count == 1)
        {
            Building building = buildings[0];
            BuildingConstructability buildingConstructability = building.GetConstructability(this.buildingLandId);
            if (!buildingConstructability.available)
            {
                // Auto-close dialog
                KrakenScreenController.Instance.HideDialog<BuildingListDialogController>(false);

                // Popup message and move to detail selection
                KrakenScreenController.Instance.ShowAlertModalAsync(building.name,
                    string.Format(new LocalizedString("You can't build that yet!\n\nFirst you'll need:\n\t{0}"),
                        buildingConstructability.countFailureMessage),
                    delegate (object caller, Action<Sprite> OnIconUpdate)
                    {
                        // The alert icon always uses the level 1 sprite of the building.
                        this.assetStore.GetCityBuildingSpriteAsync(caller, building.id, 1, OnIconUpdate, true);
                    },
                    delegate()
                    {
                        // Confirming the alert clears the land selection (-1) and closes all
                        // dialogs.
                        CityLayoutController.Instance.OnLandClicked(-1, false);
                        KrakenScreenController.Instance.HideDialogs();
                    });

                return;
            }
        }

        int validItems = 0;
        foreach (Building building in buildings)
        {
            int buildingId = building.id;
            BuildingConstructability buildingConstructability = building.GetConstructability(this.buildingLandId);
            // Each building lands in one of three branches. Unavailable but visible gives a locked
            // row. Available with 2 of 3 built gives a build row. 3 of 3 built gives a max row,
            // but only if it is visible or at least one exists. Any other case, such as
            // unavailable, hidden and under the limit, adds no row.
            if (!buildingConstructability.available && buildingConstructability.visible)
            {
                BuildingListDialogItemController buildingListDialogItemController = this.itemPool.GetObject<BuildingListDialogItemController>();
                buildingListDialogItemController.SetupLocked(this, building, buildingConstructability, delegate()
                {
                    // buildingId is a per-iteration local, so each row's callback opens its own
                    // building.
                    LandService.BuildingUpgradeLink(this.buildingLandId, buildingId);
                });
                lockedBuildings.Add(buildingListDialogItemController);
            }
            else if (buildingConstructability.available && buildingConstructability.currentBuiltCount < buildingConstructability.maxBuiltCount)
            {
                // Add a divider before all the list elements (except the first one)
                if (validItems > 0)
                {
                    this.AddDivider();
                }

                // Build rows are parented right away, so they appear in list order ahead of every
                // deferred row.
                BuildingListDialogItemController buildingListDialogItemController = this.itemPool.GetObject<BuildingListDialogItemController>();
                buildingListDialogItemController.SetupBuild(this, building, buildingConstructability, null, delegate()
                {
                    LandService.BuildingUpgradeLink(this.buildingLandId, buildingId);
                });
                buildingListDialogItemController.transform.SetParent(this.listView, false);

                validItems += 1;
            }
            else if (buildingConstructability.currentBuiltCount == buildingConstructability.maxBuiltCount)
            {
                if (buildingConstructability.visible || buildingConstructability.currentBuiltCount > 0)
                {
                    // Add a divider before all the list elements (except the first one)
                    if (validItems > 0)
                    {
                        this.AddDivider();
                    }

                    BuildingListDialogItemController buildingListDialogItemController = this.itemPool.GetObject<BuildingListDialogItemController>();
                    buildingListDialogItemController.SetupMax(this, building, buildingConstructability, delegate()
                    {
                        LandService.BuildingUpgradeLink(this.buildingLandId, buildingId);
                    });

                    // Max rows are not parented here; like locked rows, they are appended after
                    // all build rows.
                    lockedBuildings.Add(buildingListDialogItemController);
                }
            }
        }

        // validItems keeps counting from the build rows, so a divider also separates the last
        // build row from the first deferred row. With 2 build rows and 1 locked row the list reads
        // row, divider, row, divider, locked.
        foreach (BuildingListDialogItemController lockedBuilding in lockedBuildings)
        {
            // Add a divider before all the list elements (except the first one)
            if (validItems > 0)
            {
                this.AddDivider();
            }
            lockedBuilding.transform.SetParent(this.listView, false);
            validItems += 1;
        }

        // Strange Hack: We need one frame to wait for the contents to draw properly, just go wait in a coroutine and get it after that
        base.StartCoroutine(this.UpdateScrollability(resetScrollViewNormalizedPosition));
    }

    private IEnumerator UpdateScrollability(bool resetNormalizedPosition)
    {
        yield return new WaitForEndOfFrame();
        // Scrolling is enabled when the content is at least as tall as the viewport, so equal
        // heights also count as scrollable.
        bool scrolling = (this.listView.transform as RectTransform).rect.height >= (this.scrollView.transform as RectTransform).rect.height;
        if (resetNormalizedPosition)
        {
            // A normalized position of (0, 1) puts the view at the top of the list.
            this.scrollView.GetComponent<ScrollRect>().normalizedPosition = new Vector2(0f, 1f);
        }

        this.scrollView.GetComponent<ScrollRect>().vertical = scrolling;
        this.scrollBar.gameObject.SetActive(scrolling);
    }

    ////////////////////////////////////////////////////////////////
    // Observed Store methods
    ////////////////////////////////////////////////////////////////
    public void OnMapUpdate()
    {
        // Close Dialog when this land cannot be built on
        Land land = null;
        // Closes when the land is missing from the store or already has a building on it.
        if (!LandStore.Instance.lands.TryGetValue(this.buildingLandId, out land) || land.userBuilding != null)
        {
            this.OnCloseButtonClicked();
            return;
        }

        // The default argument resets the scroll to the top on every map change.
        this.RefreshContent();
    }

    public void OnRequirementsUpdate()
    {
        this.RefreshContent();
    }

    ////////////////////////////////////////////////////////////////
    // Inspector methods
    ////////////////////////////////////////////////////////////////
    public override void OnCloseButtonClicked()
    {
        // Clears the land selection (-1) before the base close runs.
        CityLayoutController.Instance.OnLandClicked(-1, true);
        base.OnCloseButtonClicked();
    }
}
