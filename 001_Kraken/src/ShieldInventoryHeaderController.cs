/*
 * Shows the player's shield status in the inventory header. Setup fetches the shield-expiry and
 * shield-prevention timer trackers for the current user and registers OnShieldStateUpdate on both,
 * so a change on either one redraws the whole header. OnShieldStateUpdate does not read its state
 * argument; it rebuilds the view from the trackers and the canShield flag alone. Clean undoes
 * Setup by removing both observations and detaching the timer driver, so Clean should follow a
 * Setup.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Controller for the inventory dialog "Shield item"
/// </summary>
public class ShieldInventoryHeaderController : MonoBehaviour {
	public Color positiveColor;
	public Color negativeColor;
	public TMPro.TMP_Text title;
	public TMPro.TMP_Text description;
	public TMPro.TMP_Text label;
	public Image icon;
	public TMPTimerDriver shieldTimerDriver;
	public GameObject helpButton;
	/// <summary>
	/// Either tracker can be null when none is found, so every use below checks for null first.
	/// </summary>
	private AbstractTimerTracker shieldExpiryTracker;
	private AbstractTimerTracker shieldPreventionExpiryTracker;
	private bool canShield;

	public void Setup(bool canShield) {
		shieldExpiryTracker = SingletonBehaviour<TimerTrackingController>.Instance.GetTracker(TimerType.SHIELD_EXPIRY, UserStore.Instance.gameUser.userId);
		shieldPreventionExpiryTracker = SingletonBehaviour<TimerTrackingController>.Instance.GetTracker(TimerType.SHIELD_PREVENTION_EXPIRY, UserStore.Instance.gameUser.userId);

		// This is stored before the first redraw at the end of Setup, because that redraw's first
		// branch reads it.
		this.canShield = canShield;

		// add/update observers for both shield trackers
		if (shieldExpiryTracker != null) {
			shieldExpiryTracker.ObserveState(OnShieldStateUpdate, false);
		}
		if (shieldPreventionExpiryTracker != null) {
			shieldPreventionExpiryTracker.ObserveState(OnShieldStateUpdate, false);
		}
		
		// update the view with our dat
		OnShieldStateUpdate(TimerState.STATE_UNSTARTED);
	}

	public void Clean() {
		if (shieldExpiryTracker != null) {
			shieldExpiryTracker.RemoveStateObservation(OnShieldStateUpdate);
		}

		if (shieldPreventionExpiryTracker != null) {
			shieldPreventionExpiryTracker.RemoveStateObservation(OnShieldStateUpdate);
		}
		
		// The timer driver is detached here so it stops following a tracker this header no longer
		// observes.
		shieldTimerDriver.Setup(null, null);
		
		shieldExpiryTracker = null;
		shieldPreventionExpiryTracker = null;
		canShield = false;
	}

	/// <summary>
	/// trackable.ObserveState() callback
	/// </summary>
	private void OnShieldStateUpdate(TimerState state) {
		
		// NB: these values may be incorrect until their if block gets evaluated and set to be visible
		// hide all data except the label by default
		title.gameObject.SetActive(false);
		// Each redraw starts from the same defaults. The branches then switch on only what they
		// need and set the icon and timer visibility themselves.
		description.gameObject.SetActive(false);
		helpButton.SetActive(false);
		label.gameObject.SetActive(true);
		
		// The branches run in priority order. Being unable to shield wins over any timer, and an
		// ongoing prevention period wins over an active shield.
		if (!canShield) {
			label.text = (string)new LocalizedString("You cannot shield here!");
			label.color = negativeColor;
			icon.gameObject.SetActive(false);
			shieldTimerDriver.gameObject.SetActive(false);
		}
		// has timer and timer is ongoing so its indefinite or active, 
		// should be from a aggro/sectorAlert
		else if(shieldPreventionExpiryTracker != null && shieldPreventionExpiryTracker.IsOngoing()){
			title.gameObject.SetActive(true);
			description.gameObject.SetActive(true);
			helpButton.SetActive(true);
			label.gameObject.SetActive(false);
			icon.gameObject.SetActive(false);
			shieldTimerDriver.gameObject.SetActive(false);

			title.text = (string)new LocalizedString("Realm Wrath Initiated!");
			// An indefinite prevention period shows only the title, description and help button.
			// The label stays hidden because this branch turned it off.
			if (shieldPreventionExpiryTracker.IsIndefinite()) {
				description.text = (string)new LocalizedString("You cannot shield while occupying a Shrine.");
			}
			else {
				description.text = (string)new LocalizedString("You cannot shield during this time.");
				label.text = (string)new LocalizedString("Ends in");
				label.color = negativeColor;
				label.gameObject.SetActive(true);
				icon.color = negativeColor;
				icon.gameObject.SetActive(true);
				shieldTimerDriver.Setup(shieldPreventionExpiryTracker);
				shieldTimerDriver.color = negativeColor;
				shieldTimerDriver.gameObject.SetActive(true);
			}
		}
		// has active shieldExpiryTime
		else if(shieldExpiryTracker != null && shieldExpiryTracker.GetDuration() > 0) {
			label.text = (string)new LocalizedString("Expires in");
			label.color = positiveColor;
			icon.color = positiveColor;
			icon.gameObject.SetActive(true);
			shieldTimerDriver.Setup(shieldExpiryTracker);
			shieldTimerDriver.color = positiveColor;
			shieldTimerDriver.gameObject.SetActive(true);
		}
		// no active sheild
		else {
			label.text = (string)new LocalizedString("Your city is vulnerable!");
			label.color = negativeColor;
			icon.gameObject.SetActive(false);
			shieldTimerDriver.gameObject.SetActive(false);
		}
	}

	public void OnHelpButtonClicked() {
		KrakenScreenController.Instance.ShowModal<BattleFuryDurationsModalController>();
	}
}
