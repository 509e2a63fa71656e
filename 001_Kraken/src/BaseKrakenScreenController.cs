/*
 * This base screen controller makes itself the active screen controller when enabled, and times
 * each dialog it shows with the app's load-time metrics. Its Present, Dismiss, Reveal and Cover
 * methods pick a travel offset from the dialog layer's size and the stack depth. They then hand
 * off to SlideViewController, while non-slide dialogs get their callback at once.
 */
using System;
using DG.Tweening;
using UnityEngine;

public abstract class BaseKrakenScreenController : JALMELIO.UI.BaseScreenController {
    [Header("Base Kraken Specific Settings")]
    public Canvas rootCanvas;

    private Metrics.TimingMetricContext loadDialogContext;

    protected virtual void OnEnable() {
        // Because of this line, the most recently enabled screen becomes active and the one before
        // it is unregistered.
        ActiveKrakenScreenController.Instance = this;
    }

    // Also adds timing metric stuff
    public override TDialogController ShowDialog<TDialogController>(params object[] args) {
        // The context starts before the base call so that the time covers creating the dialog; its
        // name is only known, and set, afterwards.
        KrakenApplication.Instance.loadTimeMetrics.StartContext(ref this.loadDialogContext);
        TDialogController controller = base.ShowDialog<TDialogController>(args);

        String dialogName = controller.name ?? "unknown";
        // Instantiated objects end in "(Clone)", so a clone named "Settings(Clone)" is logged as
        // show_dialog.Settings.
        dialogName = dialogName.Replace("(Clone)", string.Empty);

        this.loadDialogContext.name = string.Format("show_dialog.{0}", dialogName);
        KrakenApplication.Instance.loadTimeMetrics.EndContext(ref this.loadDialogContext);

        return controller;
    }

    public void PresentDialog(KrakenDialogController dialog, Action onComplete) {
        if (dialog.transitionType == ViewControllerTransitionType.Slide) {
            // With more than one dialog stacked, the new one slides in from the right; otherwise
            // it rises from below the layer.
            Vector2 travel = dialogStack.Count > 1
                ? Vector2.right * dialogLayer.rect.width
                : Vector2.down * dialogLayer.rect.height;

            SlideViewController(dialog, travel, onComplete, true);
        } else {
            onComplete();
        }
    }

    public void DismissDialog(KrakenDialogController dialog, Action onComplete) {
        if (dialog.transitionType == ViewControllerTransitionType.Slide) {
            Vector2 travel = dialogStack.Count > 0
                ? Vector2.right * dialogLayer.rect.width
                : Vector2.down * dialogLayer.rect.height;

            SlideViewController(dialog, travel, onComplete, false);
        } else {
            // Non-slide dialogs still get the callback here, as in PresentDialog and
            // RevealDialog.
            onComplete();
        }
    }

    public void RevealDialog(KrakenDialogController dialog, Action onComplete) {
        if (dialog.transitionType == ViewControllerTransitionType.Slide) {
            SlideViewController(
                dialog,
                (dialogLayer.rect.width * Vector2.left),
                onComplete, true
            );
        } else {
            onComplete();
        }
    }

    public void CoverDialog(KrakenDialogController dialog, Action onComplete) {
        if (dialog.transitionType == ViewControllerTransitionType.Slide) {
            SlideViewController(
                dialog,
                (dialogLayer.rect.width * Vector2.left),
                onComplete, false
            );
        } else {
            onComplete();
        }
    }

    private static void SlideViewController(JALMELIO.UI.AbstractViewController viewController, Vector2 travel, Action onComplete, bool reversed) {
        RectTransform transform = viewController.transform as RectTransform;

        // Killing a running tween fires that tween's OnKill, so an interrupted slide still calls
        // its own onComplete.
        transform.DOKill();
        if (reversed) {
            if (transform != null) {
                transform.anchoredPosition = travel;
            }
            // Reversed slides start at the offset and ease back to zero; forward slides move out
            // to the offset. Both report completion through OnKill.
            transform.DOAnchorPos(Vector2.zero, 0.35f, false).SetEase(Ease.OutBack, 1.08f).OnKill(() => onComplete());
        } else {
            transform.DOAnchorPos(travel, 0.35f, false).OnKill(() => onComplete());
        }
    }
}
