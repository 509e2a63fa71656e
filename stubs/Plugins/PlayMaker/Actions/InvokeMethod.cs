// Stand-in for PlayMaker (Hutong Games): the standard action "Invoke Method" (MonoBehaviour.Invoke on a component of the owner).
using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
    [ActionCategory("ScriptControl")]
    [Tooltip("Invokes a Method in a Behaviour attached to a Game Object.")]
    public class InvokeMethod : FsmStateAction
    {
        [Tooltip("The Behaviour that contains the method (its type name).")]
        public FsmString behaviour = new FsmString();

        [Tooltip("The name of the method to invoke.")]
        public FsmString methodName = new FsmString();

        [Tooltip("Optional time delay in seconds.")]
        public FsmFloat delay = 0f;

        public override void OnEnter()
        {
            // The owner is always the target here, unlike PlayMaker's action, which has a
            // GameObject field and options to repeat and to cancel on exit.
            GameObject go = Owner;
            MonoBehaviour component = go != null ? go.GetComponent(behaviour.Value) as MonoBehaviour : null;
            if (component == null)
            {
                Debug.LogError("InvokeMethod: " + (go != null ? go.name : "(no owner)") + " has no behaviour " + behaviour.Value);
            }
            else
            {
                component.Invoke(methodName.Value, delay.Value);
            }
            Finish();
        }
    }
}
