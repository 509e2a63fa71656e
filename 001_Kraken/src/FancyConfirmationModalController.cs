/*
 * Two-button confirmation modal. Setup takes a title, a message, optionally cancel and confirm
 * texts, and an Action<bool> as the last argument. Each button closes the modal through OnBack and
 * then reports false or true to that callback.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using JALMELIO;
using JALMELIO.Utility;
using TMPro;

public class FancyConfirmationModalController : KrakenModalController
{
    public Image icon;
    public TMP_Text titleLabel;
    public TMP_Text messageLabel;
    public TMP_Text cancelLabel;
    public TMP_Text confirmLabel;
    public Button cancelButton;
    public Button confirmButton;

    protected Action<bool> callback;

    public override void Setup(params object[] args)
    {
        // Any other count logs an error and leaves the labels and the previous callback unchanged.
        if (args.Length != 3 && args.Length != 5)
        {
            Logging.LogError(
                "{0}: 3 or 5 parameters expected [string title, string message, (string cancelText, string confirmText,) Action<bool> callback], got {1}",
                Logging.GetLogPrefix(this),
                args.Length);
            return;
        }

        titleLabel.text = args[0].ToString();
        messageLabel.text = args[1].ToString();

        // Only the 5-argument form sets button texts; in the 3-argument form both buttons keep
        // their current text and visibility.
        if (args.Length > 3)
        {
            SetButtonText(cancelButton, cancelLabel, args[2]);
            SetButtonText(confirmButton, confirmLabel, args[3]);
        }

        callback = (Action<bool>)args[args.Length - 1];
    }

    public void SetSprite(Sprite sprite)
    {
        icon.sprite = sprite;
    }

    private void SetButtonText(Button button, TMP_Text label, object arg)
    {
        // A null or empty text hides the button entirely instead of showing a blank one.
        string text = arg != null ? arg.ToString() : null;

        if (!string.IsNullOrEmpty(text))
        {
            label.text = text;
            button.gameObject.SetActive(true);
        }
        else
        {
            button.gameObject.SetActive(false);
        }
    }

    public void OnCancelClicked()
    {
        // Closes first, then reports false; with no stored callback only the close happens.
        OnBack();
        if (callback != null)
        {
            callback(false);
        }
    }

    public void OnConfirmClicked()
    {
        OnBack();
        if (callback != null)
        {
            callback(true);
        }
    }
}
