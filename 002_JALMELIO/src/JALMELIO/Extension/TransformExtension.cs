using UnityEngine;

namespace JALMELIO.Extension
{
    /// <summary>
    /// Transform functional extensions.
    /// </summary>
    public static class TransformExtension
    {
        /// <summary>
        /// Resets only local values; the parent is unchanged.
        /// </summary>
        public static void SetToIndentity(this Transform transform)
        {
            transform.localPosition = Vector3.zero;
            transform.localRotation = Quaternion.identity;
            transform.localScale = Vector3.one;
        }

        /// <summary>
        /// Returns component of this Transform's child at index.
        /// </summary>
        /// <typeparam name="T">Expected Component of child at index.</typeparam>
        /// <param name="index">The index to retrieve the child from.</param>
        /// <returns>Component of type T of child at index,  or null</returns>
        public static T GetComponentInChild<T>(this Transform transform, int index) where T : Component
        {
            // Returns null for an out-of-range index instead of throwing.
            if(index >= 0 && index < transform.childCount)
            {
                Transform child = transform.GetChild(index);
                return child.GetComponent<T>();
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Copies the destination's local values after reparenting. It matches the destination only
        /// if both share parentTransform.
        /// </summary>
        public static void SnapTo(this Transform transform, Transform parentTransform, Transform destTransform)
        {
            // Without the worldPositionStays argument this keeps world placement, and then the
            // next lines overwrite it.
            transform.SetParent(parentTransform);
            transform.localPosition = destTransform.localPosition;
            transform.localRotation = destTransform.localRotation;
            transform.localScale = destTransform.localScale;
        }

        /// <summary>
        /// Where this transform shows on a canvas the camera draws: its screen point within the
        /// canvas's pixel rect, the pixels one world unit covers there (in canvas units), and its
        /// distance from the camera.
        /// </summary>
        public static void CalculateScreenSpaceCameraCanvasValues(this Transform transform, Camera camera, Canvas canvas, out Vector3 screenPosition, out Vector2 localScale, out float depth)
        {
            Vector3 screenPoint = camera.WorldToScreenPoint(transform.position);
            Rect pixelRect = canvas.pixelRect;
            screenPosition = new Vector3(screenPoint.x - pixelRect.x, screenPoint.y - pixelRect.y, 0f);
            depth = screenPoint.z;

            float worldUnitsOnScreen = camera.orthographic
                ? 2f * camera.orthographicSize
                : 2f * Mathf.Max(depth, 0.0001f) * Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
            float pixelsPerWorldUnit = camera.pixelHeight / worldUnitsOnScreen;
            float scale = pixelsPerWorldUnit / (canvas.scaleFactor > 0f ? canvas.scaleFactor : 1f);
            localScale = new Vector2(scale, scale);
        }
    }
}
