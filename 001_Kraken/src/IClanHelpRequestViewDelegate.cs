/*
 * Callbacks for a help request's avatar click and its help click, which comes with a tween target.
 */
using UnityEngine;
using UnityEngine.UI;

public interface IClanHelpRequestViewDelegate
{
    void OnAvatarClicked(TimerHelpRequest request);

    void OnHelpClicked(string requestKey, TimerHelpRequest request, CanvasGroup tweenTarget);
}
