/*
 * Drives the detail tray for one selected research. Setup first clears earlier state through
 * Clean, then works out the current and next level from the player's record and fills the
 * attribute comparison, the prerequisite list and the tutorial selection trigger. When the
 * research store has an entry and a next level exists, the tray shows a progress bar and a speedup
 * button bound to the timer tracker. Otherwise it shows the research button with scaled time and
 * resource costs, or the max-level state when there is no next level. OnResearchPressed starts
 * research on the next level stored by the last Setup.
 */
using System;
using JALMELIO.Extension;
using TMPro;
using UnityEngine;

public class ResearchTreeDialogTrayController : MonoBehaviour
{
    // Header Views
    [Header("Header Views")]
    public TextMeshProUGUI titleText;
    public TextMeshProUGUI subtitleText;

    // Attribute Display
    [Header("Attribute Display")]
    public AttributeDisplay attributeDisplay;

    // Requirement Display
    [Header("Requirement Display")]
    public PrerequisiteDisplayRoot requirementDisplay;

    // Button Bar
    [Header("Button Bar")]
    public GameObject researchButtonContainer;
    public GameObject researchButtonTimeCostContainer;
    public TextMeshProUGUI researchButtonTimeCost;
    public ButtonCostDriver researchButtonDriver;
    public ButtonStyleController researchButtonController;

    [Space]
    public ButtonStyleController cancelButton;

    [Space]
    public ButtonStyleTimerDriver speedupButton;

    public GameObject progressBarContainer;
    public ProgressBarTimerDriver progressBarDriver;
    public ImageTimerDriver progressBarImage;

    [Space]
    public GameObject actionButtonContainer;
    public GameObject maxLevelButtonContainer;

    // State        
    private Requirement displayRequirement;
    private UserRequirement displayUserRequirement;
    private RequirementLevel currentRequirementLevel;
    private RequirementLevel nextRequirementLevel;
    private int nextLevel;
    private ResearchTimerTracker timerTracker;

    /// <summary>
    /// Created on first read with parameter -1; Setup replaces the parameter with the selected
    /// requirement id.
    /// </summary>
    private IntTutorialTrigger _selectionTrigger;
    protected IntTutorialTrigger selectionTrigger
    {
        get
        {
            if (_selectionTrigger == null)
            {
                _selectionTrigger = new IntTutorialTrigger();
                _selectionTrigger.triggerType = TutorialTrigger.TriggerType.RESEARCH_SELECTION_TRIGGER; _selectionTrigger.intParameter = -1;
            }

            return _selectionTrigger;
        }
    }

