/*
 * Drives a ButtonStyleController, a label and two images from an AbstractTimerTracker's state, and
 * forwards clicks to the callbacks given to Setup. OnStateUpdate picks the style, text, sprites
 * and interactability for each state. In STATE_RUNNING with a dynamic speed-up cost, it turns on
 * tick observation through NeedTicks so that OnTickUpdate keeps the cost label current. Setup,
 * OnEnable and OnDisable move the state and tick subscriptions between trackers, and OnClick
 * dispatches on the tracker's current State.
 */
using UnityEngine;
using UnityEngine.UI;

using JALMELIO.Extension;
using JALMELIO.Observation;
using JALMELIO.Utility;


[RequireComponent(typeof(ButtonStyleController))]
public class ButtonStyleTimerDriver : MonoBehaviour
{
	public ButtonStyleEnum unstartedStyle	= ButtonStyleEnum.BUTTON_STYLE_ROUND_GREEN;
	/// <summary>
	/// The LocalizedString fields are not serialized, so these initializer values are always used
	/// and the inspector cannot change them.
	/// </summary>
	[System.NonSerialized]
	public LocalizedString unstartedText	= "UNSTARTED";
	[System.NonSerialized]
	public LocalizedString startText		= "START";
	public ButtonStyleEnum helpStyle		= ButtonStyleEnum.BUTTON_STYLE_ROUND_PINK;
	[System.NonSerialized]
	public LocalizedString helpText			= "GET HELP";
	/// <summary>
	/// Used as the TMP label margin in STATE_HELPABLE, but only when customStyle is set; otherwise
	/// HelpTextMargin returns a fixed value equal to this default.
	/// </summary>
	public Vector4 helpTextMargin			= new Vector4(-16, 0, 0);
	public ButtonStyleEnum speedupStyle		= ButtonStyleEnum.BUTTON_STYLE_ROUND_YELLOW;
	[System.NonSerialized]
	public LocalizedString runningText		= "RUNNING";
	[System.NonSerialized]
	public LocalizedString speedupText		= "SPEEDUP";
	public Vector4 speedupTextMargin		= new Vector4(-18, 0, 0);
	public ButtonStyleEnum freeStyle		= ButtonStyleEnum.BUTTON_STYLE_ROUND_PURPLE;
	[System.NonSerialized]
	public LocalizedString freeText			= "FREE!";
	public ButtonStyleEnum completeStyle	= ButtonStyleEnum.BUTTON_STYLE_ROUND_PURPLE;
	[System.NonSerialized]
	public LocalizedString completeText		= "COLLECT!";

	public GameObject leftImageContainer;
	public Image leftImage;
	public Text textContent;
	public TMPro.TMP_Text tmpContent;
	public GameObject rightImageContainer;
	public Image rightImage;

	/// <summary>
	/// When false, the style and margin properties below ignore the inspector fields and return
	/// fixed defaults equal to the initializers above.
	/// </summary>
	public bool customStyle;
	public Font font;
	public Sprite helpSprite;
	public Sprite speedupSprite;

	ButtonStyleEnum UnstartedStyle { get { return (customStyle) ? unstartedStyle : ButtonStyleEnum.BUTTON_STYLE_ROUND_GREEN;}}
	ButtonStyleEnum HelpStyle { get { return (customStyle) ? helpStyle : ButtonStyleEnum.BUTTON_STYLE_ROUND_PINK;}}
	Vector4 HelpTextMargin { get { return (customStyle) ? helpTextMargin : new Vector4(-16, 0, 0);}}
	ButtonStyleEnum SpeedupStyle { get { return (customStyle) ? speedupStyle : ButtonStyleEnum.BUTTON_STYLE_ROUND_YELLOW;}}
	Vector4 SpeedupTextMargin { get { return (customStyle) ? speedupTextMargin : new Vector4(-18, 0, 0);}}
	ButtonStyleEnum FreeStyle { get { return (customStyle) ? freeStyle : ButtonStyleEnum.BUTTON_STYLE_ROUND_PURPLE;}}
	ButtonStyleEnum CompleteStyle { get { return (customStyle) ? completeStyle : ButtonStyleEnum.BUTTON_STYLE_ROUND_PURPLE;}}

	/// <summary>
	/// Writes to whichever of the legacy Text and TMP labels are assigned; the margin only reaches
	/// the TMP label.
	/// </summary>
	public void SetContentText(string text, Vector4 margin)
	{
		if(textContent != null)
		{
			textContent.text = text;
		}
		if(tmpContent != null)
		{
			tmpContent.text = text;
			tmpContent.margin = margin;
		}
	}

	#region Internals
	protected ButtonStyleController buttonController;
	protected AbstractTimerTracker tracker;
	protected bool _needTicks;
	protected ObserverCallback onStartClick;
	protected ObserverCallback onHelpClick;
	protected ObserverCallback onSpeedupClick;
	protected ObserverCallback onFreeClick;
	protected ObserverCallback onCompleteClick;
	protected ObserverCallback onTimerComplete;
	/// <summary>
	/// When set, STATE_RUNNING shows the fixed speed-up text instead of a jewel cost.
	/// </summary>
	bool linkSpeedupToInventory;

