// Stand-in for DOTween (Demigiant): the static entry points (generic tweens, sequences, kill by target).
using System.Collections.Generic;
using DG.Tweening.Core;
using DG.Tweening.Plugins.Core;
using DG.Tweening.Plugins.Options;
using UnityEngine;

namespace DG.Tweening
{
    /// <summary>
    /// Builds tweens and sequences through TweenManager and the plugins, and acts on each tween
    /// TweenManager lists for a target: Kill optionally completes each one first, then removes it
    /// and returns how many there were; IsTweening finds any unfinished one, optionally only a
    /// playing one; CompleteAll finishes only unfinished ones and counts them.
    /// </summary>
    public static class DOTween
    {
        public static Sequence Sequence()
        {
            return new Sequence();
        }

        public static TweenerCore<float, float, FloatOptions> To(DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration)
        {
            return new TweenerCore<float, float, FloatOptions>(getter, setter, endValue, duration, new FloatPlugin());
        }

        public static TweenerCore<Vector2, Vector2, VectorOptions> To(DOGetter<Vector2> getter, DOSetter<Vector2> setter, Vector2 endValue, float duration)
        {
            return new TweenerCore<Vector2, Vector2, VectorOptions>(getter, setter, endValue, duration, new Vector2Plugin());
        }

        public static TweenerCore<Color, Color, ColorOptions> To(DOGetter<Color> getter, DOSetter<Color> setter, Color endValue, float duration)
        {
            return new TweenerCore<Color, Color, ColorOptions>(getter, setter, endValue, duration, new ColorPlugin());
        }

        public static TweenerCore<Rect, Rect, RectOptions> To(DOGetter<Rect> getter, DOSetter<Rect> setter, Rect endValue, float duration)
        {
            return new TweenerCore<Rect, Rect, RectOptions>(getter, setter, endValue, duration, new RectPlugin());
        }

        /// <summary>Tweens only the alpha of a colour.</summary>
        public static TweenerCore<Color, Color, ColorOptions> ToAlpha(DOGetter<Color> getter, DOSetter<Color> setter, float endValue, float duration)
        {
            TweenerCore<Color, Color, ColorOptions> t = new TweenerCore<Color, Color, ColorOptions>(getter, setter, new Color(0, 0, 0, endValue), duration, new ColorPlugin());
            t.plugOptions.alphaOnly = true;
            return t;
        }

        /// <summary>Kills every running tween of the target; with complete they first jump to their end.</summary>
        public static int Kill(object targetOrId, bool complete = false)
        {
            List<Tween> tweens = TweenManager.WithTarget(targetOrId);
            for (int i = 0; i < tweens.Count; i++)
            {
                if (complete)
                {
                    tweens[i].Complete(true);
                }
                TweenManager.Kill(tweens[i]);
            }
            return tweens.Count;
        }

        public static bool IsTweening(object targetOrId, bool alsoCheckIfIsPlaying = false)
        {
            List<Tween> tweens = TweenManager.WithTarget(targetOrId);
            for (int i = 0; i < tweens.Count; i++)
            {
                if (!tweens[i].isComplete && (!alsoCheckIfIsPlaying || tweens[i].isPlaying))
                {
                    return true;
                }
            }
            return false;
        }

        internal static int CompleteAll(object target, bool withCallbacks)
        {
            List<Tween> tweens = TweenManager.WithTarget(target);
            int completed = 0;
            for (int i = 0; i < tweens.Count; i++)
            {
                if (!tweens[i].isComplete)
                {
                    tweens[i].Complete(withCallbacks);
                    completed++;
                }
            }
            return completed;
        }
    }
}
