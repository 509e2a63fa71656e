/*
 * Lifts the button by the bottom screen inset on Awake and, on click, opens the world map menu at
 * the realm camera's current UI centre.
 */
using JALMELIO;
using JALMELIO.UI;
using UnityEngine;

public class WorldMapButtonController : AbstractViewController {

	protected override void Awake() {
		base.Awake();

		RectTransform rect = (RectTransform)transform;
		rect.anchoredPosition = new Vector2(rect.anchoredPosition.x, rect.anchoredPosition.y + KrakenUtility.GetSafeAreaBottom());
	}

	protected override void OnEnable() {
		base.OnEnable();
	}

	protected override void OnDisable() {
		base.OnDisable();
	}

	public void OnButtonClicked() {
		// Clicks outside realm view, or before a realm camera controller exists, are ignored.
		if (SingletonBehaviour<NavigationController>.Instance.inRealmView
			&& SingletonBehaviour<NavigationController>.Instance.realmCameraController != null) {
			RealmCoordinate coordinate = SingletonBehaviour<NavigationController>.Instance.realmCameraController.currentUiCenter;
			KrakenScreenController.Instance.ShowMenu<WorldMapMenuController>(coordinate.x, coordinate.y);
		}
	}
}
