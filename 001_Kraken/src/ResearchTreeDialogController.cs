/*
 * Runs a research dialog that shows one requirement category as a grid of nodes with prerequisite
 * lines and a detail tray. Setup stores the category and the scroll behaviour for showing.
 * RecalculateRequirementLayout fills requirementLayout, a row-major list with nulls for empty
 * cells, plus an id-to-index map, and has the connection mapper build its lines from the same
 * list. OnShow subscribes to user requirement and research updates, starts line observation and
 * scrolls, and every update reloads the collection view and reapplies the current selection.
 * Selecting a cell drives tray transitions and moves that cell under highlightParent, while OnHide
 * and OnPop unsubscribe and release views, lines and tray.
 */
using JALMELIO;
using JALMELIO.Extension;
using JALMELIO.UI;
using JALMELIO.Utility;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

public class ResearchTreeDialogController : KrakenDialogController, ICollectionViewDataSource
{
    [Header("Components")]
    public TextMeshProUGUI titleText;

    [Header("Scroll Rect")]
    public ExtendedScrollRect scrollRect;
    public RectTransform highlightParent;

    [Header("Tray Controller")]
    public DialogTrayStateController trayController;
    public ResearchTreeDialogTrayController trayDisplay;

    [Header("Grid View")]
    public CollectionView itemCollectionView;
    /// <summary>
    /// One reuse identifier serves every cell.
    /// </summary>
    public string reuseIdentifier;
    /// <summary>
    /// Width of the node grid; it is also passed to the connection mapper, so both index the same
    /// grid.
    /// </summary>
    public int columnCount;

    [Header("Connections")]
    public ResearchTreeDialogConnectionMapper connectionMapper;

    private RequirementCategory requirementCategory;
    private List<Requirement> requirementLayout;
    /// <summary>
    /// Requirement id to index in requirementLayout, used by tray hotlinks to find nodes.
    /// </summary>
    private Dictionary<int, int> requirementLocationMap;

    private Requirement scrollToSpecificRequirement;
    private bool scrollToFirstUnfinished;
    /// <summary>
    /// -1 means no cell is lifted into highlightParent.
    /// </summary>
    private int highlightIndex = -1;
    private Requirement selectedRequirement;
    /// <summary>
    /// User requirement shown in the tray at the last selection; each refresh compares against it
    /// to decide whether the tray must transition again.
    /// </summary>
    private UserRequirement displayUserRequirement;

    private bool openOngoingResearch;
    private bool alwaysShowOngoing;

    /// <summary>
    /// Accepts 1 to 3 arguments. The category alone, or with the two flags openOngoingResearch and
    /// alwaysShowOngoing, scrolls to the first unfinished node. The category plus a Requirement
    /// scrolls to that node and selects it. Any other count only logs an error and leaves the state
    /// unchanged.
    /// </summary>
    public override void Setup(params object[] args)
    {
        if (args.Length > 3 || args.Length < 1)
        {
            Logging.LogError("{0}: less than or equalt to 3 and greater than 0 parameters expected [(RequirementCategory) requirementCategory, (bool) openOngoingResearch, (bool) alwaysShowOngoing], got {1}", Logging.GetLogPrefix(this), args.Length);
        }
        else if (args.Length == 3 || args.Length == 1)
        {
            requirementCategory = args[0] as RequirementCategory;
            titleText.text = requirementCategory.name;
            selectedRequirement = null;
            highlightIndex = -1;
            RecalculateRequirementLayout();

            scrollToSpecificRequirement = null;
            scrollToFirstUnfinished = true;
            // In this branch a length of at least 2 means 3, so a single argument leaves both
            // flags false.
            openOngoingResearch = args.Length >= 2 ? Convert.ToBoolean(args[1]) : false;
            alwaysShowOngoing = args.Length == 3 ? Convert.ToBoolean(args[2]) : false;
        }
        else if (args.Length == 2)
        {
            requirementCategory = args[0] as RequirementCategory;
            titleText.text = requirementCategory.name;
            selectedRequirement = null;
            highlightIndex = -1;
            RecalculateRequirementLayout();

            scrollToSpecificRequirement = args[1] as Requirement;
            scrollToFirstUnfinished = false;
            openOngoingResearch = false;
            alwaysShowOngoing = false;
        }

        // Reading uiTrigger creates the trigger if needed, so _uiTrigger exists when its parameter
        // is renamed to type and category.
        if (requirementCategory != null && uiTrigger != null)
        {
            _uiTrigger.strParameter = string.Format("{0}-{1}", GetType().Name, requirementCategory.category);
        }
    }

