/*
 * Lets the player buy a username change with gems. Setup prefills the current name. OnShow resets
 * the error, price, description, character limit and button state, then validates that name.
 * OnUsernameChanged runs local length and space checks that gate the button. OnRenameButtonClicked
 * asks for confirmation with the cost before sending the purchase, locks the controls while the
 * request is pending and unlocks them on failure.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

using JALMELIO;

using Newtonsoft.Json.Linq;

public class PaidNameChangeModalController : KrakenModalController {
    [Header("Content")]
    public TMP_Text error;
    public InputField usernameField;
    public GradientButton button;
    public TMP_Text buttonText;

    public TMP_Text priceText;
    public TMP_Text descriptionText;

    protected override void Awake() {
        base.Awake();
    }

    public override void Setup(params object[] args) {
        usernameField.text = UserStore.Instance.gameUser.username;
    }

    public override void OnShow() {
        base.OnShow();
        error.text = string.Empty;

        // The rename cost is read from the game config pricing on every show, so the displayed
        // price follows the current config.
        int renameCost = Singleton<ConfigStore>.Instance.GameConfig.val.pricing.usernameChangePointCost;

        string descriptionFormatString = new LocalizedString("Don't like the name your mama gave ya?\nThat's ok! Just pay {0} gems to change it.");
        descriptionText.text = string.Format(descriptionFormatString, KrakenUtility.FormatDecimal(renameCost, true, true));
        priceText.text = KrakenUtility.FormatDecimal(renameCost, KrakenUtility.NameOfNumber.NONE);

        button.interactable = true;
        usernameField.interactable = true;
        // The field's limit uses the same configured maximum that OnUsernameChanged checks.
        usernameField.characterLimit = Singleton<ConfigStore>.Instance.GameConfig.val.usernameMaxLength;

        buttonText.text = new LocalizedString("RENAME");
        // Validates the prefilled name right away, so the button's actionable state matches it
        // before any edit.
        OnUsernameChanged();
    }

    public override void OnHide() {
        base.OnHide();
    }

    /// <summary>
    /// Checks run in order and the first failure wins: empty, longer than the configured maximum,
    /// shorter than the configured minimum, then containing a space. For example, with a minimum of
    /// 3, "ab" shows "Username too short!" and makes the button not actionable. An empty name
    /// blocks the button without showing an error message.
    /// </summary>
    public void OnUsernameChanged() {
        string username = usernameField.text;
        bool isValid = true;
        if (string.IsNullOrEmpty(username)) {
            error.text = String.Empty;
            isValid = false;
        } else if (username.Length > Singleton<ConfigStore>.Instance.GameConfig.val.usernameMaxLength) { 
            error.text = new LocalizedString("Username too long!");
            isValid = false;
        } else if (username.Length < Singleton<ConfigStore>.Instance.GameConfig.val.usernameMinLength) {
            error.text = new LocalizedString("Username too short!");
            isValid = false;
        } else if (username.Contains(" ")) {
            error.text = new LocalizedString("Invalid character");
            isValid = false;
        } else {
            error.text = string.Empty;
        }

        // Validation drives Actionable, while the submit flow toggles interactable separately.
        button.Actionable = isValid;
    }

    public void OnRenameButtonClicked() {
        int renameCost = Singleton<ConfigStore>.Instance.GameConfig.val.pricing.usernameChangePointCost;
        string confirmationDescriptionFormatString = new LocalizedString("Are you sure you want to change your name to:\n\n{0}");
        string confirmationDescription = string.Format(confirmationDescriptionFormatString, usernameField.text, renameCost);
        KrakenScreenController.Instance.ShowConfirmationModalWithCost(
            new LocalizedString("Name Change"),
            confirmationDescription, 
            new LocalizedString("Rename"),
            ExtendedResourceType.JEWEL,
            renameCost,
            null,
            delegate {
                // Runs only after the player confirms. It locks the field and button and shows a
                // submitting label while the purchase request is pending.
                AudioController.Instance.PlayInterfaceRegistrationCreateUser();
                usernameField.interactable = false;
                button.interactable = false;
                buttonText.text = new LocalizedString("Submitting...");
                error.text = string.Empty;

                ActivityIndicatorController.StartActivityIndicator(gameObject, true);
                UserManager.BuyUsernameChange(renameCost, usernameField.text, 
                    KrakenUtility.GetDefaultSuccessCallback<JObject>(gameObject, delegate(JObject data) {
                        // On success the modal is hidden; the controls are not re-enabled here
                        // because the next OnShow resets them.
                        KrakenScreenController.Instance.HideModal<PaidNameChangeModalController>(false);
                    }), 
                    delegate(LoginFailurePacket data, string message) {
                        ActivityIndicatorController.StopActivityIndicator(gameObject);

                        // Exception text supplied with the failure data takes precedence over the
                        // plain failure message.
                        if (data != null && !String.IsNullOrEmpty(data.exception)) {
                            AudioController.Instance.PlayInterfaceRegistrationErrorResult();
                            error.text = data.exception;
                        } else {
                            AudioController.Instance.PlayInterfaceRegistrationErrorResult();
                            error.text = message;
                        }

                        // Restores the controls and label that OnShow sets, so the player can edit
                        // the name and retry.
                        button.interactable = true;
                        usernameField.interactable = true;
                        buttonText.text = new LocalizedString("RENAME");
                    }, true);
            }
        );
    }

    public void OnCloseClicked() {
        KrakenScreenController.Instance.HideModals();
    }
}
