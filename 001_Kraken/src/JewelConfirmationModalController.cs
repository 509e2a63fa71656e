/*
 * A confirmation modal for spending jewels. Setup takes an action name, task text, price and
 * callbacks, and fills the title, message and button texts. The action button runs the action
 * callback and then hides the modal. The close button hides the modal and then runs the cancel
 * callback.
 */
using JALMELIO.Utility;
using Kraken.Utility;
using UnityEngine.UI;

public class JewelConfirmationModalController : KrakenModalController {
    #region Member Variables

    public Text title;
    public Text message;
    public Text buttonTitle;
    public Text buttonCost;

    public delegate void JewelActionCallback();

    private JewelActionCallback actionCallback = null;
    private JewelActionCallback cancelCallback = null;
    #endregion

    #region Controller Implementation

    public override void Setup(params object[] args) {
        var argCount = args.Length;

        // With fewer than four arguments it logs and returns, leaving the texts and callbacks from
        // the previous Setup in place.
        if (argCount < 4) {
            Logging.LogError(
                "{0}: at least 4 parameters expected [(string) action, (string) task, (int) price, (JewelActionCallback) actionCallback, (JewelActionCallback) cancelCallback = null], got {1}",
                Logging.GetLogPrefix(this), argCount);
            return;
        }

        var action = args[0].ToString();
        var task = args[1].ToString();
        var actionPrice = System.Convert.ToInt32(args[2]);
        actionCallback = (JewelActionCallback)args[3];
        // The cancel callback is optional. It is reset to null when absent, so a cancel from an
        // earlier showing does not carry over.
        if (args.Length >= 5) {
            cancelCallback = (JewelActionCallback)args[4];
        } else {
            cancelCallback = null;
        }

        var formattedPrice = KrakenUtility.FormatDecimal(actionPrice, true, true);
        // The singular wording is used whenever the price is not above 1. For example, a price of
        // 1 or 0 reads "jewel", and a price of 2 reads "jewels".
        var messageFormat = (actionPrice > 1) ? (string)new LocalizedString("{0}\nfor {1} jewels") : (string)new LocalizedString("{0}\nfor {1} jewel");
        
        title.text = string.Format((string)new LocalizedString("{0}?"), action);
        message.text = string.Format(messageFormat, task, formattedPrice);

        buttonTitle.text = action;
        buttonCost.text = formattedPrice;
    }

    public override void OnShow() {
        base.OnShow();

		AudioController.Instance.PlayNotificationConfirm();
    }

    public override void OnHide() {
		// Only the action callback is cleared on hide. The cancel callback stays until the next
		// Setup.
		actionCallback = null;
        base.OnHide();
    }
    #endregion

    #region Action Functions

    public void OnActionButtonClicked()
    {
        if (actionCallback != null)
        {
            actionCallback();
        }

		// The modal is hidden after the action callback has run.
		KrakenScreenController.Instance.HideModal<JewelConfirmationModalController>(false);
    }

    public void OnCloseButtonClicked()
    {
        KrakenScreenController.Instance.HideModal<JewelConfirmationModalController>(false);
		if (cancelCallback != null)
        {
            cancelCallback();
		}
    }
    #endregion
}