    protected override void Awake()
    {
        base.Awake();

        requirementLocationMap = new Dictionary<int, int>();

        // GetItemCount reads requirementLayout, which only Setup builds.
        itemCollectionView.SetDataSource(this);

        selectedRequirement = null;
    }

    public override void OnShow()
    {
        base.OnShow();

        // Both stores share one handler, and the direct call syncs the grid and tray with current
        // data before any scrolling.
        Singleton<RequirementStore>.Instance.userRequirements.Observe(OnUserRequirementUpdate);
        Singleton<RequirementStore>.Instance.researches.Observe(OnUserRequirementUpdate);
        OnUserRequirementUpdate();

        connectionMapper.StartObserving();

        if (scrollToFirstUnfinished)
        {
            ScrollToDefaultTarget();
            scrollToFirstUnfinished = false;
        }
        else if (scrollToSpecificRequirement != null)
        {
            ScrollToSpecificTarget(scrollToSpecificRequirement);
            scrollToSpecificRequirement = null;
        }
        // Restores the tray and highlight kept from an earlier showing, since Clean on hide leaves
        // selectedRequirement and highlightIndex in place.
        if (selectedRequirement != null && highlightIndex > 0)
        {
            trayDisplay.Setup(selectedRequirement, RequirementSelectionHotlinkDelegate);
            UpdateHighlight(highlightIndex);

            scrollRect.UpdateScrollability();
            trayController.UpdateLayoutHeight();
        }

        // CheckIfNeedOpenResearchTray also runs once from Start; with alwaysShowOngoing it repeats
        // on every show.
        if (alwaysShowOngoing)
        {
            // If it's always showing, let's also check for opening
            CheckIfNeedOpenResearchTray();
        }
    }

    public override void OnPresent()
    {
        base.OnPresent();
        if (TutorialController.RunningInstance != null)
        {
            TutorialController.Instance.AddTrigger(uiTrigger);
        }
    }

    public override void OnReveal()
    {
        base.OnReveal();
        if (TutorialController.RunningInstance != null)
        {
            TutorialController.Instance.AddTrigger(uiTrigger);
        }
    }

    void CheckIfNeedOpenResearchTray()
    {
        if (openOngoingResearch && Singleton<RequirementStore>.Instance.researches.Count > 0)
        {
            StartCoroutine(OpenResearchTrayIfOngoing());
        }
    }

    protected override void Start()
    {
        base.Start();

        CheckIfNeedOpenResearchTray();
    }

    /// <summary>
    /// Waits one frame so the collection view can lay out its cells. It then selects the cell of
    /// the first entry enumerated from researches, if that requirement is in this layout.
    /// </summary>
    IEnumerator OpenResearchTrayIfOngoing()
    {
        //wait for tree to cell things out
        yield return null;

        if (Singleton<RequirementStore>.Instance.researches.Count > 0)
        {
            Requirement researchRequirement = null;
            foreach (var kv in Singleton<RequirementStore>.Instance.researches)
            {
                researchRequirement = kv.Value.Requirement;
                break;
            }
            if (researchRequirement != null)
            {
                for (int i = 0; i < requirementLayout.Count; i++)
                {
                    if (requirementLayout[i] != null && researchRequirement != null
                        && requirementLayout[i].id == researchRequirement.id)
                    {
                        OnItemSelected(i);
                        break;
                    }
                }
            }
        }
    }

    public override void OnHide()
    {
        // Unsubscribing before Clean keeps update handlers from running against cleared views.
        Singleton<RequirementStore>.Instance.userRequirements.RemoveObservation(OnUserRequirementUpdate);
        Singleton<RequirementStore>.Instance.researches.RemoveObservation(OnUserRequirementUpdate);
        connectionMapper.StopObserving();
        Clean();

        if (TutorialController.RunningInstance != null)
        {
            TutorialController.Instance.RemoveTrigger(uiTrigger, true);
        }

        base.OnHide();
    }

