/*
 * One row of the research menu, used in one of two modes. Setup with a RequirementCategory shows
 * the category's name and icon, with either its description and an arrow or a lock and its unmet
 * prerequisites. Setup with a Research shows the in-progress view, with a progress bar and timers
 * bound to that research's timer tracker. While enabled, the row observes user requirements and
 * re-checks the category's prerequisites on each update. OnDisable releases the icon assets and
 * the timers, and a click opens the research tree dialog for whichever item the row holds.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class ResearchMenuItemController : MonoBehaviour
{
    [Header("Components")]
    public Button viewButton;

    [Header("Category Content")]
    public Image categoryIcon;
    public TextMeshProUGUI nameText;
    public TextMeshProUGUI descriptionText;
    public TextMeshProUGUI prerequisitesText;
    public TextMeshProUGUI speedupText;

    [Header("In Progress Content")]
    public GameObject progressContainer;
    public TextMeshProUGUI progressBarText;
    public ProgressBarTimerDriver progressBarDriver;
    public ImageTimerDriver imageTimerDriver;
    public GameObject ongoingResearchDisplay;      // The display for current research
    public ResearchIconWidget researchIconWidget;

    [Header("Shared Content")]
    public GameObject indicatorContainer;
    public GameObject arrowIcon;
    public GameObject lockIcon;

    [Header("Tutorial")]
    public TutorialUIItem buttonItem;
    public TutorialUIItem highlightItem;

    // Member data
    private RequirementCategory requirementCategory;
    private Research research;

    public void Setup(RequirementCategory requirementCategory)
    {
        this.requirementCategory = requirementCategory;
        if (requirementCategory != null)
        {
            nameText.text = requirementCategory.name;
            descriptionText.text = requirementCategory.description;
            RefreshPrerequisites(requirementCategory);

            if (TutorialController.RunningInstance != null && buttonItem != null)
            {
                // Tutorial names are set only while a tutorial is running. They are built from the
                // category value, with an Arrow suffix for the highlight item.
                buttonItem.SetTutorialItemName(string.Format("ResearchMenuItemController-Category-{0}", requirementCategory.category));
                highlightItem.SetTutorialItemName(string.Format("ResearchMenuItemController-Category-{0}-Arrow", requirementCategory.category));
            }
        }
    }

    public void Setup(Research research)
    {
        this.research = research;

        RefreshResearchSpeedUp();

        if (TutorialController.RunningInstance != null && buttonItem != null)
        {
            buttonItem.SetTutorialItemName(string.Format("ResearchMenuItemController-Research-{0}", research.researchId));
            highlightItem.SetTutorialItemName(string.Format("ResearchMenuItemController-Research-{0}-Arrow", research.researchId));
        }
    }

    /// <summary>
    /// Switches the row to the in-progress layout: the category widgets are hidden and the progress
    /// widgets shown. The label is the requirement's NameFormat filled with its name and the
    /// research level.
    /// </summary>
    private void RefreshResearchSpeedUp()
    {
        nameText.gameObject.SetActive(false);
        descriptionText.gameObject.SetActive(false);
        prerequisitesText.gameObject.SetActive(false);
        indicatorContainer.SetActive(false);
        categoryIcon.gameObject.SetActive(false);

        progressBarDriver.gameObject.SetActive(true);
        progressBarText.gameObject.SetActive(true);
        progressContainer.gameObject.SetActive(true);
        speedupText.gameObject.SetActive(true);
        ongoingResearchDisplay.SetActive(true);
        speedupText.text = string.Format(research.Requirement.NameFormat, research.Requirement.name, research.level);
        
        SetUpDrivers(research.researchId);
    }

    private void SetUpDrivers(int researchId)
    {
        // The tracker is looked up by research id and cast to ResearchTimerTracker for the icon
        // widget, so the RESEARCH tracker must be of that type.
        var timer = TimerTrackingController.Instance.GetTracker(TimerType.RESEARCH, researchId);
        progressBarDriver.Setup(timer);
        imageTimerDriver.Setup(timer);
        researchIconWidget.Setup(this.research.Requirement, this.research.UserRequirement, (ResearchTimerTracker)timer, ResearchIconWidget.State.NORMAL);
    }

    void OnEnable()
    {
        // Re-applies whichever mode was set, because updates aren't observed while the row is
        // disabled; the category mode is checked first.
        Singleton<RequirementStore>.Instance.userRequirements.Observe(OnUserRequirementsUpdate);
        if (requirementCategory != null)
        {
            RefreshPrerequisites(requirementCategory);
        }
        else if (research != null)
        {
            RefreshResearchSpeedUp();
        }
    }

    void OnDisable()
    {
        Singleton<RequirementStore>.Instance.userRequirements.RemoveObservation(OnUserRequirementsUpdate);

        // Releases the asset queries made with this row as owner, including the category icons
        // requested in RefreshPrerequisites.
        AssetStore.Instance.ClearQueriedAssets(this);
        researchIconWidget.Clean();
        if (research != null)
        {
            // Timer drivers are detached only for research rows, since only RefreshResearchSpeedUp
            // binds them.
            progressBarDriver.Setup(null);
            imageTimerDriver.Setup(null);
        }
    }

    public void OnUserRequirementsUpdate()
    {
        // Research rows don't react to requirement updates; only category prerequisites are
        // re-checked here.
        if (requirementCategory != null)
        {
            RefreshPrerequisites(requirementCategory);
        }
    }

    private void RefreshPrerequisites(RequirementCategory requirementCategory)
    {
        var eventName = requirementCategory.asset_name;

        // Both branches request the same asset name with a different variant, Unlocked or Locked,
        // and only when the category names an asset. The sprite arrives later through the
        // callback.
        if (requirementCategory.prerequisites.AreMet())
        {
            if (!string.IsNullOrEmpty(eventName))
            {                
                AssetStore.Instance.GetResearchSpriteAsync(this, eventName, tex =>
                {
                    categoryIcon.sprite = tex;
                    categoryIcon.color = Color.white;
                }, "Unlocked");
            }

            nameText.gameObject.SetActive(true);
            descriptionText.gameObject.SetActive(true);
            prerequisitesText.gameObject.SetActive(false);
            indicatorContainer.SetActive(true);
            arrowIcon.SetActive(true);
            lockIcon.SetActive(false);

        }
        else
        {
            if (!string.IsNullOrEmpty(eventName))
            {
                AssetStore.Instance.GetResearchSpriteAsync(this, eventName, tex =>
                {
                    categoryIcon.sprite = tex;
                    categoryIcon.color = Color.white;
                }, "Locked");
            }

            nameText.gameObject.SetActive(true);
            descriptionText.gameObject.SetActive(false);
            prerequisitesText.gameObject.SetActive(true);
            indicatorContainer.SetActive(true);
            arrowIcon.SetActive(false);
            lockIcon.SetActive(true);

            // The prerequisites' failure message fills the localized template.
            prerequisitesText.text = string.Format(new LocalizedString("Unlocked at {0}!"), requirementCategory.prerequisites.failureMessage);
        }

        // These run after either branch and return the row to the category layout after any
        // earlier in-progress use.
        categoryIcon.gameObject.SetActive(true);
        ongoingResearchDisplay.SetActive(false);
        progressBarDriver.gameObject.SetActive(false);
        progressBarText.gameObject.SetActive(false);
        progressContainer.gameObject.SetActive(false);
    }

    public void DisplayResearchTreeMenuOrSpeedUp()
    {
        // A research row opens the tree for its requirement's category with both flags set; a
        // category row opens it with only the category.
        if (research != null)
            KrakenScreenController.Instance.ShowDialog<ResearchTreeDialogController>(research.Requirement.Category, true, true);
        else if (requirementCategory != null)
            KrakenScreenController.Instance.ShowDialog<ResearchTreeDialogController>(requirementCategory);
    }
}
