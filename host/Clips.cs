// The start: placeholder clips for the prefabs whose animators' clips (art, not here) end with events the game waits on.
using System;
using UnityEngine;

namespace Host
{
    /// <summary>
    /// A prefab's clips are art and not here; each placeholder keeps what the game's code relies on: the parameter that
    /// starts it, a short length, and the events it calls on its animator's object. The host gives each prefab its clips
    /// beside what it says of that prefab (Scenes).
    /// </summary>
    public static class Clips
    {
        /// <summary>
        /// A dialog's tray: the panel's animator sits with its tray, and its show, hide and redraw clips end with the
        /// transition; Skip (the state restored as the tray is enabled again) ends at once with none.
        /// </summary>
        public static void Tray(DialogTrayStateController tray)
        {
            tray.contextPanelAnimator = Animate(tray.gameObject, c =>
            {
                c.AddClip("Visible", true, Clip("Show", 0.25f, Event("ExecuteTransition", 0.25f)));
                c.AddClip("Visible", false, Clip("Hide", 0.25f, Event("ExecuteTransition", 0.25f)));
                c.AddClip("Redraw", Clip("Redraw", 0.25f, Event("ExecuteTransition", 0.25f)));
                c.AddClip("Skip", Clip("Skip", 0f));
            });
        }

        /// <summary>The object's animator (added if it has none), with a controller holding the given clips.</summary>
        public static Animator Animate(GameObject go, Action<RuntimeAnimatorController> clips)
        {
            Animator animator = go.GetComponent<Animator>() ?? go.AddComponent<Animator>();
            var controller = new RuntimeAnimatorController { name = go.name };
            clips(controller);
            animator.runtimeAnimatorController = controller;
            return animator;
        }

        public static AnimationClip Clip(string name, float length, params AnimationEvent[] events)
        {
            return new AnimationClip { name = name, length = length, events = events };
        }

        public static AnimationEvent Event(string functionName, float time)
        {
            return new AnimationEvent { functionName = functionName, time = time };
        }
    }
}
