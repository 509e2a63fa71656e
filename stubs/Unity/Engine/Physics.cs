// Stand-in for the Unity engine: 2D colliders with their real shapes (point tests and ray casts), Physics2D.Raycast,
// and the rigidbodies as data holders (nothing simulates).
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class Collider2D : Behaviour
    {
        public Vector2 offset { get; set; }

        /// <summary>The collider's outline in its local space (before the transform).</summary>
        internal virtual Vector2[] LocalOutline()
        {
            return new Vector2[0];
        }

        internal Vector2[] WorldOutline()
        {
            Vector2[] local = LocalOutline();
            Vector2[] world = new Vector2[local.Length];
            for (int i = 0; i < local.Length; i++)
            {
                world[i] = transform.TransformPoint(local[i] + offset);
            }
            return world;
        }

        public Bounds bounds
        {
            get
            {
                Vector2[] outline = WorldOutline();
                if (outline.Length == 0)
                {
                    return new Bounds(transform.position, Vector3.zero);
                }
                Bounds b = new Bounds(outline[0], Vector3.zero);
                foreach (Vector2 point in outline)
                {
                    b.Encapsulate(point);
                }
                return b;
            }
        }

        public bool OverlapPoint(Vector2 point)
        {
            return Contains(WorldOutline(), point);
        }

        internal static bool Contains(Vector2[] polygon, Vector2 point)
        {
            bool inside = false;
            for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
            {
                Vector2 a = polygon[i];
                Vector2 b = polygon[j];
                if ((a.y > point.y) != (b.y > point.y) && point.x < (b.x - a.x) * (point.y - a.y) / (b.y - a.y) + a.x)
                {
                    inside = !inside;
                }
            }
            return inside;
        }

        /// <summary>The distance along the ray to the collider's outline, or -1 when the ray misses it.</summary>
        internal float Cast(Vector2 origin, Vector2 direction, out Vector2 normal)
        {
            normal = Vector2.zero;
            Vector2[] outline = WorldOutline();
            if (outline.Length < 3)
            {
                return -1f;
            }
            if (Contains(outline, origin))
            {
                normal = -direction;
                return 0f;
            }
            float best = -1f;
            for (int i = 0, j = outline.Length - 1; i < outline.Length; j = i++)
            {
                Vector2 a = outline[j];
                Vector2 edge = outline[i] - a;
                float denominator = direction.x * edge.y - direction.y * edge.x;
                if (Mathf.Abs(denominator) < 1E-09f)
                {
                    continue;
                }
                Vector2 diff = a - origin;
                float t = (diff.x * edge.y - diff.y * edge.x) / denominator;
                float u = (diff.x * direction.y - diff.y * direction.x) / denominator;
                if (t >= 0f && u >= 0f && u <= 1f && (best < 0f || t < best))
                {
                    best = t;
                    normal = new Vector2(edge.y, -edge.x).normalized;
                    if (Vector2.Dot(normal, direction) > 0f)
                    {
                        normal = -normal;
                    }
                }
            }
            return best;
        }
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = Vector2.one;

        internal override Vector2[] LocalOutline()
        {
            Vector2 half = size * 0.5f;
            return new[] { new Vector2(-half.x, -half.y), new Vector2(half.x, -half.y), new Vector2(half.x, half.y), new Vector2(-half.x, half.y) };
        }
    }

    public class PolygonCollider2D : Collider2D
    {
        private Vector2[] m_Points = { new Vector2(-0.5f, -0.5f), new Vector2(0.5f, -0.5f), new Vector2(0.5f, 0.5f), new Vector2(-0.5f, 0.5f) };

        public Vector2[] points
        {
            get { return (Vector2[])m_Points.Clone(); }
            set { m_Points = value != null ? (Vector2[])value.Clone() : new Vector2[0]; }
        }

        internal override Vector2[] LocalOutline()
        {
            return (Vector2[])m_Points.Clone();
        }
    }

    /// <summary>
    /// Only collider is public in this stub, and the struct has no conversion to bool; Unity's
    /// RaycastHit2D also exposes point, normal, distance and fraction and converts to bool, false
    /// on a miss.
    /// </summary>
    public struct RaycastHit2D
    {
        internal Collider2D m_Collider;
        internal Vector2 m_Point;
        internal Vector2 m_Normal;
        internal float m_Distance;

        public Collider2D collider
        {
            get { return m_Collider; }
        }
    }

    public static class Physics2D
    {
        public const int DefaultRaycastLayers = -5;

        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction)
        {
            return Raycast(origin, direction, float.PositiveInfinity, DefaultRaycastLayers);
        }

        /// <summary>The nearest enabled collider on an active object in the layers that the ray meets within the distance.</summary>
        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance, int layerMask)
        {
            RaycastHit2D best = new RaycastHit2D();
            Vector2 dir = direction.normalized;
            if (dir.sqrMagnitude == 0f)
            {
                return best;
            }
            foreach (Object obj in Engine.FindLiveObjects(typeof(Collider2D)))
            {
                Collider2D collider = (Collider2D)obj;
                if (!collider.enabled || (layerMask & (1 << collider.gameObject.layer)) == 0)
                {
                    continue;
                }
                Vector2 normal;
                float t = collider.Cast(origin, dir, out normal);
                if (t >= 0f && t <= distance && (best.m_Collider == null || t < best.m_Distance))
                {
                    best.m_Collider = collider;
                    best.m_Distance = t;
                    best.m_Point = origin + dir * t;
                    best.m_Normal = normal;
                }
            }
            return best;
        }
    }

    /// <summary>Nothing simulates here: a rigidbody only marks its object as a physics body.</summary>
    public sealed class Rigidbody2D : Component
    {
    }

    /// <summary>Nothing simulates here: a rigidbody only marks its object as a physics body.</summary>
    public sealed class Rigidbody : Component
    {
    }

    public static class Gizmos
    {
        /// <summary>Gizmos are drawn in the editor only; a player draws none.</summary>
        public static void DrawLine(Vector3 from, Vector3 to)
        {
        }

        /// <summary>Gizmos are drawn in the editor only; a player draws none.</summary>
        public static void DrawRay(Vector3 from, Vector3 direction)
        {
        }
    }

    public class AudioSource : Behaviour
    {
        private bool m_Playing;
        private float m_Volume = 1f;

        public float volume
        {
            get { return m_Volume; }
            set { m_Volume = Mathf.Clamp01(value); }
        }

        public float time { get; set; }

        /// <summary>
        /// Play only sets a flag and resets time to zero. No sound is produced and time never
        /// advances in this stub, unlike Unity, where Play plays the clip and time moves on while
        /// it plays.
        /// </summary>
        public void Play()
        {
            m_Playing = true;
            time = 0f;
        }

        public void Stop()
        {
            m_Playing = false;
        }
    }
}
