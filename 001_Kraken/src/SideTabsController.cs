/*
 * Shows the march tab only while the user has at least one march, refreshing from a RealmStore
 * observation registered in Awake.
 */
using UnityEngine;

using JALMELIO;
using JALMELIO.Foundation;
using JALMELIO.UI;
using Observation = JALMELIO.Observation;


public class SideTabsController : AbstractViewController {
	
	public GameObject marchTab;

	bool tutorialMode;

	override protected void Awake() {
		base.Awake();
		Singleton<RealmStore>.Instance.userMarches.Observe(OnUserMarchesUpdated);
		OnUserMarchesUpdated();
	}

	public void EnableTutorialMode(bool enabled) {
		tutorialMode = enabled;
		OnUserMarchesUpdated();
	}

	public void OnUserMarchesUpdated() {
		// Runs on every userMarches change and once at Awake, so the tab matches the current
		// count.
		marchTab.SetActive(Singleton<RealmStore>.Instance.userMarches.Count > 0);
	}

	/// <summary>
	/// The realm menu is hidden before the troop activity dialog opens, so the two do not show
	/// together.
	/// </summary>
	public void OnMarchButtonClicked() {
		KrakenScreenController ksc = KrakenScreenController.Instance;
		ksc.HideRealmMenu();
		ksc.ShowDialog<TroopActivityDialogController>();
	}
}
