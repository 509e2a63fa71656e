using BootController.Bootstrap;
using Feedbee.GridsMX;
using Feedbee.GridsMX.StateMachinesMX.Transitions.Tweens;
using Valteren.Main;
using Valteren.Util;
using UnityEngine;

public interface IClanChestViewDelegate
{
    void CollectChest(UserClanChest userClanChest);
}
