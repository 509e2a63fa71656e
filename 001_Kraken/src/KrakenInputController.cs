/*
 * Blocks input while certain tutorial hooks are active, and routes the back action to the topmost
 * open UI layer. On enable it observes two hook types in the tutorial controller's
 * activeHooksByType and calls each handler at once with the current set, so the flags are correct
 * before any change arrives. On disable it drops those observations. Each handler updates only its
 * own flag and then recomputes inputBlocked as the OR of both flags, so either condition alone
 * blocks input. Update passes inputBlocked to every input handler, and back presses go through
 * PopUi.
 */
using System.Collections.Generic;
using JALMELIO.Extension;
using UnityEngine;

public class KrakenInputController : BaseInputController
{
    public bool disableByHighlight = false;
    public bool disableByInteractivity = false;

    protected virtual void OnEnable()
    {
        TutorialController.Instance.activeHooksByType.ObserveKey(TutorialHook.HookType.HIGHLIGHT_GAMEOBJECT, OnObjectHighlightTutorialHook);
        // Seeds the flag from hooks that are already active, with null as the old set because
        // there is no earlier state; a missing entry gives null, which the handler reads as no
        // highlight.
        OnObjectHighlightTutorialHook(null, TutorialController.Instance.activeHooksByType.BackingDictionary().GetValueOrNull(TutorialHook.HookType.HIGHLIGHT_GAMEOBJECT));

        TutorialController.Instance.activeHooksByType.ObserveKey(TutorialHook.HookType.DISABLE_ALL_INTERACTIVITY, OnDisableInteractivityTutorialHook);
        OnDisableInteractivityTutorialHook(null, TutorialController.Instance.activeHooksByType.BackingDictionary().GetValueOrNull(TutorialHook.HookType.DISABLE_ALL_INTERACTIVITY));
    }

    protected virtual void OnDisable()
    {
        // Skips unsubscribing when there is no tutorial controller instance.
        if (TutorialController.Instance != null)
        {
            TutorialController.Instance.activeHooksByType.RemoveObservationOnKey(TutorialHook.HookType.HIGHLIGHT_GAMEOBJECT, OnObjectHighlightTutorialHook);
            TutorialController.Instance.activeHooksByType.RemoveObservationOnKey(TutorialHook.HookType.DISABLE_ALL_INTERACTIVITY, OnDisableInteractivityTutorialHook);
        }
    }

    // we only really need to check if the last one exists. This is an idempotent check
    public void OnObjectHighlightTutorialHook(HashSet<TutorialHook> oldHooks, HashSet<TutorialHook> newHooks)
    {
        // Ends up as the first UI item of the first string hook that resolves to at least one
        // item. Example: for hooks {an int hook, a string hook with no items, a string hook with
        // two items}, the int hook is skipped, the second finds nothing, and the first item of the
        // third is taken before both loops stop.
        TutorialUIItem uiItem = null;
        if (newHooks != null)
        {
            StringTutorialHook lastStringHook = null;
            foreach (TutorialHook hook in newHooks)
            {
                lastStringHook = hook as StringTutorialHook;
                if (lastStringHook != null)
                {
                    HashSet<TutorialUIItem> uiItems = TutorialController.Instance.GetTutorialUIItems(lastStringHook.strParameter, true);
                    if (uiItems != null)
                    {
                        foreach (TutorialUIItem item in uiItems)
                        {
                            uiItem = item;
                            break;
                        }
                        if (uiItem != null)
                            break;
                    }
                }
            }
        }

        // A highlight hook blocks input only when its string actually resolves to a UI item.
        disableByHighlight = (uiItem != null);
        inputBlocked = disableByHighlight || disableByInteractivity;
    }

    public void OnDisableInteractivityTutorialHook(HashSet<TutorialHook> oldHooks, HashSet<TutorialHook> newHooks)
    {
        // Any hook of this type, of whatever subtype, blocks input; a null or empty set clears the
        // flag.
        disableByInteractivity = newHooks != null && newHooks.Count > 0;
        inputBlocked = disableByHighlight || disableByInteractivity;
    }

    public override Camera UICamera
    {
        get
        {
            return NavigationController.Instance.uiCamera;
        }
    }

    protected override void OnBack(bool inputBlocked)
    {
        PopUi(inputBlocked);
    }

    /// <summary>
    /// Checks layers from top to bottom (popup, modal, dialog, menu, then the active city menu or
    /// realm context control, then the bottom HUD) and sends back only to the first one found. It
    /// returns true whenever some layer would take the back action, even when input is blocked, so
    /// a blocked press is still consumed. It returns false only when nothing can go back.
    /// </summary>
    protected bool PopUi(bool inputBlocked)
    {
        var screenController = KrakenScreenController.Instance;
        JALMELIO.UI.AbstractViewController controller = null;

        controller = screenController.TopPopup;
        if (controller != null)
        {
            if(!inputBlocked) controller.OnBack();
            return true;
        }

        controller = screenController.TopModal;
        if (controller != null)
        {
            if(!inputBlocked) controller.OnBack();
            return true;
        }

        controller = screenController.TopDialog;
        if (controller != null)
        {
            if(!inputBlocked) controller.OnBack();
            return true;
        }

        controller = screenController.TopMenu;
        if (controller != null)
        {
            if(!inputBlocked) controller.OnBack();
            return true;
        }

        // Both entries are dereferenced directly, so each must be assigned; only their activeSelf
        // state decides which one is used.
        JALMELIO.UI.AbstractViewController[] critControllers = {screenController.cityMenu, screenController.realmContextControl};
        foreach (var crit in critControllers)
        {
            if (crit.gameObject.activeSelf)
            {
                if(!inputBlocked) crit.OnBack();
                return true;
            }
        }
        
        if (screenController.bottomHud.CanBack())
        {
            // When input is not blocked, the HUD's own OnBack result becomes the return value.
            if (!inputBlocked)
                return screenController.bottomHud.OnBack();
            return true;
        }

        return false;
    }

    public virtual void Update()
    {
        // Each handler learns whether an earlier handler in the list already handled input this
        // frame; the OR keeps the value true once any handler reports true.
        var didProcessInput = false;
        foreach (var handler in inputHandlers)
        {
            didProcessInput |= handler.ProcessInput(this, didProcessInput, inputBlocked);
        }
    }

}