	protected bool _visible;
	public bool Visible
	{
	    get
		{ 
			return _visible; 
		}
    	set
    	{
			// Only a change toggles the components' enabled flags; the GameObjects' active state
			// is left alone.
			if(value != _visible)
			{
				_visible = value;
				leftImage.enabled = _visible;

				// Ideally would have LocalizedText componenent
				if(textContent != null)
				{
					textContent.enabled = _visible;
				}
				if(tmpContent != null)
				{
					tmpContent.enabled = _visible;
				}

				rightImage.enabled = _visible;
				
				if(this.GetComponent<Image>() != null)
				{
					this.GetComponent<Image>().enabled = _visible;
				}
			}
   		}
	}

	protected bool NeedTicks
	{
		get
		{
			return _needTicks;
		}
		set
		{
			// Subscribes or unsubscribes only when the value changes and a tracker is held. With
			// no tracker the flag is just stored, and OnEnable subscribes later.
			if(_needTicks != value)
			{
				_needTicks = value;
				if(tracker != null)
				{
    				if(value)
    				{
						tracker.ObserveTicks(new ObserverCallback(OnTickUpdate));
    				}
    				else
    				{
						tracker.RemoveTickObservation(new ObserverCallback(OnTickUpdate));
    				}
				}
			}
		}
	}
	#endregion

	#region Unity API
	void Awake()
	{
		buttonController = this.GetComponent<ButtonStyleController>();
		if(buttonController == null)
		{
			Logging.LogError("ButtonTimerDriver missing ButtonStyleController to drive!");
		}
		
		if(textContent != null)
		{
			textContent.font = font;
		}
		_needTicks = false;
		_visible = true;

		// Each container defaults to its image's own GameObject, so the SetActive calls in
		// OnStateUpdate always have a target.
		leftImageContainer = (leftImageContainer == null) ? leftImage.gameObject : leftImageContainer;
		rightImageContainer = (rightImageContainer == null) ? rightImage.gameObject : rightImageContainer;
	}
	#endregion

	#region Unity API - Observation
	void OnEnable()
	{
		if(this.gameObject.activeInHierarchy && this.tracker != null)
		{
			// Tick observation follows NeedTicks, so OnDisable removes exactly what was added
			// here.
			if(NeedTicks)
			{
				this.tracker.ObserveTicks(new ObserverCallback(OnTickUpdate));
			}
			this.tracker.ObserveState(new TimerStateCallback(OnStateUpdate), true);
		}
	}

	void OnDisable()
	{
		if(this.tracker != null)
		{
			this.tracker.RemoveStateObservation(new TimerStateCallback(OnStateUpdate));
			if(NeedTicks)
			{
				this.tracker.RemoveTickObservation(new ObserverCallback(OnTickUpdate));
			}
		}

		// Clears assets queried with this component as the key, as GetRewardBtnAsset does in
		// STATE_RUNNING.
		AssetStore.Instance.ClearQueriedAssets(this);
	}
	#endregion

	#region Setup
	public void Setup(AbstractTimerTracker tracker = null, ObserverCallback onStartClick=null, ObserverCallback onHelpClick=null, ObserverCallback onSpeedupClick=null, ObserverCallback onFreeClick=null, ObserverCallback onCompleteClick=null, ObserverCallback onTimerComplete=null, bool linkSpeedupToInventory = false)
	{
		// Callbacks are stored before any state update, so STATE_UNSTARTED chooses the start look
		// or the unstarted look from the new onStartClick.
		this.onStartClick = onStartClick;
		this.onHelpClick = onHelpClick;
		this.onSpeedupClick = onSpeedupClick;
		this.onFreeClick = onFreeClick;
		this.onCompleteClick = onCompleteClick;
		this.onTimerComplete = onTimerComplete;
		this.linkSpeedupToInventory = linkSpeedupToInventory;

		// Swapping to null redraws the button as unstarted here. The block below then sees no
		// change and skips, so the redraw happens once. Passing the tracker already held, or null
		// when none is held, redraws nothing.
		if(this.tracker != null && this.tracker != tracker)
		{
			OnDisable();
			this.tracker = null;
			if(tracker == null)
			{
				OnStateUpdate(TimerState.STATE_UNSTARTED);
			}
		}

		if(this.tracker != tracker)
		{
			this.tracker = tracker;
			if(tracker != null)
			{
				OnEnable();
			}
			else
			{
				OnStateUpdate(TimerState.STATE_UNSTARTED);
			}
		}
	}
	#endregion

	#region Observation Methods
	public void OnTickUpdate()
	{
		if(tracker != null && NeedTicks)
		{
			// The cost shown is at least 1; for example, a reported 0 displays as 1.
			int cost = Mathf.Max(tracker.GetSpeedupCost(), 1);
			SetContentText(KrakenUtility.FormatDecimal(cost, true, true), Vector4.zero);
		}
		else
		{
			// Also reached when a tick arrives while NeedTicks is false.
			Logging.LogError("Tick Update Called on ProgressBarTimerDriver without a timer tracker instance.");
		}
	}