    public override void OnPop()
    {
        base.OnPop();

        // Connection segments and robots built in Setup stay alive across hide and show and are
        // only released here.
        connectionMapper.Clean();
        trayController.Clean();
    }

    /// <summary>
    /// The number of rows is the largest row among the category's active requirements; rows and
    /// columns are 1-based. With columnCount 4, row 3 column 2 goes to (3-1)*4 + 1 = 9.
    /// </summary>
    protected void RecalculateRequirementLayout()
    {
        // calculate row count
        int rowCount = 0;
        foreach (KeyValuePair<int, Requirement> kv in Singleton<TechTreeStore>.Instance.techTree.requirements)
        {
            if (kv.Value.type == requirementCategory.type && kv.Value.category == requirementCategory.category
                && kv.Value.active)
            {
                rowCount = Mathf.Max(rowCount, kv.Value.row);
            }
        }

        // setup 2D array of our dialog layout
        requirementLayout = new List<Requirement>(new Requirement[rowCount * columnCount]);
        requirementLocationMap.Clear();

        // populate 2D array
        foreach (KeyValuePair<int, Requirement> kv in Singleton<TechTreeStore>.Instance.techTree.requirements)
        {
            if (kv.Value.type == requirementCategory.type && kv.Value.category == requirementCategory.category
                && kv.Value.active)
            {
                // calculate index into layout
                int layoutIndex = (kv.Value.row - 1) * columnCount + (kv.Value.column - 1);
                requirementLayout[layoutIndex] = kv.Value;
                requirementLocationMap[kv.Value.id] = layoutIndex;
            }
        }

        // Runs after the layout is complete because routing checks the cells for other nodes.
        connectionMapper.CreateConnections(requirementCategory, requirementLayout, columnCount);
    }

    /// <summary>
    /// Targets the first node in row-major order that has no user record or a level below maxLevel;
    /// the loop ascends, so the first match is kept. Nothing scrolls when every node is complete.
    /// </summary>
    protected void ScrollToDefaultTarget()
    {
        // find and scroll to first unfinished
        int min = -1;
        int max = requirementLayout.Count;
        for (int i = 0; i < requirementLayout.Count; i++)
        {
            Requirement requirement = requirementLayout[i];
            if (requirement != null)
            {
                if (min < 0 || i < min)
                {
                    UserRequirement userRequirement;
                    if (!Singleton<RequirementStore>.Instance.userRequirements.TryGetValue(requirement.id, out userRequirement)
                        || userRequirement.level < requirement.maxLevel)
                    {
                        min = i;
                    }
                }
            }
        }

        if (min >= 0)
        {
            // Jumps to the top before ScrollTo measures the target.
            scrollRect.verticalNormalizedPosition = 1f;
            scrollRect.ScrollTo(itemCollectionView.GetItemRect(min));
        }
    }

    /// <summary>
    /// Matches the target by reference. The selection is delayed by half a second through
    /// DelayedSelection, and a null or unmatched target falls back to the default scroll.
    /// </summary>
    protected void ScrollToSpecificTarget(Requirement target)
    {
        // find and scroll to specific target 
        int foundIndex = -1;
        int max = requirementLayout.Count;
        for (int i = 0; i < requirementLayout.Count; i++)
        {
            if (requirementLayout[i] == target && target != null)
            {
                foundIndex = i;
                break;
            }
        }
        if (foundIndex >= 0)
        {
            scrollRect.verticalNormalizedPosition = 1f;
            StartCoroutine(DelayedSelection(foundIndex));
        }
        else
        {
            // just scroll to first unfinished if we didnt select
            ScrollToDefaultTarget();
        }
    }

    private IEnumerator DelayedSelection(int targetIndex)
    {
        yield return new WaitForSeconds(0.5f);
        OnItemSelected(targetIndex);
    }

    /// <summary>
    /// Reapplies the current selection. For the same requirement, UpdateRequirementSelection
    /// transitions again only if its user record changed, and otherwise refreshes in place.
    /// </summary>
    public void OnUserRequirementUpdate()
    {
        itemCollectionView.OnDataSetChanged();

        UpdateRequirementSelection(selectedRequirement, highlightIndex);
    }

