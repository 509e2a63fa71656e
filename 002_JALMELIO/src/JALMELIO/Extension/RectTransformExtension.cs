using UnityEngine;

namespace JALMELIO.Extension
{
    /// <summary>
    /// RectTransform functional extensions.
    /// </summary>
    public static class RectTransformExtension
    {
        // Returns the world space Rect for this RectTransform.
        public static Rect GetWorldRect(this RectTransform rectTransform, Canvas canvas)
        {
            // Storage for the corners of this rect.
            var worldCorners = new Vector3[4];

            // Get world space points.
            rectTransform.GetWorldCorners(worldCorners);

            // Build a range for width/height. Since we've already transformed to world space, don't need pivots etc.
            return new Rect(worldCorners[0], worldCorners[2] - worldCorners[0]);
        }

        // Returns the Screen Space Rect for this RectTransform.
        public static Rect GetScreenRect(this RectTransform rectTransform, Canvas canvas)
        {
            // Storage for the corners of this rect.
            var worldCorners = new Vector3[4];
            // Only two corners are used: index 1, the top-left, and index 3, the bottom-right.
            var screenPoints = new Vector3[2];

            // Get world space points.
            rectTransform.GetWorldCorners(worldCorners);

            //This is not required, as overlay render mode is already in screen space.
            if (canvas.renderMode == RenderMode.ScreenSpaceCamera || canvas.renderMode == RenderMode.WorldSpace)
            {
                // Camera and world-space canvases need their camera for the projection.
                screenPoints[0] = RectTransformUtility.WorldToScreenPoint(canvas.worldCamera, worldCorners[1]);
                screenPoints[1] = RectTransformUtility.WorldToScreenPoint(canvas.worldCamera, worldCorners[3]);
            }
            //Overlay mode.
            else
            {
                // A null camera makes WorldToScreenPoint treat the points as overlay screen
                // coordinates.
                screenPoints[0] = RectTransformUtility.WorldToScreenPoint(null, worldCorners[1]);
                screenPoints[1] = RectTransformUtility.WorldToScreenPoint(null, worldCorners[3]);
            }

            //Transition from bottom left to top left.
            screenPoints[0].y = Screen.height - screenPoints[0].y;
            // Flips y so the origin is at the top-left. This gives the Rect a positive height.
            screenPoints[1].y = Screen.height - screenPoints[1].y;

            // Build a range for width/height. Since we've already transformed to world space, don't need pivots etc.
            return new Rect(screenPoints[0], screenPoints[1] - screenPoints[0]);
        }

        /// <summary>
        /// Divides by camera pixel size. Example: x 480 on a 1920-wide camera gives 0.25.
        /// </summary>
        public static Rect GetNormalizedScreenRect(this RectTransform rectTransform, Canvas canvas)
        {
            var screenRect = GetScreenRect(rectTransform, canvas);

            //All developed for landscape mode currently.
            float screenHeight  = 0;
            float screenWidth   = 0;

            if (canvas.renderMode == RenderMode.ScreenSpaceCamera || canvas.renderMode == RenderMode.WorldSpace)
            {
                // In camera and world-space modes the divisor comes from the canvas camera, not
                // from Screen.
                screenHeight    = canvas.worldCamera.pixelHeight;
                screenWidth     =  canvas.worldCamera.pixelWidth;
            }
            else
            {
                //Overlay mode.
                screenHeight    = Camera.main.pixelHeight;
                // Overlay mode divides by Camera.main, which must exist and should match the
                // screen size.
                screenWidth     = Camera.main.pixelWidth;
            }

            //Normalization
            return new Rect(screenRect.x / screenWidth, screenRect.y / screenHeight, screenRect.width / screenWidth, screenRect.height / screenHeight);
        }

        // Returns an origin in the bottom left [0..1] range as defined by a camera. This is normally what you want for a camera.
        public static Rect GetNormalizedCameraRect(this RectTransform rectTransform, Canvas canvas)
        {
            //Transform from screen space to the camera space (bottom left).
            var normRect = GetNormalizedScreenRect(rectTransform, canvas);
            // Flips back to a bottom-left origin. Example: y 0.1 and height 0.2 give y 0.7.
            normRect.y = 1 - normRect.height - normRect.y;
            return normRect;
        }

        // Returns the RectTransform as it would map into the canvasTransform coordinate space.   
        public static Rect GetCanvasModelRect(this RectTransform rectTransform, Canvas canvas, RectTransform canvasTransform = null)
        {
            //By accepting the canvasTransform being declared a priori, it's possible to reduce redundant invocation.
            if (canvasTransform == null)
            {
                // Passing canvasTransform avoids this lookup on repeated calls.
                canvasTransform = canvas.transform as RectTransform;
            }

            //Normalize the rect transform to within its frame.
            var normRect = GetNormalizedScreenRect(rectTransform, canvas);

            //Scale that to the canvas transform.
            normRect.x = (normRect.x - 0.5f) * canvasTransform.rect.width;
            // Moves the origin to the canvas centre, with y pointing up. Example: y 0.1 and height
            // 0.2 on a 1000-high canvas give 200.
            normRect.y = (normRect.y + normRect.height - 0.5f) * -canvasTransform.rect.height;
            normRect.width = normRect.width * canvasTransform.rect.width;
            normRect.height = normRect.height * canvasTransform.rect.height;
            return normRect;
        }


