/*
 * Base class for dialogs that passes each transition (present, dismiss, reveal, cover) to the
 * parent screen controller, cast to BaseKrakenScreenController. While the dialog is presented or
 * revealed, it registers a UI tutorial trigger named after its concrete class, and it removes that
 * trigger on hide. On pop it releases the assets queried for this dialog. Its back button is
 * visible only when another dialog is stacked beneath it.
 */
using UnityEngine;
using JALMELIO.UI;
using System;

public abstract class KrakenDialogController : AbstractDialogController {

    [Header("Dialog Components")]
    public ViewControllerTransitionType transitionType = ViewControllerTransitionType.Slide;

    private StringTutorialTrigger _uiTrigger;
    /// <summary>
    /// The trigger is built once per instance on first access. Its parameter is the runtime class
    /// name, so each subclass reports its own name rather than KrakenDialogController.
    /// </summary>
    protected TutorialTrigger uiTrigger
    {
        get
        {
            if (_uiTrigger == null)
            {
                _uiTrigger = new StringTutorialTrigger();
                _uiTrigger.triggerType = TutorialTrigger.TriggerType.UI_TRIGGER;
                _uiTrigger.strParameter = GetType().Name;
            }
            return _uiTrigger;
        }
    }

    public GameObject dialogBackButton;
    protected AssetStore assetStore {
		get {return AssetStore.Instance;}
	}

	public override void OnPush()
	{
        if (dialogBackButton != null) {

            // DialogCount includes this dialog, so a count of 1 hides the back button and a count
            // of 2 or more shows it.
            dialogBackButton.SetActive((parentScreenController.DialogCount > 1));
        }
	}

	public override void OnPop()
	{
		assetStore.ClearQueriedAssets (this);
	}

	public override void OnBack ()
	{
		// Back is handled only by the topmost layer, so any popup or modal above this dialog takes
		// precedence, and the dialog must also be TopDialog.
		if (parentScreenController.TopPopup == null && parentScreenController.TopModal == null && parentScreenController.TopDialog == this) {
			parentScreenController.HideDialog();
		}
	}

	public override void OnPresent()
	{
        base.OnPresent();
        if (TutorialController.RunningInstance != null)
        {
            TutorialController.Instance.AddTrigger(uiTrigger);
        }
    }

	public override void OnReveal()
	{
        base.OnReveal();
        if (TutorialController.RunningInstance != null)
        {
            TutorialController.Instance.AddTrigger(uiTrigger);
        }
    }

	public override void OnHide()
	{
        base.OnHide();
        if (TutorialController.RunningInstance != null)
        {
            TutorialController.Instance.RemoveTrigger(uiTrigger);
        }
    }

	/// <summary>
	/// This cast, and the three below it, throws InvalidCastException if the parent is not a
	/// BaseKrakenScreenController.
	/// </summary>
	public override void Present(Action onComplete)
    {
		((BaseKrakenScreenController)parentScreenController).PresentDialog (this, onComplete);
	}

	public override void Dismiss(Action onComplete)
    {
		((BaseKrakenScreenController)parentScreenController).DismissDialog (this, onComplete);
	}

	public override void Reveal(Action onComplete)
    {
		((BaseKrakenScreenController)parentScreenController).RevealDialog (this, onComplete);
	}

	public override void Cover(Action onComplete)
    {
		((BaseKrakenScreenController)parentScreenController).CoverDialog (this, onComplete);
	}

	public virtual void OnBackButtonClicked()
	{
		AudioController.Instance.PlayInterfaceGenericBack ();
		parentScreenController.HideDialog();
	}

	/// <summary>
	/// Unlike the back button, which hides one dialog, this hides the whole dialog stack.
	/// </summary>
	public virtual void OnCloseButtonClicked()
	{
		parentScreenController.HideDialogs();
	}
}
