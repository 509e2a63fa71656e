/*
 * Lets ordinary Renderers take part in RectMask2D clipping by registering as an IClippable with
 * the nearest mask and writing the mask's rect into each material's _ClipRect property. The
 * subscribed flag, set in OnEnable and cleared in OnDisable, decides whether UpdateClipParent
 * attaches to a mask or detaches from it. SetClipRect turns the canvas-space rect into a
 * world-space rect widened to whole screen pixels through the root canvas camera. Grayscale and
 * overlay amounts are clamped to 0 to 1 and pushed into the _GrayscaleAmount and _OverlayAmount
 * properties of every material on every listed renderer.
 */
using JALMELIO.Extension;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ClippableProxy = JALMELIO.UI.IgnoreMe.ClippableProxy;

namespace JALMELIO.UI
{
    /// <summary>
    /// A UI component that allows materials to render within rect clipping.
    /// </summary>
    public class UIMaterialRenderer : UIBehaviour, IClippable
    {
        #region Inspector

        /// <summary>
        /// If left empty in the inspector, Awake fills this from the Renderers on this GameObject.
        /// </summary>
        [Header("Renderers")]
        public List<Renderer> renderers;

        [Header("Settings")]
        public bool clipping = true;

        #endregion

        #region Getters

        /// <summary>
        /// Does the UIMaterialRenderer perform clipping. For masking controls.
        /// </summary>
        public bool Clipping
        {
            get { return clipping; }
            // Turning clipping on looks up a mask right away, while turning it off detaches from
            // the current mask.
            set
            {
                if (clipping != value)
                {
                    if (value)
                    {
                        UpdateClipParent();
                    }
                    else if (parentMask != null)
                    {
                        parentMask.RemoveClippable(this);
                        parentMask = null;
                    }

                    clipping = value;
                }
            }
        }

        #endregion

        #region Event functions
        
        /// <summary>
        /// The mask this component is registered with, or null when it is registered with none.
        /// </summary>
        private RectMask2D parentMask;

        private ClippableProxy _clippableProxy;
        /// <summary>
        /// Created lazily for this GameObject; SetProxy points it at a RectTransform so
        /// MaskUtilities can search from a rect even when this object has only a plain Transform.
        /// </summary>
        private ClippableProxy ClippableProxy
        {
            get
            {
                if (_clippableProxy == null)
                {
                    _clippableProxy = new ClippableProxy(gameObject, this);
                }

                return _clippableProxy;
            }
            set { _clippableProxy = value; }
        }

        protected override void Awake()
        {
            base.Awake();
            // A list already filled in the inspector is kept; a null or empty one is filled from
            // this object's Renderers, and it is never left null.
            if (renderers == null || renderers.Count == 0)
            {
                if (renderers == null)
                {
                    renderers = new List<Renderer>();
                }
                else
                {
                    renderers.Clear();
                }
                renderers.AddRange(GetComponents<Renderer>());
            }
        }

        private bool subscribed;

        protected override void OnEnable()
        {
            base.OnEnable();

            // Must be set before UpdateClipParent, which otherwise takes the detach branch.
            subscribed = true;

            if (Clipping)
            {
                UpdateClipParent();
            }

            // Pushes the stored amounts again so the materials match them after each enable.
            ApplyGrayscale();
            ApplyOverlay();
        }


        protected override void OnDisable()
        {
            // Cleared first so that UpdateClipParent detaches from the mask instead of searching
            // for one.
            subscribed = false;

            if (clipping)
            {
                UpdateClipParent();
            }

            base.OnDisable();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
        }

        /// <summary>
        /// Ensure the clipping controls being reset.
        /// </summary>
        protected override void OnTransformParentChanged()
        {
            base.OnTransformParentChanged();

            if (Clipping)
            {
                UpdateClipParent();
            }
        }

        /// <summary>
        /// In case the clips on this renderer have changed.
        /// </summary>
        public void RecalculateClipping()
        {
            if (Clipping)
            {
                UpdateClipParent();
            }
        }

        /// <summary>
        /// Update the clipping parent.
        /// </summary>
        private void UpdateClipParent()
        {
            // While subscribed, the mask is found again and the registration is moved; otherwise
            // any current mask is left.
            if (subscribed)
            {
                var newParent = (RectMask2D)null;
                Transform rectMaskTransform = transform;
                RectTransform lastValidObject = null;

                if (gameObject.activeInHierarchy)
                {
                    // Walks up from this transform to the first RectTransform, which may be this
                    // object itself.
                    while (lastValidObject == null && rectMaskTransform != null)
                    {
                        lastValidObject = rectMaskTransform as RectTransform;
                        rectMaskTransform = rectMaskTransform.parent;
                    }

                    // An inactive object or one with no RectTransform above it gets no mask.
                    newParent = lastValidObject != null ? MaskUtilities.GetRectMaskForClippable(ClippableProxy.SetProxy(lastValidObject)) : null;
                }

                // The old mask is told to drop this component only when the mask has changed.
                if (newParent != parentMask && parentMask != null)
                {
                    parentMask.RemoveClippable(this);
                }

                if (newParent != null)
                {
                    newParent.AddClippable(this);
                }

                parentMask = newParent;
            }
            else if (parentMask != null)
            {
                parentMask.RemoveClippable(this);
                parentMask = null;
            }
        }

        #endregion

        #region IClippable interface

        /// <summary>
        /// Called by the clip manager for culling; nothing is culled here.
        /// </summary>
        /// <param name="clipRect">Clip rect used to cull/alter the mesh.</param>
        /// <param name="validRect">Was the rect valid.</param>
        public void Cull(Rect clipRect, bool validRect)
        {

        }