        /// <summary>
        /// Copies anchors, pivot, position and size in that order; the anchoredPosition3D and
        /// sizeDelta values are read relative to the anchors and pivot just set.
        /// </summary>
        public static void CopyFromLocal(this RectTransform rectTransform, RectTransform source)
        {
            rectTransform.anchorMin = source.anchorMin;
            rectTransform.anchorMax = source.anchorMax;
            rectTransform.pivot = source.pivot;
            rectTransform.anchoredPosition3D = source.anchoredPosition3D;
            rectTransform.sizeDelta = source.sizeDelta;
        }

        /// <summary>
        /// Maps the source's corners into this object's parent space, then fits this rect to them.
        /// </summary>
        public static void CopyFromWorld(this RectTransform rectTransform, RectTransform source)
        {
            // Calculate world space values for source.
            var worldMin = new Vector3(source.rect.min.x, source.rect.min.y, 0.0f);
            var worldMax = new Vector3(source.rect.max.x, source.rect.max.y, 0.0f);
            // rectTransform.parent must be set, or this throws.
            var transformedMin = rectTransform.parent.InverseTransformPoint(source.TransformPoint(worldMin));
            var transformedMax = rectTransform.parent.InverseTransformPoint(source.TransformPoint(worldMax));
            // The current pivot is kept, so the reposition does not change it.
            var rectTransformPivot = rectTransform.pivot;

            rectTransform.SetRect(Rect.MinMaxRect(transformedMin.x, transformedMin.y, transformedMax.x, transformedMax.y), rectTransformPivot);
            // Z is set to the average depth of the two corners.
            rectTransform.anchoredPosition3D = new Vector3(rectTransform.anchoredPosition3D.x, rectTransform.anchoredPosition3D.y, ((transformedMin.z + transformedMax.z) / 2.0f));
        }

        /// <summary>
        /// Transform parents that are not RectTransforms use Unity's own world-position-stays path.
        /// </summary>
        public static void SetParentRectStays(this RectTransform rectTransform, Transform parent)
        {
            var parentRect = parent as RectTransform;
            if (parentRect != null)
                SetParentRectStays(rectTransform, parentRect);
            else
                rectTransform.SetParent(parent, true);
        }

        /// <summary>
        /// The corners are taken before reparenting, while they still describe the old world
        /// placement.
        /// </summary>
        public static void SetParentRectStays(this RectTransform rectTransform, RectTransform parent)
        {
            var worldMin = new Vector3(rectTransform.rect.min.x, rectTransform.rect.min.y, 0.0f);
            var worldMax = new Vector3(rectTransform.rect.max.x, rectTransform.rect.max.y, 0.0f);
            // Mapped into the new parent's space so the rect can be rebuilt there.
            var transformedMin = parent.InverseTransformPoint(rectTransform.TransformPoint(worldMin));
            var transformedMax = parent.InverseTransformPoint(rectTransform.TransformPoint(worldMax));
            var rectTransformPivot = rectTransform.pivot;

            // Set the parent without adjusting the transform.
            rectTransform.SetParent(parent, false);

            // Re-map the rects.
            rectTransform.SetRect(Rect.MinMaxRect(transformedMin.x, transformedMin.y, transformedMax.x, transformedMax.y), rectTransformPivot);
            rectTransform.anchoredPosition3D = new Vector3(rectTransform.anchoredPosition3D.x, rectTransform.anchoredPosition3D.y, ((transformedMin.z + transformedMax.z) / 2.0f));
        }

        // Sets the RectTransform size to match the desired Rect. Adjusts the pivot accordingly.
        public static void SetRect(this RectTransform rectTransform, Rect rect)
        {
            // A parent that is not a RectTransform is logged, and then the next line throws on the
            // null value.
            var parentRect = rectTransform.parent as RectTransform;

            // Currently only handles the case where we're parented by a RectTransform.
            if (parentRect == null)
                Debug.LogError("Not implemented in non-RectTransform parent case.", rectTransform);

            // anchorMinOffset is computed but not used below.
            var anchorMinOffset = new Vector2(rectTransform.anchorMin.x * parentRect.rect.size.x, rectTransform.anchorMin.y * parentRect.rect.size.y);
            var anchorMaxOffset = new Vector2(rectTransform.anchorMax.x * parentRect.rect.size.x, rectTransform.anchorMax.y * parentRect.rect.size.y);
            var parentPivotOffset = new Vector2(parentRect.pivot.x * parentRect.rect.size.x, parentRect.pivot.y * parentRect.rect.size.y);
            // Shifts the rect from parent-pivot space into parent-corner space.
            rect.center += parentPivotOffset;

            // Set the anchoredposition relative to the pivot, taking into account the anchors of this RectTransform.
            rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, rect.width);
            rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, rect.height);
            rectTransform.anchoredPosition = new Vector2(rect.min.x + (rect.max.x - rect.min.x) * rectTransform.pivot.x - anchorMaxOffset.x, rect.min.y + (rect.max.y - rect.min.y) * rectTransform.pivot.y - anchorMaxOffset.y);
        }

        /// <summary>
        /// The pivot is set first, because SetRect reads it.
        /// </summary>
        public static void SetRect(this RectTransform rectTransform, Rect rect, Vector2 pivot)
        {
            // Changing the pivot alone can move the rect; the SetRect call below places it again.
            rectTransform.pivot = pivot;
            rectTransform.SetRect(rect);
        }
    }
}
