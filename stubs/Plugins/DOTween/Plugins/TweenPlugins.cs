// Stand-in for DOTween (Demigiant): how each kind of value is read, changed and written by a tweener.
using System;
using DG.Tweening.Core;
using DG.Tweening.Plugins.Options;
using UnityEngine;

namespace DG.Tweening.Plugins.Core
{
    internal abstract class TweenPlugin<T1, T2, TPlugOptions> where TPlugOptions : struct
    {
        internal abstract T2 ConvertToStartValue(TweenerCore<T1, T2, TPlugOptions> t, T1 value);

        internal abstract void SetRelativeEndValue(TweenerCore<T1, T2, TPlugOptions> t);

        internal abstract void SetChangeValue(TweenerCore<T1, T2, TPlugOptions> t);

        internal abstract float GetSpeedBasedDuration(TweenerCore<T1, T2, TPlugOptions> t, float unitsPerSecond);

        /// <summary>Writes the value for the eased position of a loop (incremental loops add one change a loop).</summary>
        internal abstract void SetValue(TweenerCore<T1, T2, TPlugOptions> t, int loopIndex, float easedPosition);

        internal virtual void Apply(TweenerCore<T1, T2, TPlugOptions> t, int loopIndex, float fromTime, float toTime, bool withCallbacks)
        {
            SetValue(t, t.loopType == LoopType.Incremental ? loopIndex : 0, t.EasedPosition(loopIndex, toTime));
        }
    }

    /// <summary>A plugin that tweens the very value it reads: the start value is the value read.</summary>
    internal abstract class SameTypeTweenPlugin<T, TPlugOptions> : TweenPlugin<T, T, TPlugOptions> where TPlugOptions : struct
    {
        internal override T ConvertToStartValue(TweenerCore<T, T, TPlugOptions> t, T value)
        {
            return value;
        }
    }

    internal class FloatPlugin : SameTypeTweenPlugin<float, FloatOptions>
    {
        internal override void SetRelativeEndValue(TweenerCore<float, float, FloatOptions> t)
        {
            t.endValue = t.startValue + t.endValue;
        }

        internal override void SetChangeValue(TweenerCore<float, float, FloatOptions> t)
        {
            t.changeValue = t.endValue - t.startValue;
        }

        internal override float GetSpeedBasedDuration(TweenerCore<float, float, FloatOptions> t, float unitsPerSecond)
        {
            return Math.Abs(t.changeValue) / unitsPerSecond;
        }

        internal override void SetValue(TweenerCore<float, float, FloatOptions> t, int loopIndex, float easedPosition)
        {
            float value = t.startValue + t.changeValue * (loopIndex + easedPosition);
            t.setter(t.plugOptions.snapping ? (float)Math.Round(value) : value);
        }
    }

    internal class Vector2Plugin : SameTypeTweenPlugin<Vector2, VectorOptions>
    {
        internal override void SetRelativeEndValue(TweenerCore<Vector2, Vector2, VectorOptions> t)
        {
            t.endValue = t.startValue + t.endValue;
        }

        internal override void SetChangeValue(TweenerCore<Vector2, Vector2, VectorOptions> t)
        {
            // With an axis constraint only that axis moves; the other keeps what the target has.
            switch (t.plugOptions.axisConstraint)
            {
                case AxisConstraint.X:
                    t.changeValue = new Vector2(t.endValue.x - t.startValue.x, 0);
                    break;
                case AxisConstraint.Y:
                    t.changeValue = new Vector2(0, t.endValue.y - t.startValue.y);
                    break;
                default:
                    t.changeValue = t.endValue - t.startValue;
                    break;
            }
        }

        internal override float GetSpeedBasedDuration(TweenerCore<Vector2, Vector2, VectorOptions> t, float unitsPerSecond)
        {
            return t.changeValue.magnitude / unitsPerSecond;
        }

        internal override void SetValue(TweenerCore<Vector2, Vector2, VectorOptions> t, int loopIndex, float easedPosition)
        {
            Vector2 value = t.startValue + t.changeValue * (loopIndex + easedPosition);
            if (t.plugOptions.axisConstraint != AxisConstraint.None)
            {
                Vector2 current = t.getter();
                if (t.plugOptions.axisConstraint == AxisConstraint.X)
                {
                    current.x = value.x;
                }
                else
                {
                    current.y = value.y;
                }
                value = current;
            }
            if (t.plugOptions.snapping)
            {
                value = new Vector2((float)Math.Round(value.x), (float)Math.Round(value.y));
            }
            t.setter(value);
        }
    }

    internal class Vector3Plugin : SameTypeTweenPlugin<Vector3, VectorOptions>
    {
        internal override void SetRelativeEndValue(TweenerCore<Vector3, Vector3, VectorOptions> t)
        {
            t.endValue = t.startValue + t.endValue;
        }

