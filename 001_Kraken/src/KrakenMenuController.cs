/*
 * Base class for menus that registers a UI tutorial trigger named after the concrete class on push
 * and removes it on pop, calling the base handler first in both cases. Back hides the menu only
 * when it is the top menu and no popup, modal or dialog sits above it.
 */
using JALMELIO.UI;

public abstract class KrakenMenuController : AbstractMenuController {

	private StringTutorialTrigger _uiTrigger;
	protected TutorialTrigger uiTrigger {
		get {
			if (_uiTrigger == null) {
				_uiTrigger = new StringTutorialTrigger ();
				_uiTrigger.triggerType = TutorialTrigger.TriggerType.UI_TRIGGER;
				_uiTrigger.strParameter = GetType ().Name;
			}
			return _uiTrigger;
		}
	}

	override public void OnPush () {
        base.OnPush();
        if (TutorialController.RunningInstance != null) {
			TutorialController.Instance.AddTrigger (uiTrigger);
		}
	}

	override public void OnPop () {
        base.OnPop();
		if (TutorialController.RunningInstance != null) {
			TutorialController.Instance.RemoveTrigger (uiTrigger);
		}
	}

	override public void OnBack () {
		if (parentScreenController.TopPopup == null && parentScreenController.TopModal == null && parentScreenController.TopDialog == null && parentScreenController.TopMenu == this) {
			parentScreenController.HideMenu ();
		}
	}
	
	
}
