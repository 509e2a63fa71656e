using Feedbee.GridsMX;
using Feedbee.GridsMX.StateMachinesMX.Transitions.Tweens;
using BootController.Bootstrap;
using Valteren.Main;
using Valteren.UI.View;
using UnityEngine;
using Tacticsoft;
using BootController.Mood;
using strange.extensions.context.impl;
using Valteren.Game;
using ModelCloner = Valteren.UI.View.ModelCloner;

public interface IClanDialogItemDelegate
{
    void OnHeaderExpanded(bool expanded);
}
