/*
 * Confirmation modal for spending a resource. Setup reads, in order, the title, message,
 * ExtendedResourceType, integer cost, action and callback. The action COST shows the plain cost
 * button, and any other action shows the action button set to that action. OnHide drops the
 * callback. A click hides the modal and then runs the callback it held.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using JALMELIO.UI;
using JALMELIO.Utility;

public class CostConfirmationModalController : KrakenModalController
{
    public TMP_Text title;
    public TMP_Text message;
    public Image icon;
    public CostButtonController costButton;
    public ActionCostButtonController actionButton;

    private System.Action callback;

    public override void Setup(params object[] args)
    {
        string title = args[0].ToString();
        string message = args[1].ToString();

        this.title.text = title;
        this.message.text = message;
        ExtendedResourceType costType = (ExtendedResourceType)args[2];
        this.icon.sprite = KrakenUtility.GetIconFromExtendedResourceType(this, costType, SizeVarientSprite.Size.LARGE);
        
        int cost = (int)args[3];
        ActionCostButtonController.Action action = (ActionCostButtonController.Action)args[4];

        if(action == ActionCostButtonController.Action.COST) {
            costButton.gameObject.SetActive(true);
            costButton.Setup(cost, costType);
            actionButton.gameObject.SetActive(false);
        } else {
            costButton.gameObject.SetActive(false);
            actionButton.gameObject.SetActive(true);
            actionButton.Setup(cost, costType);
            actionButton.SetAction(action);
        }
        
        // The "as" cast gives null for a missing or wrong-typed callback, and then the button does
        // nothing.
        callback = args[5] as System.Action;
    }

    public override void OnHide() {
        callback = null;
        base.OnHide();
    }

    public void OnButtonClicked()
    {
        // Copied to a local first, so the call still works after OnHide sets the field to null
        // while the modal is hidden.
        System.Action cb = callback;
        if (cb != null)
        {
            KrakenScreenController.Instance.HideModal<CostConfirmationModalController>();
            cb();
        }
    }
}
