using System;
using TMPro;
using UnityEngine;

/// <summary>
/// Rolls a number shown in a text from a start value up (or down) to an end value over a duration,
/// writing each value through a format ("{0}", "x{0}"), then calls back once at the end. Like
/// ProgressBarAnimationController, it is enabled only while rolling.
/// </summary>
public class CountAccumulationAnimationController : MonoBehaviour
{
    public TMP_Text textView;

    private int startAmount;
    private int endAmount;
    private float accumulationStart;
    private float accumulationDuration;
    private string format = "{0}";
    private Action animationCompleteCallback;

    void Awake()
    {
        if (textView == null)
        {
            textView = GetComponent<TMP_Text>();
        }
        // Update only runs between StartAccumulating and the end of the roll.
        enabled = false;
    }

    /// <summary>
    /// Shows amount at once, stopping a roll in progress.
    /// </summary>
    public void ForceDisplayValue(int amount, string format)
    {
        this.enabled = false;
        this.format = format ?? "{0}";
        Display(amount);
    }

    /// <summary>
    /// Rolls from startAmount to endAmount in duration seconds.
    /// </summary>
    public void StartAccumulating(int endAmount, int startAmount, float duration, string format, Action animationCompleteCallback = null)
    {
        this.startAmount = startAmount;
        this.endAmount = endAmount;
        this.accumulationStart = Time.time;
        this.accumulationDuration = duration;
        this.format = format ?? "{0}";
        this.animationCompleteCallback = animationCompleteCallback;

        Display(startAmount);
        this.enabled = true;
    }

    void Update()
    {
        // A duration of 0 or less goes straight to the end value.
        if (Time.time < accumulationStart + accumulationDuration)
        {
            float ratio = (Time.time - accumulationStart) / accumulationDuration;
            Display(Mathf.RoundToInt(Mathf.Lerp(startAmount, endAmount, ratio)));
        }
        else
        {
            Display(endAmount);
            // Disabled before the callback, so a callback starting a new roll is not undone.
            this.enabled = false;
            if (animationCompleteCallback != null)
            {
                animationCompleteCallback();
            }
        }
    }

    private void Display(int amount)
    {
        if (textView != null)
        {
            textView.text = string.Format(format, KrakenUtility.FormatDecimal(amount, false, false));
        }
    }
}
