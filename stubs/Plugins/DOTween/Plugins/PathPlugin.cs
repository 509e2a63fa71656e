// Stand-in for DOTween (Demigiant): moves a transform along a path, turning it to look ahead if asked.
using DG.Tweening.Core;
using DG.Tweening.Plugins.Options;
using DG.Tweening.Plugins.Core.PathCore;
using UnityEngine;

namespace DG.Tweening.Plugins.Core
{
    internal class PathPlugin : TweenPlugin<Vector3, Path, PathOptions>
    {
        private Vector3 startPosition;
        private int lastWaypoint = -1;

        internal override Path ConvertToStartValue(TweenerCore<Vector3, Path, PathOptions> t, Vector3 value)
        {
            startPosition = value;
            t.endValue.Build(value, t.isRelative, t.plugOptions.isClosedPath);
            return t.endValue;
        }

        internal override void SetRelativeEndValue(TweenerCore<Vector3, Path, PathOptions> t)
        {
            // Relative waypoints are offset from the start when the path is built.
        }

        internal override void SetChangeValue(TweenerCore<Vector3, Path, PathOptions> t)
        {
            t.changeValue = t.endValue;
        }

        internal override float GetSpeedBasedDuration(TweenerCore<Vector3, Path, PathOptions> t, float unitsPerSecond)
        {
            return t.endValue.length / unitsPerSecond;
        }

        internal override void SetValue(TweenerCore<Vector3, Path, PathOptions> t, int loopIndex, float easedPosition)
        {
            Path path = t.endValue;
            Vector3 point = Lock(path.GetPoint(easedPosition), t.plugOptions.lockPositionAxis);
            t.setter(point);

            Transform transform = t.target as Transform;
            if (t.plugOptions.hasLookAt && transform != null)
            {
                Vector3 ahead = Lock(path.GetPoint(easedPosition + t.plugOptions.lookAhead), t.plugOptions.lockPositionAxis);
                Vector3 direction = ahead - point;
                if (direction.sqrMagnitude > 0)
                {
                    Vector3 up = t.plugOptions.mode == PathMode.TopDown2D ? Vector3.forward : Vector3.up;
                    Quaternion look = Quaternion.LookRotation(direction, up);
                    Quaternion current = t.plugOptions.isLocal ? transform.localRotation : transform.rotation;
                    look = LockRotation(look, current, t.plugOptions.lockRotationAxis);
                    if (t.plugOptions.isLocal)
                    {
                        transform.localRotation = look;
                    }
                    else
                    {
                        transform.rotation = look;
                    }
                }
            }

            int waypoint = path.WaypointIndexAt(easedPosition);
            // When one update passes several waypoints, this stub reports only the last one
            // reached, unlike DOTween, which calls the callback once for each waypoint passed.
            if (waypoint != lastWaypoint)
            {
                lastWaypoint = waypoint;
                if (t.onWaypointChange != null)
                {
                    t.onWaypointChange(waypoint);
                }
            }
        }

        private Vector3 Lock(Vector3 point, AxisConstraint axes)
        {
            if ((axes & AxisConstraint.X) != 0)
            {
                point.x = startPosition.x;
            }
            if ((axes & AxisConstraint.Y) != 0)
            {
                point.y = startPosition.y;
            }
            if ((axes & AxisConstraint.Z) != 0)
            {
                point.z = startPosition.z;
            }
            return point;
        }

        private static Quaternion LockRotation(Quaternion look, Quaternion current, AxisConstraint axes)
        {
            if (axes == AxisConstraint.None)
            {
                return look;
            }
            Vector3 euler = look.eulerAngles;
            Vector3 kept = current.eulerAngles;
            if ((axes & AxisConstraint.X) != 0)
            {
                euler.x = kept.x;
            }
            if ((axes & AxisConstraint.Y) != 0)
            {
                euler.y = kept.y;
            }
            if ((axes & AxisConstraint.Z) != 0)
            {
                euler.z = kept.z;
            }
            return Quaternion.Euler(euler);
        }
    }
}
