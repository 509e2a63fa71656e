/*
 * General yes/no modal. Setup reads positional arguments: 0 title, 1 description, 2 icon sprite, 3
 * continue callback, 4 cancel callback, and optionally 5 continue label, 6 cancel label, 7 cost
 * type and 8 cost. callbackPlayed records that a button was used. When the modal is hidden without
 * either button, OnHide runs the cancel callback instead. While a tutorial is running, a UI
 * trigger is added on show and removed on hide.
 */
using JALMELIO;
using JALMELIO.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ConfirmationModalController : KrakenModalController
{
    public LocalizedString defaultContinueLabel = "Continue";
    public LocalizedString defaultCancelLabel = "Cancel";

	public TMP_Text title;
    public TMP_Text description;
    public Image icon;
    public TMP_Text continueButtonLabel;
    public TMP_Text cancelButtonLabel;

    private System.Action continueCallback;
    private System.Action cancelCallback;
    private bool callbackPlayed;

    public GameObject costContainer;
    public TMP_Text costLabel;
    public Image resourceIcon;

    private StringTutorialTrigger _confirmationTrigger;
    /// <summary>
    /// Created lazily. By default the trigger parameter is the concrete type name, so subclasses
    /// get their own trigger.
    /// </summary>
    protected StringTutorialTrigger confirmationTrigger {
        get {
            if (_confirmationTrigger == null) {
                _confirmationTrigger = new StringTutorialTrigger();
                _confirmationTrigger.triggerType = TutorialTrigger.TriggerType.UI_TRIGGER;
                _confirmationTrigger.strParameter = GetType().Name;
            }
            return _confirmationTrigger;
        }
    }

    public override void Setup(params object[] args)
    {
        this.title.text = args[0].ToString();
        this.description.text = args[1].ToString();

        this.icon.sprite = (Sprite)args[2];
        this.icon.gameObject.SetActive(this.icon.sprite != null);
        
        this.continueCallback = (System.Action)args[3];
        this.cancelCallback = (System.Action)args[4];

        // If on the tutorial, add confirmation trigger
        if (TutorialController.RunningInstance != null) {
            // During a tutorial the parameter becomes the type name, a dash and the title with
            // double spaces removed. For example, the title "Buy  Gems" gives
            // "ConfirmationModalController-BuyGems".
            confirmationTrigger.strParameter = GetType().Name + '-' + title.text.Replace("  ", string.Empty);
        }
        
        // Labels that are missing, null or empty fall back to the inspector defaults.
        string continueLabel = args.Length > 5 && args[5] != null ? args[5].ToString() : null;
        string cancelLabel = args.Length > 6 && args[6] != null ? args[6].ToString() : null;

        this.continueButtonLabel.text = !string.IsNullOrEmpty(continueLabel) ? continueLabel : this.defaultContinueLabel;
        this.cancelButtonLabel.text = !string.IsNullOrEmpty(cancelLabel) ? cancelLabel : this.defaultCancelLabel;

        ExtendedResourceType? costType = args.Length > 7 ? (ExtendedResourceType?)args[7] : null;
        int? cost = args.Length > 8 ? (int?)args[8] : null;
        SetupCost(costType, cost);
    }

    // Setup the button for the cost container
    private void SetupCost(ExtendedResourceType? costType, int? cost)
    {
        // The cost row is shown only when both a type and an amount are given.
        if (!costType.HasValue || !cost.HasValue)
        {
            this.costContainer.gameObject.SetActive(false);
            return;
        }
        this.costLabel.text = KrakenUtility.FormatDecimal(cost.Value);
        ExtendedResourceType resourceType = costType.Value;
        this.resourceIcon.sprite = KrakenUtility.GetButtonIconFromExtendedResourceType(this, resourceType);

        // The resource icon fills the main icon only when Setup got no sprite. With a cost present
        // the icon is always visible.
        if (this.icon.sprite == null)
        {
            this.icon.sprite = KrakenUtility.GetIconFromExtendedResourceType(this, resourceType, SizeVarientSprite.Size.LARGE);
        }

        this.icon.gameObject.SetActive(true);
        this.costContainer.SetActive(true);
    }

    public override void OnShow()
    {
        base.OnShow();
        // Reset on every show so the flag does not carry over from the previous use.
        callbackPlayed = false;

        if (TutorialController.RunningInstance != null) {
            SingletonBehaviour<TutorialController>.Instance.AddTrigger(confirmationTrigger);
        }
    }

    public override void OnHide()
    {
        base.OnHide();

        if (TutorialController.RunningInstance != null) {
            SingletonBehaviour<TutorialController>.Instance.RemoveTrigger(confirmationTrigger);
        }

        // Runs when the modal is closed other than through the two buttons, so the caller still
        // learns that nothing was confirmed.
        if (!callbackPlayed && cancelCallback != null)
        {
            cancelCallback();
        }
    }

	public void OnCancelButtonClicked()
	{
        this.callbackPlayed = true;
        KrakenScreenController.Instance.HideModal<ConfirmationModalController>();

        if (this.cancelCallback != null)
        {
            this.cancelCallback();
        }
	}

    public void OnContinueButtonClicked()
    {
        this.callbackPlayed = true;
        KrakenScreenController.Instance.HideModal<ConfirmationModalController>();

        if (this.continueCallback != null)
        {
            this.continueCallback();
        }
    }
}
