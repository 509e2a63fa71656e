/*
 * Handler notified when a PlayMaker FSM on a GameObject changes state.
 */
using HutongGames.PlayMaker;
using UnityEngine;

public interface IPlaymakerFSMStateChangedHandler
{
    void OnFsmStateChanged(GameObject owner, Fsm fsm, FsmState newState);
}
