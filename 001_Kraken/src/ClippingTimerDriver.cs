/*
 * On each tracker tick, sets an Image's fillAmount to the elapsed fraction of the timer, or to the
 * remaining fraction when countdown is set, optionally remapped through timerToClippingCurve. A
 * STATE_CLEANED notification calls Setup(null), which unsubscribes and clears the tracker.
 */
using UnityEngine;
using UnityEngine.UI;

using JALMELIO.Extension;
using JALMELIO.Observation;
using JALMELIO.Utility;


public class ClippingTimerDriver : MonoBehaviour
{
	protected Image imageView;
	protected AbstractTimerTracker tracker;
	public bool countdown = false;
	public AnimationCurve timerToClippingCurve;

	void Awake()
	{
		imageView = this.GetComponent<Image>();
	}

	#region Unity API - Observation
	void OnEnable()
	{
		if(this.gameObject.activeInHierarchy && this.tracker != null)
		{
			this.tracker.ObserveTicks(new ObserverCallback(OnTick));
			this.tracker.ObserveState(new TimerStateCallback(OnStateUpdate), true);
		}
	}

	void OnDisable()
	{
		if(this.tracker != null)
		{
			this.tracker.RemoveTickObservation(new ObserverCallback(OnTick));
			this.tracker.RemoveStateObservation(new TimerStateCallback(OnStateUpdate));
		}
	}
	#endregion

	#region Setup
	public void Setup(AbstractTimerTracker tracker)
	{
		if(this.tracker != null && this.tracker != tracker)
		{
			OnDisable();
			this.tracker = null;
		}

		if(this.tracker == null && tracker != null)
		{
			this.tracker = tracker;

			OnEnable();
		}
		else
		{
			// Covers both a null tracker and the tracker already held; neither case subscribes
			// again.
			this.tracker = tracker;
			OnStateUpdate(TimerState.STATE_UNSTARTED);
		}
	}
	#endregion

	#region Observation Callbacks
	public void OnStateUpdate(TimerState state)
	{
		if(state == TimerState.STATE_CLEANED)
		{
			Setup(null);
		}
	}

	public void OnTick()
	{
		float ratio = 0f;
		if(!countdown)
		{
			// For example, 30 of 120 seconds left gives 1 - 0.25 = 0.75 here, and 0.25 with
			// countdown.
			ratio = 1f - (float)tracker.GetTimeRemaining() / (float)tracker.GetDuration();
		}
		else
		{
			ratio = (float)tracker.GetTimeRemaining() / (float)tracker.GetDuration();
		}
		if(timerToClippingCurve != null)
		{
			imageView.fillAmount = timerToClippingCurve.Evaluate(ratio);
		}
		else
		{
			imageView.fillAmount = ratio;
		}
	}
	#endregion
}
