/*
 * Shows one troop entry as a pooled row. Setup looks up the troop in the tech tree by id, asks
 * AssetStore for its icon with this row as owner, and writes the name with the given amount plus
 * attack, defence and load stats. The amount is a separate parameter because the scout dialog can
 * split one ScoutTroop into a field row and a garrisoned row.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class ScoutReportDialogTroopItemController : MonoBehaviour, IPoolableLifecycleListener {
	public Image troopIcon;

	public TMP_Text nameCountText;
	public TMP_Text attackText;
	public TMP_Text defenceText;
	public TMP_Text loadText;

	private BasePoolableObject _poolableComponent;

	public BasePoolableObject poolableComponent {
		get {
			if (_poolableComponent == null) {
				_poolableComponent = gameObject.GetComponent<BasePoolableObject> ();
			}
			return _poolableComponent;
		}
	}

	public void Setup (ScoutTroop scoutTroop, long amount) {
		Troop troop = Singleton<TechTreeStore>.Instance.techTree.troops.GetValueOrNull (scoutTroop.troopId, false);
		AssetStore.Instance.GetTroopIconAssetAsync (this, scoutTroop.troopId, scoutTroop.level, (sprite) => {
			troopIcon.sprite = sprite;
		}, true);

		// An id missing from the tech tree shows "???" as the name; the stats still come from
		// scoutTroop.
		var title = troop != null ? troop.name : "???";
		nameCountText.text = string.Format ((string) new LocalizedString ("{0} ({1})"), title, KrakenUtility.FormatDecimal (amount, false, false));
		attackText.text = KrakenUtility.FormatDouble (scoutTroop.AttackStats, true, true);
		defenceText.text = KrakenUtility.FormatDouble (scoutTroop.DefenceStats, true, true);
		loadText.text = KrakenUtility.FormatDouble (scoutTroop.LoadStats, true, true);
	}

	// IPoolableLifecycleListener
	public void OnInitialized () {}

	public void OnGrantedFromPool () {}

	/// <summary>
	/// Clears the asset queries registered under this row when the pool takes it back.
	/// </summary>
	public void OnReturnToPool () {
		AssetStore.Instance.ClearQueriedAssets (this);
	}
}
