/*
 * On state entry, reports the owner, the FSM and its new active state to a
 * PlayMakerFSMStateNotifier on the same object. The notifier relays the report to StateChanged
 * subscribers. A missing notifier or an event with no subscribers makes the report a no-op, and
 * the action always finishes in the same frame.
 */
using UnityEngine;
using HutongGames.PlayMaker;
using Tooltip = HutongGames.PlayMaker.TooltipAttribute;

[ActionCategory("GenericStateCallbacks")]
[Tooltip("Notify observers that a state has changed")]
public class GenericStateChangeAction : FsmStateAction
{
	public override void OnEnter()
	{
		base.OnEnter();

		PlayMakerFSMStateNotifier notifier = Owner.GetComponent<PlayMakerFSMStateNotifier>();

		if(notifier != null)
		{
			notifier.OnStateChanged(Owner, Fsm, Fsm.ActiveState);
		}

		Finish();
	}
}

public class PlayMakerFSMStateNotifier : MonoBehaviour
{
	public delegate void StateChangedHandler(GameObject gameObject, Fsm fsm, FsmState newState);
	public event StateChangedHandler StateChanged;

	public void OnStateChanged(GameObject gameObject, Fsm fsm, FsmState newState)
	{
		if (StateChanged != null)
		{
			StateChanged(gameObject, fsm, newState);
		}
	}
}
