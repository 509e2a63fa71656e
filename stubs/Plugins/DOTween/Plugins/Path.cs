// Stand-in for DOTween (Demigiant): a path through waypoints (straight or Catmull-Rom), walked at constant speed.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening.Plugins.Core.PathCore
{
    public class Path
    {
        internal readonly PathType type;
        internal readonly int subdivisionsXSegment;
        private readonly Vector3[] givenWaypoints;

        internal Vector3[] wps;
        internal float length;
        private Vector3[] samples;
        private float[] sampleLengths;
        private float[] waypointLengths;

        internal Path(PathType type, Vector3[] waypoints, int subdivisionsXSegment)
        {
            this.type = type;
            this.subdivisionsXSegment = Math.Max(subdivisionsXSegment, 1);
            givenWaypoints = (Vector3[])waypoints.Clone();
        }

        /// <summary>Builds the path from the start position through the waypoints (back to the start if closed).</summary>
        internal void Build(Vector3 start, bool relative, bool closed)
        {
            List<Vector3> points = new List<Vector3> { start };
            for (int i = 0; i < givenWaypoints.Length; i++)
            {
                points.Add(relative ? start + givenWaypoints[i] : givenWaypoints[i]);
            }
            if (closed)
            {
                points.Add(start);
            }
            wps = points.ToArray();

            int segments = wps.Length - 1;
            int steps = type == PathType.Linear ? 1 : subdivisionsXSegment;
            List<Vector3> sampled = new List<Vector3> { wps[0] };
            List<float> lengths = new List<float> { 0 };
            waypointLengths = new float[wps.Length];
            float total = 0;
            for (int s = 0; s < segments; s++)
            {
                for (int k = 1; k <= steps; k++)
                {
                    Vector3 point = SegmentPoint(s, (float)k / steps, closed);
                    total += (point - sampled[sampled.Count - 1]).magnitude;
                    sampled.Add(point);
                    lengths.Add(total);
                }
                waypointLengths[s + 1] = total;
            }
            samples = sampled.ToArray();
            sampleLengths = lengths.ToArray();
            length = total;
        }

        private Vector3 SegmentPoint(int segment, float t, bool closed)
        {
            Vector3 p1 = wps[segment];
            Vector3 p2 = wps[segment + 1];
            // Every path type other than Linear is drawn as Catmull-Rom in this stub, whereas
            // DOTween also has CubicBezier, which reads its waypoints as control points.
            if (type == PathType.Linear)
            {
                return p1 + (p2 - p1) * t;
            }
            int last = wps.Length - 1;
            Vector3 p0 = segment > 0 ? wps[segment - 1] : (closed ? wps[last - 1] : p1);
            Vector3 p3 = segment + 2 <= last ? wps[segment + 2] : (closed ? wps[1] : p2);
            float t2 = t * t;
            float t3 = t2 * t;
            return (p1 * 2f + (p2 - p0) * t + (p0 * 2f - p1 * 5f + p2 * 4f - p3) * t2 + (p1 * 3f - p0 - p2 * 3f + p3) * t3) * 0.5f;
        }

        /// <summary>The point at the given share (0 to 1) of the path's length.</summary>
        internal Vector3 GetPoint(float percentage)
        {
            if (samples.Length == 1 || length <= 0)
            {
                return samples[samples.Length - 1];
            }
            float distance = Mathf.Clamp01(percentage) * length;
            int index = Array.BinarySearch(sampleLengths, distance);
            if (index >= 0)
            {
                return samples[index];
            }
            index = ~index;
            if (index >= samples.Length)
            {
                return samples[samples.Length - 1];
            }
            float before = sampleLengths[index - 1];
            float span = sampleLengths[index] - before;
            float t = span > 0 ? (distance - before) / span : 0;
            return samples[index - 1] + (samples[index] - samples[index - 1]) * t;
        }

        /// <summary>The index of the last waypoint reached at the given share of the path.</summary>
        internal int WaypointIndexAt(float percentage)
        {
            float distance = Mathf.Clamp01(percentage) * length;
            int reached = 0;
            for (int i = 1; i < waypointLengths.Length; i++)
            {
                if (waypointLengths[i] <= distance)
                {
                    reached = i;
                }
            }
            return reached;
        }
    }
}
