using UnityEngine;

namespace JALMELIO.Extension
{
    public static class GizmoExtension
    {
        /// <summary>
        /// Each arrowhead line is the reversed shaft direction turned by arrowHeadAngle to one side
        /// and drawn from the tip.
        /// </summary>
        public static void DrawArrow(Vector3 start, Vector3 end, float arrowHeadLength = 0.18f, float arrowHeadAngle = 20.0f)
        {
            // Draw the line for the shaft of the arrow.
            Gizmos.DrawLine(start, end);

            // Calculate the two points for the arrowhead.
            Vector3 right = Quaternion.LookRotation(end - start, new Vector3(0, 0, 1)) * Quaternion.Euler(0, 180 + arrowHeadAngle, 0) * new Vector3(0, 0, 1);
            Vector3 left = Quaternion.LookRotation(end - start, new Vector3(0, 0, 1)) * Quaternion.Euler(0, 180 - arrowHeadAngle, 0) * new Vector3(0, 0, 1);

            // Draw the arrow head lines.
            Gizmos.DrawRay(end, right * arrowHeadLength);
            Gizmos.DrawRay(end, left * arrowHeadLength);
        }
    }
}
