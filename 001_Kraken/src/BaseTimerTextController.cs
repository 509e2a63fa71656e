using System;
using UnityEngine;

/// <summary>
/// Counts down on screen to a server time: writes the time left ("2h 5m") as it changes, and when
/// the time is reached writes the finished text (if any) and calls OnTimerFinishedAction once.
/// Subclasses put the text on their text component.
/// </summary>
public abstract class BaseTimerTextController : MonoBehaviour
{
    public Action OnTimerFinishedAction;

    private DateTime? endTime;
    private string finishedText;
    private long shownSeconds = -1;

    protected abstract void SetText(string text);

    public void StartTicking(DateTime endTime, string finishedText = null)
    {
        this.endTime = endTime;
        this.finishedText = finishedText;
        shownSeconds = -1;
        Tick();
    }

    /// <summary>
    /// Stops counting; the text stays as it is and no finish is reported.
    /// </summary>
    public void StopTicking()
    {
        endTime = null;
    }

    void Update()
    {
        Tick();
    }

    private void Tick()
    {
        if (!endTime.HasValue)
        {
            return;
        }

        TimeSpan remaining = endTime.Value - Singleton<TimeSyncStore>.Instance.CurrentServerTime;
        long seconds = (long)Math.Ceiling(remaining.TotalSeconds);
        if (seconds <= 0)
        {
            endTime = null;
            if (finishedText != null)
            {
                SetText(finishedText);
            }
            if (OnTimerFinishedAction != null)
            {
                OnTimerFinishedAction();
            }
            return;
        }

        if (seconds != shownSeconds)
        {
            shownSeconds = seconds;
            SetText(KrakenUtility.FormatAbbreviatedTimeSpan(TimeSpan.FromSeconds(seconds)));
        }
    }
}
