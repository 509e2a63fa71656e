/*
 * Passes PlayMaker FSM state changes on to anyone subscribed to StateChanged. When nothing is
 * subscribed, OnStateChanged does nothing.
 */
using UnityEngine;
using HutongGames.PlayMaker;

public class RealmCharacterStateController : MonoBehaviour {
    public delegate void StateChangedHandler(FsmState newState);
    public event StateChangedHandler StateChanged;
    
    public void OnStateChanged(FsmState newState) {
        if (StateChanged != null) {
            StateChanged(newState);
        }
    }
}
