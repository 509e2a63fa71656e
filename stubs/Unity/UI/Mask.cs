// Stand-in for UnityEngine.UI.Mask, RectMask2D, IClippable and MaskUtilities (uGUI): masks keep their settings and the clippables registered with them; nothing is clipped in drawing.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public interface IClippable
    {
        GameObject gameObject { get; }
        void RecalculateClipping();
        RectTransform rectTransform { get; }
        void Cull(Rect clipRect, bool validRect);
        void SetClipRect(Rect value, bool validRect);
    }

    [RequireComponent(typeof(RectTransform))]
    [DisallowMultipleComponent]
    public class Mask : UIBehaviour
    {
        [SerializeField] private bool m_ShowMaskGraphic = true;

        public bool showMaskGraphic
        {
            get { return m_ShowMaskGraphic; }
            set { m_ShowMaskGraphic = value; }
        }
    }

    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : UIBehaviour
    {
        [System.NonSerialized] private readonly HashSet<IClippable> m_ClipTargets = new HashSet<IClippable>();

        public void AddClippable(IClippable clippable)
        {
            if (clippable == null)
            {
                return;
            }
            m_ClipTargets.Add(clippable);
        }

        public void RemoveClippable(IClippable clippable)
        {
            if (clippable == null)
            {
                return;
            }
            m_ClipTargets.Remove(clippable);
        }

        /// <summary>
        /// A mask going away releases its clippables, which look for the next mask above them.
        /// </summary>
        protected override void OnDisable()
        {
            base.OnDisable();
            var targets = new List<IClippable>(m_ClipTargets);
            m_ClipTargets.Clear();
            for (int i = 0; i < targets.Count; i++)
            {
                targets[i].RecalculateClipping();
            }
        }
    }

    public class MaskUtilities
    {
        /// <summary>
        /// The nearest active RectMask2D at or above the clippable's object, other than the clippable itself.
        /// </summary>
        public static RectMask2D GetRectMaskForClippable(IClippable clippable)
        {
            if (clippable == null || clippable.gameObject == null)
            {
                return null;
            }
            Transform t = clippable.gameObject.transform;
            while (t != null)
            {
                var masks = t.GetComponents<RectMask2D>();
                for (int i = 0; i < masks.Length; i++)
                {
                    if (masks[i].IsActive() && !ReferenceEquals(masks[i], clippable))
                    {
                        return masks[i];
                    }
                }
                t = t.parent;
            }
            return null;
        }
    }
}