    public void Setup(
        Requirement requirement,
        PrerequisiteDisplayRoot.PrerequisiteHotlinkDelegate requirementHotlinkDelegate = null)
    {
        // Clean runs first so the containers toggled by an earlier maxed requirement return to
        // their defaults and the old tutorial trigger is removed.
        Clean();

        displayRequirement = requirement;

        // Constant Data
        displayUserRequirement = Singleton<RequirementStore>.Instance.userRequirements.GetValueOrDefault(requirement.id);
        // The current level is null when the player has no record. The next level is null when the
        // levels table has no entry for the record level plus one, and that null is what selects
        // the maxed layout below.
        currentRequirementLevel = displayUserRequirement != null ? displayRequirement.levels.GetValueOrDefault(displayUserRequirement.level) : null;
        nextLevel = displayUserRequirement != null ? displayUserRequirement.level + 1 : 1;
        nextRequirementLevel = displayRequirement.levels.GetValueOrDefault(nextLevel);

        attributeDisplay.SetStyle(nextRequirementLevel != null ? AttributeDisplay.DisplayStyle.UPGRADE : AttributeDisplay.DisplayStyle.MAXED);
        attributeDisplay.DisplayAttributes(currentRequirementLevel != null ? currentRequirementLevel.attributes : null, nextRequirementLevel != null ? nextRequirementLevel.attributes : null);

        if (TutorialController.RunningInstance != null)
        {
            // The trigger is removed before its parameter changes, then added again carrying the
            // new requirement id.
            SingletonBehaviour<TutorialController>.Instance.RemoveTrigger(selectionTrigger, true);

            selectionTrigger.intParameter = requirement.id;

            SingletonBehaviour<TutorialController>.Instance.AddTrigger(selectionTrigger);
        }

        //Setup Next Level Stuff
        researchButtonController.Actionable = true;

        if (nextRequirementLevel != null)
        {
            requirementDisplay.Populate(nextRequirementLevel.prerequisites, nextRequirementLevel.prereqDisplay, requirementHotlinkDelegate, true);
            // The button is actionable only when prerequisites are absent or met. Pressing it
            // while unactionable runs the alert below, which reads the failure message from those
            // same prerequisites.
            researchButtonController.Actionable = nextRequirementLevel.prerequisites == null || nextRequirementLevel.prerequisites.AreMet(true);
            researchButtonController.SetUnactionableAction(() =>
            {
                KrakenScreenController.Instance.ShowAlertModal((string)new LocalizedString("Cannot Research"), string.Format((string)new LocalizedString("Missing Prerequisite:\n   {0}"), nextRequirementLevel.prerequisites.failureMessage), SingletonBehaviour<AssetContainerController>.Instance.uiAsset.activity.research);
            });
        }

        Research research;

        // Timer mode needs both an entry in the research store and a next level. The research
        // button is hidden, and the help, item-link and both speedup callbacks are bound to the
        // same tracker.
        if (Singleton<RequirementStore>.Instance.researches.TryGetValue(requirement.id, out research) && nextRequirementLevel != null)
        {
            // Setup Tracking Stuff
            subtitleText.text = nextRequirementLevel.description;

            timerTracker = SingletonBehaviour<TimerTrackingController>.Instance.GetTracker(TimerType.RESEARCH, requirement.id) as ResearchTimerTracker;


            progressBarContainer.SetActive(true);

            speedupButton.gameObject.SetActive(true);
            speedupButton.Setup(
                timerTracker,
                null,
                () => TimerService.RequestResearchTimerHelp(this.gameObject, timerTracker),
                () => InventoryService.ResearchSpeedupLink(timerTracker),
                () => ResearchService.ResearchSpeedup(this.gameObject, timerTracker),
                () => ResearchService.ResearchSpeedup(this.gameObject, timerTracker),
                null,
                true
            );

            progressBarDriver.Setup(timerTracker);

            progressBarImage.Setup(timerTracker);

            titleText.text = string.Format(requirement.NameFormat, requirement.name, nextLevel);

            researchButtonContainer.gameObject.SetActive(false);
        }
        else
        {
            // Falls back to the next level's description when the player has no current level.
            subtitleText.text = currentRequirementLevel != null ? currentRequirementLevel.description : nextRequirementLevel.description;

            progressBarContainer.SetActive(false);
            speedupButton.gameObject.SetActive(false);

            if (nextRequirementLevel != null)
            {
                // The format is built in two steps: the localized "Research {0}" wraps NameFormat
                // into a new format string, which then takes the name and level. With NameFormat
                // "{0} Lv {1}" and untranslated text, this gives "Research {0} Lv {1}" and then
                // "Research Armor Lv 3".
                string researchStringFormat = string.Format((string)new LocalizedString("Research {0}"), requirement.NameFormat);
                titleText.text = string.Format(researchStringFormat, requirement.name, nextLevel);

                researchButtonContainer.gameObject.SetActive(true);
                // Base research seconds pass through the RESEARCH_TIMER modifiers in the attribute
                // store and are truncated to whole seconds; a result of 0 or less hides the time
                // label.
                int timeCost = (int)Singleton<AttributeStore>.Instance.Query(AttributeType.RESEARCH_TIMER, nextRequirementLevel.researchTime);

                researchButtonTimeCostContainer.gameObject.SetActive(timeCost > 0);
                researchButtonTimeCost.text = KrakenUtility.FormatAbbreviatedTimeSpan(TimeSpan.FromSeconds(timeCost));

                // Each of the four resource costs is scaled through RESEARCH_COST in the same way
                // and truncated to int before the cost button shows it.
                var cost = new
                {
                    res1 = (int)Singleton<AttributeStore>.Instance.Query(AttributeType.RESEARCH_COST, nextRequirementLevel.costRes1),
                    res2 = (int)Singleton<AttributeStore>.Instance.Query(AttributeType.RESEARCH_COST, nextRequirementLevel.costRes2),
                    res3 = (int)Singleton<AttributeStore>.Instance.Query(AttributeType.RESEARCH_COST, nextRequirementLevel.costRes3),
                    res4 = (int)Singleton<AttributeStore>.Instance.Query(AttributeType.RESEARCH_COST, nextRequirementLevel.costRes4),
                };

                researchButtonDriver.Setup(cost.res1, cost.res2, cost.res3, cost.res4);
            }
            else
            {
                // With no next level, the title is the plain name and the action buttons give way
                // to the max-level container; Clean swaps these back on the next Setup.
                titleText.text = requirement.name;
                actionButtonContainer.SetActive(false);
                maxLevelButtonContainer.SetActive(true);
            }
        }
    }

    /// <summary>
    /// Resets the tray to its defaults. It drops the requirement references, clears both displays,
    /// detaches the timer drivers by passing them a null tracker, shows the action buttons and
    /// hides the max-level container.
    /// </summary>
    public void Clean()
    {
        displayRequirement = null;
        displayUserRequirement = null;

        attributeDisplay.Clean();
        requirementDisplay.Clean();

        speedupButton.Setup(null);
        progressBarDriver.Setup(null);
        progressBarImage.Setup(null);

        actionButtonContainer.SetActive(true);
        maxLevelButtonContainer.SetActive(false);

        if (TutorialController.RunningInstance != null)
        {
            SingletonBehaviour<TutorialController>.Instance.RemoveTrigger(selectionTrigger, true);
        }
    }

    public void OnResearchPressed()
    {
        // Does nothing after Clean or before a Setup that found a next level; otherwise starts
        // research for the shown requirement at nextLevel.
        if (nextRequirementLevel != null && displayRequirement != null)
        {
            ResearchService.ResearchStart(this.gameObject, displayRequirement.id, nextLevel);
        }
    }
}
