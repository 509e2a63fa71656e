/*
 * Shows one research node in the research tree. Setup reads the player's record for a requirement
 * and fetches its research timer tracker when the research store has an entry. It then picks a
 * normal, locked or blocked icon state from the next level's prerequisites and passes all of it to
 * the icon widget. Items are pooled, so OnReturnToPool drops these references and clears the
 * widget before the item is reused.
 */
using UnityEngine;

public class ResearchTreeDialogItem : MonoBehaviour, IPoolableLifecycleListener
{
    // Header Views
    [Header("Icon")]
    public ResearchIconWidget iconWidget;

	[Header("Tutorial")]
	public TutorialUIItem tutorialItem;	

    private Requirement displayRequirement;
    private UserRequirement displayUserRequirement;
    private ResearchTimerTracker timerTracker;

    /// <summary>
    /// Cached on first read; GetComponent runs again only while the cached value compares as null.
    /// </summary>
    private BasePoolableObject _poolableComponent;
    public BasePoolableObject poolableComponent
    {
        get
        {
            if (_poolableComponent == null)
            {
                _poolableComponent = this.gameObject.GetComponent<BasePoolableObject>();
            }

            return _poolableComponent;
        }
    }

    public void Setup(Requirement requirement)
    {
        displayRequirement = requirement;
        
        // Constant Data
        displayUserRequirement = Singleton<RequirementStore>.Instance.userRequirements.GetValueOrDefault(requirement.id);
        
        Research research;
        if (Singleton<RequirementStore>.Instance.researches.TryGetValue(requirement.id, out research))
        {
            timerTracker = SingletonBehaviour<TimerTrackingController>.Instance.GetTracker(TimerType.RESEARCH, requirement.id) as ResearchTimerTracker;
        }

        ResearchIconWidget.State state = ResearchIconWidget.State.NORMAL;
        // The level judged is the next one to research: a user record at level 2 gives 3, and no
        // record gives 1.
        var level = displayUserRequirement != null ? displayUserRequirement.level + 1 : 1;

        RequirementLevel requirementLevel;
        // A missing level entry, no prerequisites, or met prerequisites all give NORMAL. Unmet
        // prerequisites give LOCKED at level 1 and BLOCKED at any higher level.
        if (!displayRequirement.levels.TryGetValue(level, out requirementLevel) || requirementLevel.prerequisites == null || requirementLevel.prerequisites.AreMet(true))
        {
            state = ResearchIconWidget.State.NORMAL;
        }
        else if (level <= 1)
        {
            state = ResearchIconWidget.State.LOCKED;
        }
        else
        {
            state = ResearchIconWidget.State.BLOCKED;
        }


        if (TutorialController.RunningInstance != null && tutorialItem != null)
        {
            tutorialItem.SetTutorialItemName($"ResearchTreeDialogItem-{requirement.id}");
        }

        // Setup Icon
        iconWidget.Setup(displayRequirement, displayUserRequirement, timerTracker, state);
    }

    public void OnInitialized()
    {
    }

    public void OnGrantedFromPool()
    {
    }

    /// <summary>
    /// Clears the references so a reused item carries nothing from its previous requirement.
    /// </summary>
    public void OnReturnToPool()
    {
        displayUserRequirement = null;
        displayRequirement = null;
        timerTracker = null;
        iconWidget.Clean();
    }
}
