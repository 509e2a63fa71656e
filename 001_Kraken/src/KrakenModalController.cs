/*
 * Base class for modals that registers a UI tutorial trigger named after the concrete class while
 * shown. On hide it releases the assets queried for this modal and then removes the trigger. Back
 * hides the modal only when it is TopModal with no popup above it, so dialogs and menus beneath it
 * are not checked.
 */
using UnityEngine;
using JALMELIO.UI;

public abstract class KrakenModalController : AbstractModalController {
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
		if (parentScreenController.TopPopup == null && parentScreenController.TopModal == this) {
			parentScreenController.HideModal();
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
