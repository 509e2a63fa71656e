// Stand-in for PlayMaker (Hutong Games): the standard action "iTween Move To" (moves the owner with iTween, then sends finishEvent).
using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
    [ActionCategory("iTween")]
    [Tooltip("Changes a GameObject's position over time to a supplied destination.")]
    public class iTweenMoveTo : FsmStateAction
    {
        [Tooltip("Move to a transform position; with vectorPosition set, that is an offset from it.")]
        public FsmGameObject transformPosition = new FsmGameObject { IsNone = true };

        [Tooltip("Position the GameObject will animate to.")]
        public FsmVector3 vectorPosition = new FsmVector3 { IsNone = true };

        [Tooltip("The time in seconds the animation will take to complete.")]
        public FsmFloat time = 1f;

        [Tooltip("The time in seconds the animation will wait before beginning.")]
        public FsmFloat delay = 0f;

        [Tooltip("Can be used instead of time to allow animation based on speed.")]
        public FsmFloat speed = new FsmFloat { IsNone = true };

        [Tooltip("World or local space.")]
        public Space space = Space.World;

        public iTween.EaseType easeType = iTween.EaseType.linear;

        [Tooltip("Event sent when the animation has finished.")]
        public FsmEvent finishEvent;

        private iTween tween;

        public override void OnEnter()
        {
            GameObject go = Owner;
            if (go == null)
            {
                Finish();
                return;
            }
            Transform transform = go.transform;
            bool local = space == Space.Self;
            Vector3 target = vectorPosition.IsNone ? Vector3.zero : vectorPosition.Value;
            GameObject reference = transformPosition.IsNone ? null : transformPosition.Value;
            if (reference != null)
            {
                target = (!local || transform.parent == null)
                    ? reference.transform.position + target
                    : transform.parent.InverseTransformPoint(reference.transform.position) + target;
            }
            Vector3 start = local ? transform.localPosition : transform.position;
            float duration = time.Value;
            if (!speed.IsNone)
            {
                duration = speed.Value > 0 ? (target - start).magnitude / speed.Value : 0;
            }
            tween = iTween.Launch(go, null, duration, delay.IsNone ? 0 : delay.Value, easeType, p =>
            {
                Vector3 position = start + (target - start) * p;
                if (local)
                {
                    transform.localPosition = position;
                }
                else
                {
                    transform.position = position;
                }
            }, OnTweenComplete);
        }

        public override void OnExit()
        {
            // The tween is always stopped when the state exits, and it plays once, unlike
            // PlayMaker's action, which has a loop type and a choice of whether to stop on exit.
            if (tween != null)
            {
                tween.Stop();
                tween = null;
            }
        }

        private void OnTweenComplete()
        {
            tween = null;
            Finish();
            Fsm.Event(finishEvent);
        }
    }
}