        internal override void SetChangeValue(TweenerCore<Vector3, Vector3, VectorOptions> t)
        {
            switch (t.plugOptions.axisConstraint)
            {
                case AxisConstraint.X:
                    t.changeValue = new Vector3(t.endValue.x - t.startValue.x, 0, 0);
                    break;
                case AxisConstraint.Y:
                    t.changeValue = new Vector3(0, t.endValue.y - t.startValue.y, 0);
                    break;
                case AxisConstraint.Z:
                    t.changeValue = new Vector3(0, 0, t.endValue.z - t.startValue.z);
                    break;
                default:
                    t.changeValue = t.endValue - t.startValue;
                    break;
            }
        }

        internal override float GetSpeedBasedDuration(TweenerCore<Vector3, Vector3, VectorOptions> t, float unitsPerSecond)
        {
            return t.changeValue.magnitude / unitsPerSecond;
        }

        internal override void SetValue(TweenerCore<Vector3, Vector3, VectorOptions> t, int loopIndex, float easedPosition)
        {
            Vector3 value = t.startValue + t.changeValue * (loopIndex + easedPosition);
            if (t.plugOptions.axisConstraint != AxisConstraint.None)
            {
                Vector3 current = t.getter();
                switch (t.plugOptions.axisConstraint)
                {
                    case AxisConstraint.X:
                        current.x = value.x;
                        break;
                    case AxisConstraint.Y:
                        current.y = value.y;
                        break;
                    default:
                        current.z = value.z;
                        break;
                }
                value = current;
            }
            if (t.plugOptions.snapping)
            {
                value = new Vector3((float)Math.Round(value.x), (float)Math.Round(value.y), (float)Math.Round(value.z));
            }
            t.setter(value);
        }
    }

    internal class ColorPlugin : SameTypeTweenPlugin<Color, ColorOptions>
    {
        internal override void SetRelativeEndValue(TweenerCore<Color, Color, ColorOptions> t)
        {
            t.endValue = t.startValue + t.endValue;
        }

        internal override void SetChangeValue(TweenerCore<Color, Color, ColorOptions> t)
        {
            t.changeValue = t.endValue - t.startValue;
        }

        internal override float GetSpeedBasedDuration(TweenerCore<Color, Color, ColorOptions> t, float unitsPerSecond)
        {
            return 1f / unitsPerSecond;
        }

        internal override void SetValue(TweenerCore<Color, Color, ColorOptions> t, int loopIndex, float easedPosition)
        {
            float position = loopIndex + easedPosition;
            if (t.plugOptions.alphaOnly)
            {
                // Fades change the alpha only and leave the colour the target has now.
                Color current = t.getter();
                current.a = t.startValue.a + t.changeValue.a * position;
                t.setter(current);
                return;
            }
            t.setter(new Color(
                t.startValue.r + t.changeValue.r * position,
                t.startValue.g + t.changeValue.g * position,
                t.startValue.b + t.changeValue.b * position,
                t.startValue.a + t.changeValue.a * position));
        }
    }

    internal class RectPlugin : SameTypeTweenPlugin<Rect, RectOptions>
    {
        internal override void SetRelativeEndValue(TweenerCore<Rect, Rect, RectOptions> t)
        {
            t.endValue = new Rect(t.startValue.x + t.endValue.x, t.startValue.y + t.endValue.y, t.startValue.width + t.endValue.width, t.startValue.height + t.endValue.height);
        }

        internal override void SetChangeValue(TweenerCore<Rect, Rect, RectOptions> t)
        {
            t.changeValue = new Rect(t.endValue.x - t.startValue.x, t.endValue.y - t.startValue.y, t.endValue.width - t.startValue.width, t.endValue.height - t.startValue.height);
        }

        internal override float GetSpeedBasedDuration(TweenerCore<Rect, Rect, RectOptions> t, float unitsPerSecond)
        {
            float diffW = t.changeValue.width;
            float diffH = t.changeValue.height;
            return (float)Math.Sqrt(diffW * diffW + diffH * diffH) / unitsPerSecond;
        }

        internal override void SetValue(TweenerCore<Rect, Rect, RectOptions> t, int loopIndex, float easedPosition)
        {
            float position = loopIndex + easedPosition;
            Rect value = new Rect(
                t.startValue.x + t.changeValue.x * position,
                t.startValue.y + t.changeValue.y * position,
                t.startValue.width + t.changeValue.width * position,
                t.startValue.height + t.changeValue.height * position);
            if (t.plugOptions.snapping)
            {
                value = new Rect((float)Math.Round(value.x), (float)Math.Round(value.y), (float)Math.Round(value.width), (float)Math.Round(value.height));
            }
            t.setter(value);
        }
    }

