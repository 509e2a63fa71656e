/*
 * Base class for popups that adds a UI tutorial trigger named after the concrete class on show. On
 * hide it clears the assets queried for this popup, then removes the trigger. Back checks only
 * that this is TopPopup, because no other layer is tested before hiding it.
 */
using UnityEngine;
using JALMELIO.UI;

public abstract class KrakenPopupController : AbstractPopupController {
	
	private StringTutorialTrigger _uiTrigger;
	protected TutorialTrigger uiTrigger {
		get {
			if (_uiTrigger == null)
			{
				_uiTrigger = new StringTutorialTrigger();
				_uiTrigger.triggerType = TutorialTrigger.TriggerType.UI_TRIGGER;
				_uiTrigger.strParameter = GetType ().Name;
			}
			return _uiTrigger;
		}
	}

	protected AssetStore assetStore {
		get {return AssetStore.Instance;}
	}

	public override void OnBack ()
	{
		if (parentScreenController.TopPopup == this) {
			parentScreenController.HidePopup();
		}
	}
	
	public override void OnShow()
	{
        base.OnShow();
        if (TutorialController.RunningInstance != null)
        {
            TutorialController.Instance.AddTrigger(uiTrigger);
        }
    }

	public override void OnHide()
	{
        base.OnHide();
        assetStore.ClearQueriedAssets (this);
        if (TutorialController.RunningInstance != null)
        {
            TutorialController.Instance.RemoveTrigger(uiTrigger);
        }
    }
}
