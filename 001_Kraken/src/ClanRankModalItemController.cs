/*
 * One row in a rank-selection list. Setup shows the rank's name and icon and uses three flags to
 * set the text color, the check marks and the lock icon. The row also works with an object pool:
 * its poolable component is looked up the first time it is needed and then cached. The pool
 * lifecycle callbacks do nothing.
 */
using Tacticsoft;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ClanRankModalItemController : MonoBehaviour, IPoolableLifecycleListener {
    public TextMeshProUGUI rankName;
    public Image rankIcon;
    public GameObject checkMarkContainer;
    public Image newSelectionCheckMark;
    public Image currentSelectionCheckMark;
    public Image lockedIcon;
    public TMP_ColorGradient onSelectedColorGradient;

    BasePoolableObject _poolableComponent;

    Role role;

    public BasePoolableObject poolableComponent {
        get {
            if (_poolableComponent == null) {
                _poolableComponent = gameObject.GetComponent<BasePoolableObject>();
            }

            return _poolableComponent;
        }
    }

    public void Setup(Role role, RoleInfo roleInfo, bool current, bool selected, bool locked) {
        this.role = role;
        // A missing roleInfo leaves the name empty and the icon cleared.
        string name = roleInfo != null ? roleInfo.name : string.Empty;

        if (current) {
            rankName.text = string.Format((string)new LocalizedString("{0} (Current)"), name);
        } else {
            rankName.text = name;
        }
        rankIcon.sprite = roleInfo != null ? roleInfo.icon : null;

        // The color rules are checked in a fixed order: selected, then current, then locked, then
        // the default white. A row that is both current and locked therefore uses the current-rank
        // color.
        if (selected) {
            rankName.color = Color.white;
            rankName.colorGradientPreset = onSelectedColorGradient;
        } else if (current) {
            rankName.color = SingletonBehaviour<AssetContainerController>.Instance.colorAsset.textCurrentRank;
            rankName.colorGradientPreset = null;
        } else if (locked) {
            rankName.color = SingletonBehaviour<AssetContainerController>.Instance.colorAsset.textOther;
            rankName.colorGradientPreset = null;
        } else {
            rankName.color = Color.white;
            rankName.colorGradientPreset = null;
        }
        // Example: with current true, selected false and locked true, the check container shows,
        // the lock icon is hidden, and only the current check mark appears. With locked true and
        // the other two flags false, only the lock icon shows.
        checkMarkContainer.gameObject.SetActive(current || !locked);
        lockedIcon.gameObject.SetActive(!current && locked);
        newSelectionCheckMark.gameObject.SetActive(selected);
        currentSelectionCheckMark.gameObject.SetActive(current && !selected);
    }

    #region IPoolableLifecycleListener

    public void OnInitialized() {
    }

    public void OnGrantedFromPool() {
    }

    public void OnReturnToPool() {
    }

    #endregion IPoolableLifecycleListener
}
