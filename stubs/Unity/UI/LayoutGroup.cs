// Stand-in for UnityEngine.UI.LayoutGroup (uGUI): padding, alignment and the layout totals of a group; the engine's automatic layout passes are not run, LayoutRebuilder runs them when asked.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour, ILayoutElement, ILayoutGroup
    {
        [SerializeField] protected RectOffset m_Padding = new RectOffset();
        [SerializeField] protected TextAnchor m_ChildAlignment = TextAnchor.UpperLeft;

        [System.NonSerialized] private Vector2 m_TotalMinSize = Vector2.zero;
        [System.NonSerialized] private Vector2 m_TotalPreferredSize = Vector2.zero;
        [System.NonSerialized] private Vector2 m_TotalFlexibleSize = Vector2.zero;

        [System.NonSerialized] private readonly List<RectTransform> m_RectChildren = new List<RectTransform>();

        public RectOffset padding
        {
            get { return m_Padding; }
            // The padding and childAlignment setters only store the value; Unity's setters also
            // mark the layout dirty when the value changes.
            set { m_Padding = value; }
        }

        public TextAnchor childAlignment
        {
            get { return m_ChildAlignment; }
            set { m_ChildAlignment = value; }
        }

        protected RectTransform rectTransform
        {
            get { return transform as RectTransform; }
        }

        protected List<RectTransform> rectChildren
        {
            get { return m_RectChildren; }
        }

        /// <summary>
        /// Collects the active children that take part in the layout (not ignoring it).
        /// </summary>
        public virtual void CalculateLayoutInputHorizontal()
        {
            m_RectChildren.Clear();
            Transform t = transform;
            for (int i = 0; i < t.childCount; i++)
            {
                var rect = t.GetChild(i) as RectTransform;
                if (rect == null || !rect.gameObject.activeInHierarchy)
                {
                    continue;
                }
                bool ignore = false;
                var ignorers = rect.GetComponents<ILayoutIgnorer>();
                for (int j = 0; j < ignorers.Length; j++)
                {
                    var behaviour = ignorers[j] as Behaviour;
                    if (ignorers[j].ignoreLayout && (behaviour == null || behaviour.isActiveAndEnabled))
                    {
                        ignore = true;
                        break;
                    }
                }
                if (!ignore)
                {
                    m_RectChildren.Add(rect);
                }
            }
        }

        public abstract void CalculateLayoutInputVertical();

        public abstract void SetLayoutHorizontal();

        public abstract void SetLayoutVertical();

        public virtual float minWidth { get { return GetTotalMinSize(0); } }
        public virtual float preferredWidth { get { return GetTotalPreferredSize(0); } }
        public virtual float flexibleWidth { get { return GetTotalFlexibleSize(0); } }
        public virtual float minHeight { get { return GetTotalMinSize(1); } }
        public virtual float preferredHeight { get { return GetTotalPreferredSize(1); } }
        public virtual float flexibleHeight { get { return GetTotalFlexibleSize(1); } }
        public virtual int layoutPriority { get { return 0; } }

        private static float Get(Vector2 v, int axis)
        {
            return axis == 0 ? v.x : v.y;
        }

        protected float GetTotalMinSize(int axis)
        {
            return Get(m_TotalMinSize, axis);
        }

        protected float GetTotalPreferredSize(int axis)
        {
            return Get(m_TotalPreferredSize, axis);
        }

        protected float GetTotalFlexibleSize(int axis)
        {
            return Get(m_TotalFlexibleSize, axis);
        }

        /// <summary>
        /// Where content of the given size starts on the axis, from the padding and the child alignment.
        /// </summary>
        protected float GetStartOffset(int axis, float requiredSpaceWithoutPadding)
        {
            float requiredSpace = requiredSpaceWithoutPadding + (axis == 0 ? padding.horizontal : padding.vertical);
            Rect r = rectTransform.rect;
            float availableSpace = axis == 0 ? r.width : r.height;
            float surplusSpace = availableSpace - requiredSpace;
            float alignmentOnAxis = GetAlignmentOnAxis(axis);
            return (axis == 0 ? padding.left : padding.top) + surplusSpace * alignmentOnAxis;
        }

        protected float GetAlignmentOnAxis(int axis)
        {
            int alignment = (int)childAlignment;
            return axis == 0 ? (alignment % 3) * 0.5f : (alignment / 3) * 0.5f;
        }

        protected void SetLayoutInputForAxis(float totalMin, float totalPreferred, float totalFlexible, int axis)
        {
            if (axis == 0)
            {
                m_TotalMinSize.x = totalMin;
                m_TotalPreferredSize.x = totalPreferred;
                m_TotalFlexibleSize.x = totalFlexible;
            }
            else
            {
                m_TotalMinSize.y = totalMin;
                m_TotalPreferredSize.y = totalPreferred;
                m_TotalFlexibleSize.y = totalFlexible;
            }
        }

        /// <summary>
        /// Places a child at pos from the group's top-left on the axis, with the given size.
        /// </summary>
        protected void SetChildAlongAxis(RectTransform rect, int axis, float pos, float size)
        {
            if (rect == null)
            {
                return;
            }
            // Nothing records the child's position and size as driven by this group, as Unity's
            // driven-properties tracker does, so they stay editable in the inspector.
            rect.SetInsetAndSizeFromParentEdge(axis == 0 ? RectTransform.Edge.Left : RectTransform.Edge.Top, pos, size);
        }
    }
}