    /// <summary>
    /// Builds the action for a prerequisite link in the tray, and null means no link. Buildings
    /// navigate to the city and click the land from LandService, looked up first by level
    /// requirement and then by count requirement, and only when landId &gt; 0. Other types select
    /// the node and scroll to it when it is in this layout.
    /// </summary>
    public PrerequisiteDisplayRoot.PrerequisiteHotlink RequirementSelectionHotlinkDelegate(int id)
    {
        Requirement otherRequirement;
        if (!Singleton<TechTreeStore>.Instance.techTree.requirements.TryGetValue(id, out otherRequirement))
        {
            Debug.LogError(string.Format("Requirement not found with ID {0}", id));
            return null;
        }

        switch (otherRequirement.type)
        {
            case RequirementType.BUILDING:
                {
                    int landId = -1;
                    Building building;
                    if (Singleton<TechTreeStore>.Instance.BuildingsByLevelRequirementId.TryGetValue(otherRequirement.id, out building))
                    {
                        landId = LandService.GetTargetLandId(building, true, false);
                    }
                    else if (Singleton<TechTreeStore>.Instance.BuildingsByCountRequirementId.TryGetValue(otherRequirement.id, out building))
                    {
                        landId = LandService.GetTargetLandId(building, false, false);
                    }
                    if (landId > 0)
                        return () =>
                        {
                            KrakenScreenController.Instance.HideDialogs();
                            KrakenScreenController.Instance.HideMovingHud();
                            NavigationController.Instance.NavigateToCity(null, delegate ()
                            {
                                CityLayoutController.Instance.OnLandClicked(landId, true);
                            }, false);
                        };
                }
                break;
            default:
                {
                    int index;
                    if (requirementLocationMap.TryGetValue(id, out index))
                    {
                        Requirement requirement = requirementLayout[index];
                        // Skips map entries whose cell was overwritten by another requirement.
                        if (requirement.id == id)
                        {
                            return () =>
                            {
                                UpdateRequirementSelection(requirement, index);
                                scrollRect.ScrollTo(itemCollectionView.GetItemRect(index));
                            };
                        }
                    }
                }
                break;
        }

        return null;
    }

    /// <summary>
    /// The parameter shadows the field. The field keeps the previous selection until the last line,
    /// and the transition callbacks capture the new parameter.
    /// </summary>
    public void UpdateRequirementSelection(Requirement selectedRequirement, int index)
    {
        if (selectedRequirement == null)
        {
            displayUserRequirement = null;

            // Clearing a selection hides the tray first and clears tray and highlight once hidden.
            if (this.selectedRequirement != null)
            {
                trayController.BeginTransition(DialogTrayStateController.State.HIDDEN,
                    delegate ()
                    {
                        trayDisplay.Clean();
                        UpdateHighlight(-1);

                        scrollRect.UpdateScrollability();
                    }
                );
            }
            else
            {
                scrollRect.UpdateScrollability();
            }
        }
        else
        {
            var prevUserRequirement = displayUserRequirement;
            displayUserRequirement = Singleton<RequirementStore>.Instance.userRequirements.GetValueOrDefault(selectedRequirement.id);

            if (this.selectedRequirement == null)
            {
                trayController.BeginTransition(DialogTrayStateController.State.HIGHLIGHT,
                    delegate ()
                    {
                        trayDisplay.Setup(selectedRequirement, RequirementSelectionHotlinkDelegate);
                        UpdateHighlight(index);

                        scrollRect.UpdateScrollability();
                    }
                );
            }
            else if (this.selectedRequirement.id != selectedRequirement.id)
            {
                trayController.BeginTransition(DialogTrayStateController.State.HIDDEN,
                    delegate ()
                    {
                        trayDisplay.Clean();
                        UpdateHighlight(-1);

                        trayController.BeginTransition(DialogTrayStateController.State.HIGHLIGHT,
                            delegate ()
                            {
                                trayDisplay.Setup(selectedRequirement, RequirementSelectionHotlinkDelegate);
                                UpdateHighlight(index);

                                scrollRect.UpdateScrollability();
                            }
                        );
                    }
                );
            }
            else if (prevUserRequirement != displayUserRequirement)
            {
                trayController.BeginTransition(DialogTrayStateController.State.HIGHLIGHT,
                    delegate ()
                    {
                        trayDisplay.Setup(selectedRequirement, RequirementSelectionHotlinkDelegate);
                        UpdateHighlight(index);

                        scrollRect.UpdateScrollability();
                    }
                );
            }
            else
            {
                // Nothing changed, so the tray is refreshed in place and only its height is
                // updated.
                trayDisplay.Setup(selectedRequirement, RequirementSelectionHotlinkDelegate);
                UpdateHighlight(index);

                scrollRect.UpdateScrollability();
                trayController.UpdateLayoutHeight();
            }
        }

        this.selectedRequirement = selectedRequirement;
    }

