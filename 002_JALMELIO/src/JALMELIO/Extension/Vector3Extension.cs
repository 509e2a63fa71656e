/*
 * Rounds each component of a Vector3 down or up on its own, so (1.5, -1.5, 2) floors to (1, -2, 2)
 * and ceils to (2, -1, 2).
 */
using UnityEngine;

namespace JALMELIO.Extension
{
    /// <summary>
    /// Vector3 functional extensions.
    /// </summary>
    public static class Vector3Extension
    {
        public static Vector3 Floor(this Vector3 originalVector)
        {
            return new Vector3(Mathf.Floor(originalVector.x), Mathf.Floor(originalVector.y), Mathf.Floor(originalVector.z));
        }

        public static Vector3 Ceil(this Vector3 originalVector)
        {
            return new Vector3(Mathf.Ceil(originalVector.x), Mathf.Ceil(originalVector.y), Mathf.Ceil(originalVector.z));
        }
    }
}