        /// <summary>
        /// Set the clip rect directly.
        /// </summary>
        /// <param name="value">Clip rect.</param>
        /// <param name="validRect">Is value a valid rect and used to clip the mesh.</param>
        public void SetClipRect(Rect value, bool validRect)
        {
            // The mask hands over its rect through this call, and every material on every listed
            // renderer with a _ClipRect property receives either that rect or an unbounded one.
            if (renderers != null && renderers.Count > 0)
            {
                var count = renderers.Count;
                // Applies when the component is enabled and the mask supplied a usable rect.
                // Otherwise clipping is lifted with an unbounded rect.
                if (subscribed && validRect)
                {
                    Vector4 clipRect;
                    
                    // The rect is in the root canvas's local space, so it is moved to world space
                    // through that canvas's transform; canvas.worldCamera is used directly, so the
                    // root canvas needs a camera.
                    Vector3 min = canvas.transform.TransformPoint(new Vector3(value.xMin, value.yMin, 0f));
                    // The minimum corner is floored and the maximum corner is ceiled in screen
                    // space, so the rect grows outward to whole pixels before it goes back to
                    // world space.
                    min = canvas.worldCamera.ScreenToWorldPoint(canvas.worldCamera.WorldToScreenPoint(min).Floor());
                    Vector3 max = canvas.transform.TransformPoint(new Vector3(value.xMax, value.yMax, 0f));
                    max = canvas.worldCamera.ScreenToWorldPoint(canvas.worldCamera.WorldToScreenPoint(max).Ceil());
                    // Packed as xMin, yMin, xMax, yMax in world units.
                    clipRect = new Vector4(min.x, min.y, max.x, max.y);

                    for (int i = 0; i < count; i++)
                    {
                        Renderer renderer = renderers[i];
                        
                        if(renderer == null)
                        {
                            continue;
                        }

                        // Renderer.materials gives this renderer its own material instances, so
                        // shared materials are left unchanged.
                        for (int j = 0; j < renderer.materials.Length; j++)
                        {
                            Material mat = renderer.materials[j];

                            if (mat.HasProperty("_ClipRect"))
                            {
                                mat.SetVector("_ClipRect", clipRect);
                            }
                        }
                    }

                }
                else
                {
                    // The widest float range covers every point, which in effect turns clipping
                    // off.
                    Vector4 clipVector = new Vector4(float.MinValue, float.MinValue, float.MaxValue, float.MaxValue);

                    for (int i = 0; i < count; i++)
                    {
                        Renderer renderer = renderers[i];

                        if (renderer == null)
                        {
                            continue;
                        }

                        for (int j = 0; j < renderer.materials.Length; j++)
                        {
                            Material mat = renderer.materials[j];

                            if (mat.HasProperty("_ClipRect"))
                            {
                                mat.SetVector("_ClipRect", clipVector);
                            }
                        }
                    }
                }
            }
        }

        #endregion

        #region Modifiers

        private float _grayscaleAmount = 0.0f;

        public void SetGrayscaleAmount(float grayscaleAmount)
        {
            // Out-of-range values are clamped, so 1.5 is stored as 1 and -0.2 as 0.
            _grayscaleAmount = Mathf.Clamp(grayscaleAmount, 0.0f, 1.0f);
            ApplyGrayscale();
        }

        private void ApplyGrayscale()
        {
            // renderers is not null-checked here because Awake always leaves it set.
            for (int rendererIndex = 0, rendererCount = renderers.Count; rendererIndex < rendererCount; rendererIndex++)
            {
                var targetRenderer = renderers[rendererIndex];

                if (targetRenderer == null)
                {
                    continue;
                }

                for (int materialIndex = 0; materialIndex < targetRenderer.materials.Length; materialIndex++)
                {
                    var material = targetRenderer.materials[materialIndex];

                    if (material.HasProperty("_GrayscaleAmount"))
                    {
                        material.SetFloat("_GrayscaleAmount", _grayscaleAmount);
                    }
                }
            }
        }

        private float _overlayAmount = 0.0f;

        public void SetOverlayAmount(float overlayAmount)
        {
            _overlayAmount = Mathf.Clamp(overlayAmount, 0.0f, 1.0f);
            ApplyOverlay();
        }

        private void ApplyOverlay()
        {
            for (int rendererIndex = 0, rendererCount = renderers.Count; rendererIndex < rendererCount; rendererIndex++)
            {
                var targetRenderer = renderers[rendererIndex];

                if (targetRenderer == null)
                {
                    continue;
                }

                for (int materialIndex = 0; materialIndex < targetRenderer.materials.Length; materialIndex++)
                {
                    var material = targetRenderer.materials[materialIndex];

                    if (material.HasProperty("_OverlayAmount"))
                    {
                        material.SetFloat("_OverlayAmount", _overlayAmount);
                    }
                }
            }
        }

        #endregion

        #region Helpers

        private RectTransform _rectTransform;
        public RectTransform rectTransform
        {
            get
            {
                if (_rectTransform == null)
                {
                    // Stays null when this object has a plain Transform.
                    _rectTransform = transform as RectTransform;
                }

                return _rectTransform;
            }
        }

        private Canvas _canvas;
        public Canvas canvas
        {
            get
            {
                if (_canvas == null)
                {
                    Canvas[] canvases = GetComponentsInParent<Canvas>();
                    // GetComponentsInParent lists this object first and then its ancestors, so the
                    // last entry is the outermost Canvas; at least one Canvas must exist on this
                    // object or above it.
                    _canvas = canvases[canvases.Length - 1];
                }

                return _canvas;
            }
        }

        GameObject IClippable.gameObject
        {
            get { return gameObject; }
        }

        #endregion
    }
}
