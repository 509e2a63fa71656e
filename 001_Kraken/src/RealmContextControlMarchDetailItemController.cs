/*
 * For a march selected with no site, shows whether it is heading out or returning, the relevant
 * coordinate and a countdown bar. Clicking the coordinate switches to the realm view and centres
 * the camera there.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class RealmContextControlMarchDetailItemController : RealmContextControlItemController {
	public TMP_Text action;
	public TMP_Text coordinate;
	public ProgressBarTimerDriver timer;

	public override void Setup(RealmContextControlController parent) {
		InternalSetup(parent);

		if ((parent.site == null) && (parent.march != null)) {
			this.gameObject.SetActive(true);
			if (parent.march.returning) {
				action.text = new LocalizedString("Returning from");
				coordinate.text = RealmCoordinate.ToString(parent.march.sourceX, parent.march.sourceY);
			} else {
				action.text = new LocalizedString("Marching to");
				coordinate.text = RealmCoordinate.ToString(parent.march.destinationX, parent.march.destinationY);
			}
			// The bar follows the tracker found for this march type's timer and the march's object
			// id, and shows "0s" once finished.
			TimerType type = TimerTrackingController.marchToTimer[parent.march.marchType];
			AbstractTimerTracker tracker = TimerTrackingController.Instance.GetTracker(type, parent.march.objectId);
			timer.Setup(tracker);
			timer.finishedOverride = new LocalizedString("0s");
		} else {
			this.gameObject.SetActive(false);
		}
	}

	public void OnCoordinateClicked() {
		if (parent.march == null) {
			return;
		}

		int navigateToX = 0;
		int navigateToY = 0;
		// Returning marches centre on their source and others on their destination, the same rule
		// Setup uses for the label; the values are stored in locals before the navigation callback
		// runs.
		if (parent.march.returning) {
			navigateToX = parent.march.sourceX;
			navigateToY = parent.march.sourceY;
		} else {
			navigateToX = parent.march.destinationX;
			navigateToY = parent.march.destinationY;
		}
		NavigationController.Instance.NavigateToRealm(null, delegate () {
			KrakenScreenController.Instance.HideRealmMenu();
			NavigationController.Instance.realmCameraController.CenterAt(navigateToX, navigateToY);
		});
	}
}
