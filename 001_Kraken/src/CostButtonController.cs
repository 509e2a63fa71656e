using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

/**
 * This is a convenience class to allow swapping between buttons, but keep the same type of UI controls for setting max / cost / callbacks.
 * It can be extended for specialized use.
 */
[RequireComponent(typeof(ButtonStyleController))]
public class CostButtonController : MonoBehaviour {
    public ButtonStyleController styleController;
    public TMP_Text costLabel;
    public Image costIcon;

    public bool Interactable {
        get {
            return this.styleController.interactable;
        }
        set {
            this.styleController.interactable = value;
        }
    }

    public bool Actionable {
        get {
            return this.styleController.Actionable;
        }
        set {
            this.styleController.Actionable = value;
        }
    }

    private void Awake() {
        this.OnAwake();
    }

    private void OnDisable() {
        // Releases assets requested on this component's behalf, such as the icon looked up in
        // Setup.
        AssetStore.Instance.ClearQueriedAssets(this);
    }

    protected virtual void OnAwake() {
        if (this.styleController == null) {
            this.styleController = GetComponent<ButtonStyleController>();
        }
    }

    public virtual void Setup(int cost, Sprite icon) {
        // The label text comes from KrakenUtility.FormatDecimal.
        this.costLabel.text = KrakenUtility.FormatDecimal(cost, true, true);
        this.costIcon.sprite = icon;
    }

    public virtual void Setup(int cost, ExtendedResourceType resType) {
        Sprite icon = KrakenUtility.GetButtonIconFromExtendedResourceType(this, resType);
        Setup(cost, icon);
    }
}
