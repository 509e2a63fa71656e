/*
 * Shows a ClientAction as a popup with a title, a message, and dismiss and confirm buttons, each
 * text falling back to an inspector default. Setup stores the action and the time it was set up,
 * and both button labels are built from that moment. If either button has a countdown, OnShow
 * starts a coroutine that redraws the labels every second with the seconds left. When a countdown
 * runs out, the coroutine confirms or dismisses by itself. Dismiss and confirm both hide the popup
 * first and then call Cancel or Execute on the action. A blocking action hides the dismiss button
 * and ignores back.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using JALMELIO;
using JALMELIO.Utility;
using TMPro;

public class ClientActionPopupController : KrakenPopupController
{

    /// <summary>
    /// Used when the action's own string is null or empty; if the default is also empty, the
    /// matching widget is hidden.
    /// </summary>
    [Header("Default Copies")]
    public string defaultTitle;
    public string defaultMessage;
    public string defaultDismissText;
    public string defaultConfirmText;

    [Header("Widgets")]
    public TMP_Text title;
    public TMP_Text message;
    public TMP_Text dismissText;
    public TMP_Text confirmText;
    public Button dismissButton;
    public Button confirmButton;

    /// <summary>
    /// Set by Setup and set to null by OnHide; the countdown coroutine stops once it sees null
    /// here.
    /// </summary>
    ClientAction action;
    /// <summary>
    /// Time.time at Setup, not at OnShow, so countdown deadlines are measured from when the popup
    /// was configured.
    /// </summary>
    float timestamp;

    Coroutine ticker;

    public override void Setup(params object[] args)
    {
        // On a wrong argument count nothing is assigned and no widget is touched.
        if (args.Length != 1)
        {
            Logging.LogError(
                "{0}: 1 parameter expected [ClientAction action], got {1}",
                Logging.GetLogPrefix(this), args.Length);
            return;
        }

        // A null argument leaves action null, so SetupBody and SetupButtons return early and the
        // widgets keep their previous text.
        action = (ClientAction)args[0];
        timestamp = Time.time;

        SetupBody();
        SetupButtons();
    }

    public override void OnShow()
    {
        base.OnShow();

        // The non-short-circuit | still gives a plain OR here; the coroutine runs only when at
        // least one countdown is positive.
        if (action != null && (action.dismissCountdown > 0 | action.confirmCountdown > 0))
        {
            ticker = StartCoroutine(TickButtonCountdown());
        }
    }

    private void SetupBody()
    {
        if (action == null) { return; }

        SetText(title, string.IsNullOrEmpty(action.title) ? defaultTitle : action.title);
        SetText(message, string.IsNullOrEmpty(action.message) ? defaultMessage : action.message);
    }

    private void SetupButtons()
    {
        if (action == null) { return; }

        string dismissString = string.IsNullOrEmpty(action.dismissButtonText) ? defaultDismissText : action.dismissButtonText;
        SetButtonText(dismissButton, dismissText, dismissString, action.dismissCountdown);

        string confirmString = string.IsNullOrEmpty(action.confirmButtonText) ? defaultConfirmText : action.confirmButtonText;
        SetButtonText(confirmButton, confirmText, confirmString, action.confirmCountdown);

        // Must run after SetButtonText, which may have just activated the dismiss button because
        // its label was non-empty.
        dismissButton.gameObject.SetActive(!action.blocking);
    }

    private void SetText(TMP_Text text, string str)
    {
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

    private void SetButtonText(Button button, TMP_Text text, string str, int countdown)
    {
        if (countdown > 0)
        {
            // Example: timestamp 10, countdown 5, Time.time 12.3 gives CeilToInt(2.7) = 3, so the
            // label becomes "OK (3)"; at 15.0 or later the result is 0 and the suffix is dropped.
            int secondsRemaining = Mathf.Max(0, Mathf.CeilToInt(timestamp + countdown - Time.time));
            if (secondsRemaining > 0)
            {
                str = string.Format("{0} ({1})", str, secondsRemaining);
            }
        }

        // An empty final label hides the whole button, not just its text.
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

    public override void OnHide()
    {
        // Clearing the action also makes a still-running countdown loop exit on its next tick
        // without acting.
        action = null;
        timestamp = 0;

        if (ticker != null)
        {
            StopCoroutine(ticker);
            ticker = null;
        }

        base.OnHide();
    }

    public override void OnBack()
    {       
        // Back presses are ignored unless this popup is the top one, and blocking actions cannot
        // be dismissed this way.
        if (parentScreenController.TopPopup == this)
        {
            if (action != null && action.blocking)
            {
                return;
            }

            OnDismiss();
        }
    }

    public void OnDismiss()
    {
        // Copied to a local first so Cancel still reaches the action even if hiding runs OnHide,
        // which clears the field.
        ClientAction action = this.action;
        parentScreenController.HidePopup<ClientActionPopupController>();
        if (action != null)
        {
            action.Cancel();
        }
    }

    public void OnConfirm()
    {
        ClientAction action = this.action;
        parentScreenController.HidePopup<ClientActionPopupController>();
        if (action != null)
        {
            action.Execute();
        }
    }

    private IEnumerator TickButtonCountdown()
    {
        // The first redraw waits a second, because Setup already drew the full countdown.
        yield return new WaitForSeconds(1.0f);

        bool confirm = false;
        bool dismiss = false;

        while (true)
        {
            if (action == null)
            {
                break;
            }

            // Rebuilds both labels so their remaining seconds count down.
            SetupButtons();

            float time = Time.time;
            // A side with countdown 0 never expires; otherwise it expires once countdown seconds
            // have passed since timestamp.
            confirm = action.confirmCountdown > 0 && time >= timestamp + action.confirmCountdown;
            dismiss = action.dismissCountdown > 0 && time >= timestamp + action.dismissCountdown;

            if (confirm || dismiss)
            {
                break;
            }

            yield return new WaitForSeconds(1.0f);
        }

        // If both deadlines pass in the same tick, confirm wins.
        if (confirm)
        {
            OnConfirm();
        }
        else if (dismiss)
        {
            OnDismiss();
        }
    }
}
