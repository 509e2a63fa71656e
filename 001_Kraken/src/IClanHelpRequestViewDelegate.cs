using Valteren.Main;
using UnityEngine;
using UnityEngine.UI;
using Feedbee.GridsMX;
using Feedbee.GridsMX.StateMachinesMX.Transitions.Tweens;
using BootController.Bootstrap;
using BootController.Mood;

public interface IClanHelpRequestViewDelegate
{
    void OnAvatarClicked(TimerHelpRequest request);

    void OnHelpClicked(string requestKey, TimerHelpRequest request, CanvasGroup tweenTarget);
}
