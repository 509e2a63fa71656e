/*
 * Shows a generic yes/no popup with a title, a message, optional button labels and an Action<bool>
 * callback. Null or empty texts hide their widget. Either button closes the popup through OnBack
 * and then passes the choice to the callback, if there is one.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using JALMELIO;
using JALMELIO.Utility;

public class ConfirmPopupController : KrakenPopupController
{
    public Text title;
    public Text message;
    public Text cancelText;
    public Text confirmText;
    public Button cancelButton;
    public Button confirmButton;
    protected Action<bool> callback;

    public override void Setup(params object[] args)
    {
        // Accepted layouts are (title, message, callback) or (title, message, cancelText,
        // confirmText, callback).
        if (args.Length != 3 && args.Length != 5)
        {
            Logging.LogError(
                "{0}: 3 or 5 parameters expected [string title], [string message], ([string cancelText], [string confirmText],) [ConfirmPopupCallback callback], got {1}",
                Logging.GetLogPrefix(this), args.Length);
            return;
        }

        // Any object is shown through ToString.
        SetText(title, args[0]);
        SetText(message, args[1]);
        if (args.Length > 3)
        {
            // With only three arguments the buttons keep their default text.
            SetButtonText(cancelButton, cancelText, args[2]);
            SetButtonText(confirmButton, confirmText, args[3]);
        }

        // The callback is always the last argument; it may be null, and then the buttons only
        // close the popup.
        callback = (Action<bool>)args[args.Length-1];
    }

    private void SetText(Text text, object arg)
    {
        string str = arg != null ? arg.ToString() : null;

        if (!string.IsNullOrEmpty(str))
        {
            text.text = str;
            text.gameObject.SetActive(true);
        }
        else
        {
            text.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Passing an empty label hides that button, which turns this into a single-button popup.
    /// </summary>
    private void SetButtonText(Button button, Text text, object arg)
    {
        string str = arg != null ? arg.ToString() : null;

        if (!string.IsNullOrEmpty(str))
        {
            text.text = str;
            button.gameObject.SetActive(true);
        }
        else
        {
            button.gameObject.SetActive(false);
        }
    }

    public void OnCancelClicked()
    {
        // The popup is closed before the callback runs with false.
        OnBack();
        if (callback != null)
        {
            callback(false);
        }
    }

    public void OnConfirmClicked()
    {
        // Same order as cancel, but the callback receives true.
        OnBack();
        if (callback != null)
        {
            callback(true);
        }
    }
}
