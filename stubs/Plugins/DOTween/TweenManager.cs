// Stand-in for DOTween (Demigiant): the list of running tweens and the hidden object whose Update moves them.
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening.Core
{
    internal static class TweenManager
    {
        private static readonly List<Tween> tweens = new List<Tween>();
        private static DOTweenComponent component;

        /// <summary>Registers a new tween; it starts on the next update of the frame loop.</summary>
        internal static void Add(Tween tween)
        {
            EnsureComponent();
            tweens.Add(tween);
        }

        internal static void Remove(Tween tween)
        {
            tweens.Remove(tween);
        }

        /// <summary>Ends a tween: it stops where it is, fires OnKill and leaves the update list.</summary>
        internal static void Kill(Tween tween)
        {
            if (!tween.active)
            {
                return;
            }
            tween.active = false;
            tween.isPlaying = false;
            tweens.Remove(tween);
            Sequence sequence = tween as Sequence;
            if (sequence != null)
            {
                sequence.KillChildren();
            }
            if (tween.onKill != null)
            {
                tween.onKill();
            }
        }

        internal static void Update(float deltaTime)
        {
            Tween[] running = tweens.ToArray();
            for (int i = 0; i < running.Length; i++)
            {
                Tween tween = running[i];
                if (!tween.active || tween.sequenceParent != null)
                {
                    continue;
                }
                // Safe mode, as the library runs by default: a tween whose target was destroyed, or
                // whose setter or callback throws, is killed instead of breaking the loop.
                Object unityTarget = tween.target as Object;
                if (tween.target != null && unityTarget == null && tween.target is Object)
                {
                    Kill(tween);
                    continue;
                }
                try
                {
                    tween.Advance(deltaTime);
                }
                catch (System.Exception e)
                {
                    Debug.LogWarning("DOTween: a tween was killed because it raised " + e);
                    Kill(tween);
                }
            }
        }

        /// <summary>The running tweens (not nested in a sequence) whose target is the given object.</summary>
        internal static List<Tween> WithTarget(object target)
        {
            List<Tween> result = new List<Tween>();
            for (int i = 0; i < tweens.Count; i++)
            {
                Tween tween = tweens[i];
                if (tween.active && tween.sequenceParent == null && tween.target != null && Equals(tween.target, target))
                {
                    result.Add(tween);
                }
            }
            return result;
        }

        internal static void ComponentDestroyed(DOTweenComponent destroyed)
        {
            if (ReferenceEquals(component, destroyed))
            {
                component = null;
                tweens.Clear();
            }
        }

        private static void EnsureComponent()
        {
            if (component == null)
            {
                // A new engine session (the old object was destroyed): the old tweens went with it.
                tweens.Clear();
                GameObject gameObject = new GameObject("[DOTween]");
                Object.DontDestroyOnLoad(gameObject);
                component = gameObject.AddComponent<DOTweenComponent>();
            }
        }
    }

    /// <summary>Lives on the hidden [DOTween] object and moves every tween once a frame.</summary>
    public class DOTweenComponent : MonoBehaviour
    {
        private void Update()
        {
            TweenManager.Update(Time.deltaTime);
        }

        private void OnDestroy()
        {
            TweenManager.ComponentDestroyed(this);
        }
    }
}
