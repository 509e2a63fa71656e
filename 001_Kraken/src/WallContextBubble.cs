/*
 * Displays a wall bubble only while no land is selected in the city layout; tapping it animates
 * the background and opens the city defence dialog.
 */
using Kraken.AnimationExtentions;
using UnityEngine;
using UnityEngine.UI;

using JALMELIO;

public class WallContextBubble : MonoBehaviour, IClickListener {

	public Image background;

	private void Start() {
		SingletonBehaviour<CityLayoutController>.Instance.ObserveLandSelections(OnLandSelected);
	}

	private void OnLandSelected(int selectedLandId) {
		// A negative id means no land is selected.
		gameObject.SetActive(selectedLandId < 0);
	}

	public bool OnClick() {
		background.transform.AnimateTap();
		KrakenScreenController.Instance.ShowDialog<CityDefenceDialogController>();
		return true;
	}
}
