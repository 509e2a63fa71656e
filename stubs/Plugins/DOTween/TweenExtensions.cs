// Stand-in for DOTween (Demigiant): controlling a tween once made (play, pause, kill, complete, state).
using DG.Tweening.Core;

namespace DG.Tweening
{
    public static class TweenExtensions
    {
        public static T Play<T>(this T t) where T : Tween
        {
            if (t != null && t.active && t.sequenceParent == null && !t.isComplete)
            {
                t.isPlaying = true;
            }
            return t;
        }

        public static T Pause<T>(this T t) where T : Tween
        {
            if (t != null && t.active && t.sequenceParent == null)
            {
                t.isPlaying = false;
            }
            return t;
        }

        public static void Kill(this Tween t, bool complete = false)
        {
            if (t == null || !t.active || t.sequenceParent != null)
            {
                return;
            }
            if (complete)
            {
                t.Complete(true);
            }
            TweenManager.Kill(t);
        }

        public static void Complete(this Tween t)
        {
            Complete(t, false);
        }

        /// <summary>
        /// Sends the tween to its end and fires its OnComplete; withCallbacks also fires the sequence
        /// callbacks jumped over.
        /// </summary>
        public static void Complete(this Tween t, bool withCallbacks)
        {
            if (t == null || !t.active || t.sequenceParent != null || t.isComplete || t.loops < 0)
            {
                return;
            }
            if (!t.EnsureStarted())
            {
                return;
            }
            t.elapsedDelay = t.delay;
            t.Goto(t.FullDuration, withCallbacks);
        }

        public static bool IsPlaying(this Tween t)
        {
            return t != null && t.active && t.isPlaying;
        }

        public static bool IsComplete(this Tween t)
        {
            return t != null && t.active && t.isComplete;
        }

        public static float Duration(this Tween t, bool includeLoops = true)
        {
            if (t == null)
            {
                return 0;
            }
            return includeLoops ? t.FullDuration : t.duration;
        }
    }
}
