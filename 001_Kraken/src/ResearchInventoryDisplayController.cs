using UnityEngine;

/// <summary>
/// Handles the research inventory item controller's display logic
/// could possibly be made generic for other timer/fetch type things
/// </summary>
public class ResearchInventoryDisplayController : MonoBehaviour {
	public ResearchIconWidget widget;
	public CanvasGroup widgetGroup;	//turned off target displays

	/// <summary>
	/// Clean runs first, so an unknown research or a missing requirement leaves the widget hidden
	/// and non-interactive.
	/// </summary>
	public void Setup(ResearchTimerTracker researchTimerTracker) {
		Clean();
		Research researchSource;
		//non-existent research, discard
		if (!Singleton<RequirementStore>.Instance.researches.TryGetValue(researchTimerTracker.ID, out researchSource))
			return;

		Requirement requirement = researchSource.Requirement;
		
		//non-existent requirement, discard
		if (requirement == null) {
			JALMELIO.Utility.Logging.LogError("{0}: Unknown requirement: ResearchId:{1}", JALMELIO.Utility.Logging.GetLogPrefix(this), researchSource.researchId);
			return;
		}
		UserRequirement userRequirement = researchSource.UserRequirement;
		widget.Setup(requirement, userRequirement, researchTimerTracker, ResearchIconWidget.State.NORMAL);
		// Made visible only after widget.Setup succeeds.
		widgetGroup.alpha = 1.0f;
		widgetGroup.interactable = true;
	}

	//cleanup
	public void Clean() {
		// Alpha 0 and interactable false hide the widget without deactivating its object.
		widgetGroup.alpha = 0.0f;
		widgetGroup.interactable = false; ;
		widget.Clean();
	}
}
