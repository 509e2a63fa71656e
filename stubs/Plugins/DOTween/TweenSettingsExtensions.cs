// Stand-in for DOTween (Demigiant): the chained settings of a tween and the building of sequences.
using System;
using DG.Tweening.Core;
using DG.Tweening.Plugins.Core.PathCore;
using DG.Tweening.Plugins.Options;
using UnityEngine;

namespace DG.Tweening
{
    public static class TweenSettingsExtensions
    {
        // Settings can only be changed before the tween starts (or, for callbacks, at any time).
        private static bool CanSetup(Tween t)
        {
            return t != null && t.active && !t.startupDone;
        }

        public static T SetEase<T>(this T t, Ease ease) where T : Tween
        {
            if (t != null && t.active)
            {
                t.easeType = ease;
            }
            return t;
        }

        public static T SetEase<T>(this T t, Ease ease, float overshoot) where T : Tween
        {
            if (t != null && t.active)
            {
                t.easeType = ease;
                t.easeOvershootOrAmplitude = overshoot;
            }
            return t;
        }

        public static T SetDelay<T>(this T t, float delay) where T : Tween
        {
            if (CanSetup(t))
            {
                t.delay = delay;
            }
            return t;
        }

        public static T SetLoops<T>(this T t, int loops) where T : Tween
        {
            if (CanSetup(t))
            {
                t.loops = loops < -1 ? -1 : (loops == 0 ? 1 : loops);
            }
            return t;
        }

        public static T SetLoops<T>(this T t, int loops, LoopType loopType) where T : Tween
        {
            if (CanSetup(t))
            {
                t.loops = loops < -1 ? -1 : (loops == 0 ? 1 : loops);
                t.loopType = loopType;
            }
            return t;
        }

        public static T SetSpeedBased<T>(this T t) where T : Tween
        {
            return SetSpeedBased(t, true);
        }

        public static T SetSpeedBased<T>(this T t, bool isSpeedBased) where T : Tween
        {
            if (CanSetup(t) && !(t is Sequence))
            {
                t.isSpeedBased = isSpeedBased;
            }
            return t;
        }

        public static T SetRelative<T>(this T t) where T : Tween
        {
            if (CanSetup(t) && !(t is Sequence))
            {
                t.isRelative = true;
            }
            return t;
        }

        public static T OnStart<T>(this T t, TweenCallback action) where T : Tween
        {
            if (t != null && t.active)
            {
                t.onStart = action;
            }
            return t;
        }

        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween
        {
            if (t != null && t.active)
            {
                t.onComplete = action;
            }
            return t;
        }

        public static T OnKill<T>(this T t, TweenCallback action) where T : Tween
        {
            if (t != null && t.active)
            {
                t.onKill = action;
            }
            return t;
        }

        public static T OnWaypointChange<T>(this T t, TweenCallback<int> action) where T : Tween
        {
            if (t != null && t.active)
            {
                t.onWaypointChange = action;
            }
            return t;
        }

        public static Sequence Append(this Sequence s, Tween t)
        {
            if (CanSetup(s))
            {
                s.InsertTween(s.duration, t);
            }
            return s;
        }

        public static Sequence Join(this Sequence s, Tween t)
        {
            if (CanSetup(s))
            {
                s.InsertTween(s.lastInsertPosition, t);
            }
            return s;
        }

        public static Sequence Insert(this Sequence s, float atPosition, Tween t)
        {
            if (CanSetup(s))
            {
                s.InsertTween(atPosition, t);
            }
            return s;
        }

        public static Sequence AppendInterval(this Sequence s, float interval)
        {
            if (CanSetup(s))
            {
                s.AppendInterval(interval);
            }
            return s;
        }

        public static Sequence AppendCallback(this Sequence s, TweenCallback callback)
        {
            if (CanSetup(s) && callback != null)
            {
                s.InsertCallback(s.duration, callback);
            }
            return s;
        }

        public static Sequence InsertCallback(this Sequence s, float atPosition, TweenCallback callback)
        {
            if (CanSetup(s) && callback != null)
            {
                s.InsertCallback(atPosition, callback);
            }
            return s;
        }

        /// <summary>Closes the path and locks axes of the position or of the look-ahead rotation.</summary>
        public static TweenerCore<Vector3, Path, PathOptions> SetOptions(this TweenerCore<Vector3, Path, PathOptions> t, bool closePath, AxisConstraint lockPosition = AxisConstraint.None, AxisConstraint lockRotation = AxisConstraint.None)
        {
            if (CanSetup(t))
            {
                t.plugOptions.isClosedPath = closePath;
                t.plugOptions.lockPositionAxis = lockPosition;
                t.plugOptions.lockRotationAxis = lockRotation;
            }
            return t;
        }

        /// <summary>Turns the target to look at the point lookAhead (a share of the path) ahead of it.</summary>
        public static TweenerCore<Vector3, Path, PathOptions> SetLookAt(this TweenerCore<Vector3, Path, PathOptions> t, float lookAhead)
        {
            // Only the look-ahead share is taken here, whereas DOTween's SetLookAt also accepts a
            // forward direction, an up axis and a stable Z rotation.
            if (CanSetup(t))
            {
                t.plugOptions.hasLookAt = true;
                t.plugOptions.lookAhead = Math.Max(lookAhead, 0.0001f);
            }
            return t;
        }
    }
}