	public void OnStateUpdate(TimerState state)
	{
		switch(state)
		{
			case TimerState.STATE_UNSTARTED:
				NeedTicks = false;
				// Without a start callback the button shows the unstarted text with the help
				// sprite and help style, and cannot be clicked.
				if(onStartClick != null)
				{
					SetContentText(startText, Vector4.zero);
					buttonController.SetStyle(UnstartedStyle);
					buttonController.interactable = true;
					leftImageContainer.SetActive(false);
				}
				else
				{
					leftImageContainer.SetActive(true);
					leftImage.sprite = helpSprite;
					SetContentText(unstartedText, Vector4.zero);
					buttonController.SetStyle(HelpStyle);
					buttonController.interactable = false;
				}
				rightImageContainer.SetActive(false);
				break;
			case TimerState.STATE_CLEANED:
				// Both observations are removed and the tracker is dropped before falling into
				// STATE_FINISHED. The NeedTicks change there therefore has no tracker to
				// unsubscribe from.
				tracker.RemoveStateObservation(new TimerStateCallback(OnStateUpdate));
				tracker.RemoveTickObservation(new ObserverCallback(OnTickUpdate));
				tracker = null;
				goto case TimerState.STATE_FINISHED;
			case TimerState.STATE_FINISHED:
				NeedTicks = false;
				// The complete look is applied only when a complete callback exists; otherwise the
				// previous look stays.
				if(onCompleteClick != null)
				{
					SetContentText(completeText, Vector4.zero);
					buttonController.SetStyle(CompleteStyle);
					buttonController.interactable = true;
					leftImageContainer.SetActive(false);
					rightImageContainer.SetActive(false);
				}
				// Runs on every STATE_FINISHED or STATE_CLEANED notification, so a cleaned timer
				// reports completion too.
				if(onTimerComplete != null)
				{
					onTimerComplete();
				}
				break;
			case TimerState.STATE_HELPABLE:
				NeedTicks = false;
				leftImageContainer.SetActive(true);
				leftImage.sprite = helpSprite;
				SetContentText(helpText, HelpTextMargin);
				buttonController.SetStyle(HelpStyle);
				buttonController.interactable = true;
				rightImageContainer.SetActive(false);
				break;
			case TimerState.STATE_RUNNING:
				leftImageContainer.SetActive(true);
				leftImage.sprite = speedupSprite;
				if(linkSpeedupToInventory)
				{
					NeedTicks = false;
					SetContentText(speedupText, SpeedupTextMargin);
					rightImageContainer.SetActive(false);
				}
				else
				{
					// Ticks are needed only for a timer that can be sped up and has a dynamic
					// cost. In that case OnTickUpdate writes the label, while a fixed cost is
					// written once below.
					NeedTicks = tracker.CanBeSpedUp() && tracker.IsDynamicSpeedupCost();
					rightImageContainer.SetActive(true);
					rightImage.sprite = AssetStore.Instance.GetRewardBtnAsset(this, Reward.Type.JEWEL);
					// A timer that cannot be sped up shows the running text with both images
					// hidden.
					if(!tracker.CanBeSpedUp())
					{
						SetContentText(runningText, Vector4.zero);
						leftImageContainer.SetActive(false);
						rightImageContainer.SetActive(false);
					}
					else if(!tracker.IsDynamicSpeedupCost())
					{
						string cost = KrakenUtility.FormatDecimal(tracker.GetSpeedupCost(), true, true);
						SetContentText(cost, Vector4.zero);
					}
				}
				buttonController.SetStyle(SpeedupStyle);
				// In either branch the button is clickable only while the tracker allows a
				// speed-up.
				buttonController.interactable = tracker.CanBeSpedUp();
				break;
			case TimerState.STATE_FREE:
				NeedTicks = false;
				SetContentText(freeText, Vector4.zero);
				buttonController.SetStyle(FreeStyle);
				buttonController.interactable = true;
				leftImageContainer.SetActive(false);
				rightImageContainer.SetActive(false);
				break;
		}
	}

	public void OnClick()
	{
		if(tracker != null)
		{
			// Dispatch reads the tracker's current State. With no tracker a click does nothing, so
			// onStartClick fires only while a tracker is in STATE_UNSTARTED.
			switch(tracker.State)
			{
				case TimerState.STATE_UNSTARTED:
					if(onStartClick != null)
					{
						onStartClick();
					}
					break;
				case TimerState.STATE_HELPABLE:
					if(onHelpClick != null)
					{
						onHelpClick();
					}
					break;
				case TimerState.STATE_RUNNING:
					if(onSpeedupClick != null)
					{
						onSpeedupClick();
					}
					break;
				case TimerState.STATE_FREE:
					if(onFreeClick != null)
					{
						onFreeClick();
					}
					break;
				case TimerState.STATE_FINISHED:
					if(onCompleteClick != null)
					{
						onCompleteClick();
					}
					break;
			}
		}
	}
	#endregion
}
