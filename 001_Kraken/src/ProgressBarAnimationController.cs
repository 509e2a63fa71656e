/*
 * Animates a ProgressBarStyleController linearly from a start value to an end value over a
 * duration measured with Time.time, then snaps to the end value. The component keeps itself
 * disabled except while animating, so Update only runs between StartAccumulating and completion.
 * ForceDisplayValue stops any animation by disabling the component and sets the value directly,
 * without invoking either callback. An optional full-bar callback fires at most once per
 * animation, when the shown value first reaches MaxValue. The completion callback runs after the
 * final value has been applied.
 */
using UnityEngine;
using UnityEngine.UI;

public class ProgressBarAnimationController : MonoBehaviour
{

    // Components

    [Header("Components")]

    public ProgressBarStyleController progressBarToAnimate;
	public AnimationCurve accumulationCurve;

    // Animation

    public delegate void Callback();

	Callback animationCompleteCallback;

    bool progressBarFilledCallbackCalled;
    Callback progressBarFullCallback;

    float startAmount;
    float endAmount;

    float accumulationStart;
    float accumulationDuration;



    void Awake()
    {
        enabled = false;
    }

	public void ForceDisplayValue(float amount)
	{
		this.enabled = false;

		this.progressBarToAnimate.SetProgress(amount); 
       
	}

    public void StartAccumulating(float startAmount, float endAmount, float duration, Callback animationCompleteCallback = null, Callback progressBarFullCallback = null)
    {
        this.startAmount = startAmount;
        this.endAmount = endAmount;

        this.accumulationStart = Time.time;
        this.accumulationDuration = duration;

        this.animationCompleteCallback = animationCompleteCallback;
        this.progressBarFullCallback = progressBarFullCallback;

        // Treats the full notification as already sent when no full callback was given or the bar
        // already starts at or above MaxValue, so it never fires for a bar that began full.
        this.progressBarFilledCallbackCalled = (progressBarFullCallback == null || startAmount >= progressBarToAnimate.MaxValue);

        progressBarToAnimate.SetProgress(startAmount); 

        this.enabled = true;

    }

    void Update()
    {

        // With a zero or negative duration this is false on the first frame, so the bar jumps
        // straight to endAmount.
        if (Time.time < (accumulationStart + accumulationDuration))
        {

            float accumulationRatio = (Time.time - accumulationStart) / accumulationDuration;
			// Example: start 20, end 80, duration 2 s, 0.5 s elapsed gives ratio 0.25 and value
			// 35.
			float value = startAmount + (endAmount - startAmount) * accumulationRatio;

            progressBarToAnimate.SetProgress(value);

            if (!progressBarFilledCallbackCalled && (value >= progressBarToAnimate.MaxValue))
            {
                // We reached max value, notify 
                progressBarFullCallback();
                progressBarFilledCallbackCalled = true;
            }

        }
        else
        {

            progressBarToAnimate.SetProgress(endAmount); 


            this.enabled = false;

			// Catches the case where no interpolated frame reached MaxValue but the end value
			// does.
			if (!progressBarFilledCallbackCalled && endAmount >= progressBarToAnimate.MaxValue) {
				// We reached max value, notify 
				progressBarFullCallback ();
				progressBarFilledCallbackCalled = true;
			}

			if (animationCompleteCallback != null) {
				animationCompleteCallback ();
			}

        }
    }
}