    /// <summary>
    /// DetachItem with null returns the previously lifted cell to the grid, and with
    /// highlightParent lifts the new one; -1 lifts nothing. The same index lifts the cell again, as
    /// happens when OnUserRequirementUpdate reapplies the selection after reloading the view.
    /// </summary>
    public void UpdateHighlight(int highlightIndex)
    {
        if (this.highlightIndex != highlightIndex)
        {
            if (this.highlightIndex != -1)
            {
                itemCollectionView.DetachItem(this.highlightIndex, null);
            }
            if (highlightIndex != -1)
            {
                itemCollectionView.DetachItem(highlightIndex, highlightParent);
            }
        }
        else
        {
            itemCollectionView.DetachItem(highlightIndex, highlightParent);
        }

        this.highlightIndex = highlightIndex;
    }

    /// <summary>
    /// Leaves selectedRequirement and highlightIndex in place, which OnShow relies on to restore
    /// the tray.
    /// </summary>
    public void Clean()
    {
        displayUserRequirement = null;
        itemCollectionView.Clean();

        trayDisplay.Clean();
    }

    #region ICollectionViewDataSource

    /// <summary>
    /// One item per grid slot, empty slots included.
    /// </summary>
    public int GetItemCount()
    {
        return requirementLayout.Count;
    }

    public string GetReuseIdentifier(int index)
    {
        return reuseIdentifier;
    }

    public BasePoolableObject GetItemAt(int index)
    {
        if (requirementLayout[index] != null)
        {
            GameObject itemInstance = itemCollectionView.GetItemInstance(index, reuseIdentifier);
            ResearchTreeDialogItem item = itemInstance.GetComponent<ResearchTreeDialogItem>();

            if (item != null)
            {
                item.Setup(requirementLayout[index]);
            }
            else
            {
                Logging.LogError("{0}: Collectionview returned null item for reuseIdentifier {1}", Logging.GetLogPrefix(this), reuseIdentifier);
            }

            return item.poolableComponent;
        }
        // Empty slots get no item.
        return null;
    }
    #endregion

    #region ResearchTreeDialogItem callbacks

    public void OnItemSelected(int index)
    {
        Requirement selectedReqiurement = null;

        // An out-of-range index selects nothing, which closes the tray.
        if (index >= 0 && index < requirementLayout.Count)
        {
            selectedReqiurement = requirementLayout[index];
        }

        UpdateRequirementSelection(selectedReqiurement, index);

        if (selectedReqiurement != null)
        {
            scrollRect.ScrollTo(itemCollectionView.GetItemRect(index));
        }
    }

    #endregion

    #region trigger

    private StringTutorialTrigger _uiTrigger;
    /// <summary>
    /// Created lazily with a TypeName-Default parameter until Setup names the category. The same
    /// trigger is added on present and reveal and removed on hide.
    /// </summary>
    protected TutorialTrigger uiTrigger
    {
        get
        {
            if (_uiTrigger == null)
            {
                _uiTrigger = new StringTutorialTrigger();
                _uiTrigger.triggerType = TutorialTrigger.TriggerType.UI_TRIGGER;
                _uiTrigger.strParameter = string.Format("{0}-Default", GetType().Name);
            }

            return _uiTrigger;
        }
    }

    #endregion

}