    /// <summary>Rotations given as euler angles.</summary>
    internal class QuaternionPlugin : TweenPlugin<Quaternion, Vector3, QuaternionOptions>
    {
        internal override Vector3 ConvertToStartValue(TweenerCore<Quaternion, Vector3, QuaternionOptions> t, Quaternion value)
        {
            return value.eulerAngles;
        }

        internal override void SetRelativeEndValue(TweenerCore<Quaternion, Vector3, QuaternionOptions> t)
        {
            t.endValue = t.startValue + t.endValue;
        }

        internal override void SetChangeValue(TweenerCore<Quaternion, Vector3, QuaternionOptions> t)
        {
            Vector3 change = t.endValue - t.startValue;
            if (t.plugOptions.rotateMode == RotateMode.Fast && !t.isRelative)
            {
                // The shortest way round on each axis.
                change = new Vector3(Shortest(change.x), Shortest(change.y), Shortest(change.z));
            }
            t.changeValue = change;
        }

        private static float Shortest(float angle)
        {
            angle %= 360;
            if (angle > 180)
            {
                angle -= 360;
            }
            else if (angle < -180)
            {
                angle += 360;
            }
            return angle;
        }

        internal override float GetSpeedBasedDuration(TweenerCore<Quaternion, Vector3, QuaternionOptions> t, float unitsPerSecond)
        {
            return t.changeValue.magnitude / unitsPerSecond;
        }

        internal override void SetValue(TweenerCore<Quaternion, Vector3, QuaternionOptions> t, int loopIndex, float easedPosition)
        {
            // Every RotateMode is treated here as plain euler angles added to the start. In
            // DOTween, LocalAxisAdd and WorldAxisAdd instead turn the start rotation by the change
            // around the local or world axes, so those modes can end at other rotations than this
            // stub gives.
            t.setter(Quaternion.Euler(t.startValue + t.changeValue * (loopIndex + easedPosition)));
        }
    }

    /// <summary>Rotations given as a quaternion, spherically interpolated.</summary>
    internal class PureQuaternionPlugin : SameTypeTweenPlugin<Quaternion, NoOptions>
    {
        internal override void SetRelativeEndValue(TweenerCore<Quaternion, Quaternion, NoOptions> t)
        {
            t.endValue = t.startValue * t.endValue;
        }

        internal override void SetChangeValue(TweenerCore<Quaternion, Quaternion, NoOptions> t)
        {
            t.changeValue = t.endValue;
        }

        internal override float GetSpeedBasedDuration(TweenerCore<Quaternion, Quaternion, NoOptions> t, float unitsPerSecond)
        {
            return 1f / unitsPerSecond;
        }

        internal override void SetValue(TweenerCore<Quaternion, Quaternion, NoOptions> t, int loopIndex, float easedPosition)
        {
            t.setter(Quaternion.SlerpUnclamped(t.startValue, t.endValue, easedPosition));
        }
    }

    /// <summary>A punch: the value shakes round its start, a vibration that fades out and ends where it began.</summary>
    internal class PunchPlugin : Vector3Plugin
    {
        private readonly int vibrato;
        private readonly float elasticity;

        internal PunchPlugin(int vibrato, float elasticity)
        {
            this.vibrato = vibrato;
            this.elasticity = elasticity;
        }

        internal override void SetChangeValue(TweenerCore<Vector3, Vector3, VectorOptions> t)
        {
            t.changeValue = t.endValue;
        }

        internal override void SetValue(TweenerCore<Vector3, Vector3, VectorOptions> t, int loopIndex, float easedPosition)
        {
            if (easedPosition >= 1)
            {
                t.setter(t.startValue);
                return;
            }
            // vibrato swings over the duration, each weaker than the last; the swings back are
            // scaled by the elasticity.
            float swing = (float)Math.Sin(easedPosition * Math.PI * Math.Max(vibrato, 1));
            if (swing < 0)
            {
                swing *= Mathf.Clamp01(elasticity);
            }
            t.setter(t.startValue + t.changeValue * (swing * (1 - easedPosition)));
        }
    }

    /// <summary>
    /// A blendable tween: its setter gets the step since the last frame, not a value, so several can
    /// move one value at once.
    /// </summary>
    internal class BlendablePlugin : Vector3Plugin
    {
        private Vector3 applied;

        internal override void SetChangeValue(TweenerCore<Vector3, Vector3, VectorOptions> t)
        {
            t.changeValue = t.endValue;
            applied = Vector3.zero;
        }

        internal override void SetValue(TweenerCore<Vector3, Vector3, VectorOptions> t, int loopIndex, float easedPosition)
        {
            Vector3 reached = t.changeValue * (loopIndex + easedPosition);
            Vector3 step = reached - applied;
            applied = reached;
            t.setter(step);
        }
    }
}
