/*
 * Turns an AbstractTimerTracker's state into one of four icons and a ButtonStyleController style,
 * and routes clicks to the callbacks given to Setup. Setup moves the state subscription from the
 * old tracker to the new one by running OnDisable and then OnEnable. OnStateUpdate hides every
 * icon and shows at most one. OnClick later checks which icon is active, so what a click does
 * depends on the last drawn state.
 */
using UnityEngine;
using UnityEngine.UI;

using JALMELIO.Extension;
using JALMELIO.Observation;
using JALMELIO.Utility;


[RequireComponent(typeof(ButtonStyleController))]
public class ActivityMenuItemButtonStyleTimerDriver : MonoBehaviour
{
	public ButtonStyleEnum viewStyle	= ButtonStyleEnum.BUTTON_STYLE_ROUND_WHITE;
	public ButtonStyleEnum helpStyle	= ButtonStyleEnum.BUTTON_STYLE_ROUND_YELLOW;
	public ButtonStyleEnum speedUpStyle	= ButtonStyleEnum.BUTTON_STYLE_ROUND_YELLOW;
	public ButtonStyleEnum freespeedUpStyle	= ButtonStyleEnum.BUTTON_STYLE_ROUND_PURPLE;

	public Image helpIcon;
	public Image speedUpIcon;
	public Image freeSpeedUpIcon;
	public Image viewIcon;

	#region Internals
	protected ButtonStyleController buttonController;
	protected AbstractTimerTracker tracker;
	protected ObserverCallback onStartClick;
	protected ObserverCallback onHelpClick;
	protected ObserverCallback onSpeedupClick;
	protected ObserverCallback onFreeClick;
	protected ObserverCallback onViewClick;
	protected bool forceView = false;
	#endregion

	#region Unity API
	void Awake()
	{
		buttonController = this.GetComponent<ButtonStyleController>();
		if(buttonController == null)
		{
			Logging.LogError("ButtonTimerDriver missing ButtonStyleController to drive!");
		}
	}
	#endregion

	#region Unity API - Observation
	void OnEnable()
	{
		// Nothing is subscribed while the object is inactive. The subscription happens when Unity
		// enables the component later, or when Setup calls this after assigning a tracker.
		if(this.gameObject.activeInHierarchy && this.tracker != null)
		{
			this.tracker.ObserveState(new TimerStateCallback(OnStateUpdate), true);
		}
	}

	void OnDisable()
	{
		if(this.tracker != null)
		{
			// In C# a new delegate for the same method and instance compares equal, so this
			// matches the delegate registered in OnEnable.
			this.tracker.RemoveStateObservation(new TimerStateCallback(OnStateUpdate));
		}
	}
	#endregion

	#region Setup
	public void Setup(AbstractTimerTracker tracker, ObserverCallback onStartClick=null, ObserverCallback onHelpClick=null, ObserverCallback onSpeedupClick=null, ObserverCallback onFreeClick=null, ObserverCallback onCollectClick=null, ObserverCallback onViewClick=null, bool forceView = false)
	{
		this.onStartClick = onStartClick;
		this.onHelpClick = onHelpClick;
		this.onSpeedupClick = onSpeedupClick;
		this.onFreeClick = onFreeClick;
		this.onViewClick = onViewClick;
		this.forceView = forceView;

		// A different tracker is unsubscribed first. Passing the same tracker again keeps the
		// existing subscription, and only the callbacks and forceView are replaced.
		if(this.tracker != null && this.tracker != tracker)
		{
			OnDisable();
			this.tracker = null;
		}

		if(tracker != null)
		{
			if(this.tracker != tracker)
			{
				this.tracker = tracker;
				
				OnEnable();
			}
		}
		else
		{
			// With no tracker the button is drawn as STATE_UNSTARTED, which shows the view icon
			// and view style.
			OnStateUpdate(TimerState.STATE_UNSTARTED);
		}

		// Re-enables the button even if an earlier STATE_CLEANED update disabled it.
		buttonController.interactable = true;
	}
	#endregion

	#region Observation Methods
	public void OnStateUpdate(TimerState state)
	{
		// All icons start hidden so that at most one is visible after the switch. OnClick relies
		// on this while running to tell speed-up from view.
		viewIcon.gameObject.SetActive(false);
		helpIcon.gameObject.SetActive(false);
		speedUpIcon.gameObject.SetActive(false);
		freeSpeedUpIcon.gameObject.SetActive(false);

		#region Interactability
		buttonController.interactable = true;
		#endregion

		// forceView shows the view icon for every state except STATE_CLEANED, but OnClick still
		// dispatches by the tracker's state.
		if(forceView && state != TimerState.STATE_CLEANED)
		{
			viewIcon.gameObject.SetActive(true);
			buttonController.SetStyle(viewStyle);
			return;
		}

		switch(state)
		{
			case TimerState.STATE_UNSTARTED:
				viewIcon.gameObject.SetActive(true);
				buttonController.SetStyle(viewStyle);
				break;
			case TimerState.STATE_CLEANED:
				// The tracker is dropped here, so later clicks take the no-tracker branch of
				// OnClick. The button stays non-interactable until Setup runs again.
				tracker.RemoveStateObservation(new TimerStateCallback(OnStateUpdate));
				tracker = null;
				buttonController.interactable = false;
				break;
			case TimerState.STATE_HELPABLE:
				helpIcon.gameObject.SetActive(true);
				buttonController.SetStyle(helpStyle);
				break;
			case TimerState.STATE_RUNNING:
				// A running timer that cannot be sped up falls back to the view icon and view
				// style.
				if(tracker.CanBeSpedUp())
				{
					speedUpIcon.gameObject.SetActive(true);
					buttonController.SetStyle(speedUpStyle);
				}
				else
				{
					viewIcon.gameObject.SetActive(true);
					buttonController.SetStyle(viewStyle);
				}
				break;
			case TimerState.STATE_FREE:
				freeSpeedUpIcon.gameObject.SetActive(true);
				buttonController.SetStyle(freespeedUpStyle);
				break;
			case TimerState.STATE_FINISHED:
				viewIcon.gameObject.SetActive(true);
				buttonController.SetStyle(viewStyle);
				break;
		}
	}

	public void OnClick()
	{
		if(tracker != null)
		{
			// Dispatch uses the tracker's live State, not the last drawn state. STATE_UNSTARTED
			// and STATE_CLEANED have no case, so clicks in those states do nothing.
			switch(tracker.State)
			{
				case TimerState.STATE_HELPABLE:
					// After a forced view draw the help icon is hidden, so a click in
					// STATE_HELPABLE calls nothing.
					if(helpIcon.IsActive() && onHelpClick != null)
					{
						onHelpClick();
					}
					break;
				case TimerState.STATE_RUNNING:
					if(speedUpIcon.IsActive() && onSpeedupClick != null)
					{
						onSpeedupClick();
					}
					else if(viewIcon.IsActive() && onViewClick != null)
					{
						onViewClick();
					}
					break;
				case TimerState.STATE_FREE:
					if(onFreeClick != null)
					{
						onFreeClick();
					}
					break;
				case TimerState.STATE_FINISHED:
					if(onViewClick != null)
					{
						onViewClick();
					}
					break;
			}
		}
		else
		{
			// Reached only with no tracker, for example after Setup(null) or after STATE_CLEANED
			// cleared it.
			if(onStartClick != null)
			{
				onStartClick();
			}
		}
	}
	#endregion
}
