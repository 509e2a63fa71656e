/*
 * Singleton dialog listing research. It shows speed-up rows first, for researches the user hasn't
 * reached yet, then a separator, then a row for each active research category in sortRank order.
 * While enabled, it observes the research store and rebuilds the whole list on each change, and
 * once more on every enable.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using JALMELIO.Extension;

public class ResearchMenuController : KrakenDialogController, IClearableSingleton
{
    public ResearchMenuItemController researchCategoryItemController;
    public GameObject researchCategorySeparateLine;
    public RectTransform scrollView;
    public GameObject scrollContents;
    public GameObject listView;
    public GameObject footer;

    public static ResearchMenuController Instance { get; private set; }

    protected override void Awake()
    {
        base.Awake();

        // If another instance already exists, this duplicate's object is destroyed and Instance
        // keeps pointing at the existing one.
        if (Instance != null && Instance != this)
        {
            Destroy(this.gameObject);
            return;
        }

        Instance = this;
        // Registration follows the assignment, so only the instance that survives the duplicate
        // check is registered.
        SingletonUtility.RegisterSingleton(Instance);
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        Singleton<RequirementStore>.Instance.researches.Observe(OnUserResearchUpdate);

        Refresh();
    }

    protected override void OnDisable()
    {
        base.OnDisable();
        Singleton<RequirementStore>.Instance.researches.RemoveObservation(OnUserResearchUpdate);
    }

    public void OnUserResearchUpdate()
    {
        Refresh();
    }

    void ClearList()
    {
        // Unity's Destroy is deferred to the end of the frame, so old rows still sit under
        // listView while the new ones are added.
        foreach (Transform item in this.listView.transform)
        {
            Destroy(item.gameObject);
        }
    }

    void Refresh()
    {
        ClearList();

        AccessibleTechTree techTree = Singleton<TechTreeStore>.Instance.techTree;

        // Keeps a research when the user has no requirement record for its id, or when the
        // recorded level is below the research's level; e.g. user level 2 against research level 3
        // is kept, while 3 against 3 is dropped.
        var researchList = Singleton<RequirementStore>.Instance.researches.Values.Where(research =>
        {
            var userRequirement = Singleton<RequirementStore>.Instance.userRequirements.GetValueOrDefault(research.researchId);
            return userRequirement == null || userRequirement.level < research.level;
        }).ToList();
        foreach (var research in researchList)
        {
            var researchMenuItemController = Instantiate(researchCategoryItemController);
            researchMenuItemController.transform.SetParent(listView.transform, false);
            researchMenuItemController.Setup(research);
        }

        // The separator appears only if at least one research row was added.
        if (researchList.Count > 0)
        {
            GameObject separateLine = Instantiate(researchCategorySeparateLine) as GameObject;
            separateLine.transform.SetParent(listView.transform, false);
        }

        foreach (var requirement in techTree.requirementCategories.OrderBy( oItem => {
            return oItem.sortRank;
        }))
        {
            // Only active RESEARCH categories become rows; other requirement types are skipped.
            if (requirement.type == RequirementType.RESEARCH && requirement.active)
            {
                var researchMenuItemController = Instantiate(researchCategoryItemController);
                researchMenuItemController.transform.SetParent(listView.transform, false);
                researchMenuItemController.Setup(requirement);
            }
        }

        scrollView.GetComponent<ScrollRect>().vertical = true;
    }

    public override void OnBackButtonClicked()
    {
        KrakenScreenController.Instance.HideDialog<ResearchMenuController>(false);
    }

    public void ClearSingletonInstance()
    {
        // Destroys the current instance's object and clears Instance, so a later Awake can claim
        // the slot.
        if (Instance != null)
        {
            Destroy(Instance.gameObject);
            Instance = null;
        }
    }
}
