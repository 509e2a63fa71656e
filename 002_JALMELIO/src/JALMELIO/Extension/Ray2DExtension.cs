using UnityEngine;
using System;

namespace JALMELIO.Extension
{
    /// <summary>
    /// Ray2D functional extension.
    /// </summary>
    public static class Ray2DExtension
    {
        // Math Primitives - Not sure if there's a vector operation for these?
        public static float Det2(Vector2 v1, Vector2 v2)
        {
            // The argument order makes this x1*y2 - y1*x2 with (v1.x, v2.x) and (v1.y, v2.y),
            // which is the cross product of v1 and v2.
            return Det2(v1.x, v1.y, v2.x, v2.y);
        }

        public static float Det2(float x1, float x2, float y1, float y2)
        {
            return x1 * y2 - y1 * x2;
        }

        public static float Dot2(Vector2 v1, Vector2 v2)
        {
            return v1.x * v2.x + v1.y * v2.y;
        }

        // Returns the intersection point based on the structure - this is not necessarily equal to the world space.
        public static bool Intersection (this Ray2D ray, Vector2[] line, out Vector2? intersectionPoint)
        {
            Vector2 p = ray.origin - line[0];
            Vector2 q = line[1] - line[0];
            Vector2 s = ray.direction;

            // A zero cross product is treated as no intersection. This also avoids dividing by zero.
            if (Det2(q, s) == 0)
            {
                intersectionPoint = null;
                return false;
            }

            var t = Det2(p, q) / Det2(q, s);
            var u = Det2(p, s) / Det2(q, s);
            // Returns the (t, u) parameters, not a point in the line's space.
            intersectionPoint = new Vector2(t, u);
            return true;
        }
    }
}
