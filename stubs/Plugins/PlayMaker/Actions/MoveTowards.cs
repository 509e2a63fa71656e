// Stand-in for PlayMaker (Hutong Games): the standard action "Move Towards" (moves the owner to a target at a top speed).
using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
    [ActionCategory("Transform")]
    [Tooltip("Moves a Game Object towards a Target. Optionally sends an event when successful.")]
    public class MoveTowards : FsmStateAction
    {
        [Tooltip("A target GameObject to move towards.")]
        public FsmGameObject targetObject = new FsmGameObject();

        [Tooltip("The maximum movement speed in units per second.")]
        public FsmFloat maxSpeed = 10f;

        [Tooltip("Distance at which the move is considered finished, and the Finish Event is sent.")]
        public FsmFloat finishDistance = 1f;

        [Tooltip("Event to send when the Finish Distance is reached.")]
        public FsmEvent finishEvent;

        public override void OnUpdate()
        {
            GameObject go = Owner;
            // Only a target object is read here, unlike PlayMaker's action, which also takes a
            // target position and can ignore the vertical axis.
            GameObject target = targetObject.Value;
            if (go == null || target == null)
            {
                return;
            }
            Vector3 position = go.transform.position;
            Vector3 goal = target.transform.position;
            if ((goal - position).magnitude <= finishDistance.Value)
            {
                Finish();
                Fsm.Event(finishEvent);
                return;
            }
            go.transform.position = Vector3.MoveTowards(position, goal, maxSpeed.Value * Time.deltaTime);
        }
    }
}
