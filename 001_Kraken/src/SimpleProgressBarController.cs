/*
 * Fills a bar from a start and completion timestamp, checked each frame against the synced server
 * time, and prints the time left. Setup starts the countdown, while SetupEmpty and SetupFull stop
 * it at a fixed fill. When time runs out, the bar is set full and the text to zeros once.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class SimpleProgressBarController : MonoBehaviour
{
    public Image currentProgress;
    public Text timeLeftText;

    private DateTime completionDateTime;
    private int totalDuration;
    private bool running;
    private bool complete;

    public void Setup(int startDate, int completionDate)
    {
        running = true;
        complete = false;
        completionDateTime = BaseUtility.TimestampToDateTime(completionDate);
        // Kept at a minimum of one second so the progress division in Update never divides by
        // zero.
        totalDuration = Mathf.Max(completionDate - startDate, 1);
    }

    public void SetupEmpty()
    {
        running = false;
        SetProgress(0.0f);
        timeLeftText.text = string.Empty;
    }

    public void SetupFull()
    {
        running = false;
        SetProgress(1.0f);
        timeLeftText.text = string.Empty;
    }

    private void Update()
    {
        if (!running)
            return;

        var currentDateTime = Singleton<TimeSyncStore>.Instance.CurrentServerTime;

        // Truncated to whole seconds, so the text changes about once per second.
        int timeLeftSeconds = (int)(completionDateTime - currentDateTime).TotalSeconds;
        if (timeLeftSeconds > 0)
        {
            TimeSpan timeLeftSpan = new TimeSpan(0, 0, timeLeftSeconds);
            string timeString = timeLeftSpan.ToString();
            // Redraws only when the shown string changes. Example: a 100-second job with 25
            // seconds left fills to 1 - 25/100 = 0.75.
            if (timeString != timeLeftText.text)
            {
                float progress = Mathf.Clamp(1.0f - (timeLeftSeconds / (float)totalDuration), 0.0f, 1.0f);
                SetProgress(progress);

                timeLeftText.text = timeString;
            }
        }
        else if(!complete)
        {
            complete = true;
            SetProgress(1.0f);
            timeLeftText.text = "00:00:00";
        }
    }

    public void SetProgress(float progress)
    {
        // Fill width comes from anchorMax.x alone, as a fraction of the parent's width.
        currentProgress.rectTransform.anchorMax = new Vector2(progress, currentProgress.rectTransform.anchorMax.y);
    }
}
