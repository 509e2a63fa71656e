// Stand-in for UnityEngine.UI.ScrollRect (uGUI): moves its content inside the viewport by drag, scroll or normalized position, and invokes onValueChanged when the content moves.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour, IInitializePotentialDragHandler, IBeginDragHandler, IEndDragHandler, IDragHandler
    {
        public enum MovementType
        {
            Unrestricted = 0,
            Elastic = 1,
            Clamped = 2
        }

        [Serializable]
        public class ScrollRectEvent : UnityEvent<Vector2>
        {
        }

        [SerializeField] private RectTransform m_Content;
        [SerializeField] private bool m_Horizontal = true;
        [SerializeField] private bool m_Vertical = true;
        [SerializeField] private MovementType m_MovementType = MovementType.Elastic;
        [SerializeField] private float m_ScrollSensitivity = 1f;
        [SerializeField] private RectTransform m_Viewport;
        [SerializeField] private Scrollbar m_HorizontalScrollbar;
        [SerializeField] private Scrollbar m_VerticalScrollbar;
        [SerializeField] private ScrollRectEvent m_OnValueChanged = new ScrollRectEvent();

        /// <summary>
        /// The velocity is zeroed as in Unity, but nothing here ever moves the content by it.
        /// Unity's LateUpdate carries the content on by it after a drag when inertia is on.
        /// </summary>
        [System.NonSerialized] private Vector2 m_Velocity;
        [System.NonSerialized] private bool m_Dragging;

        // The position last asked for on an axis along which the content does not overflow the view (nothing can
        // move there, but the value is kept as set).
        private Vector2 m_NormalizedPosition = new Vector2(0f, 1f);

        [System.NonSerialized] private Vector2 m_PrevPosition;
        [System.NonSerialized] private Vector2 m_PrevNormalizedPosition;
        [System.NonSerialized] private bool m_HasPrevData;
        [System.NonSerialized] private bool m_UpdatingScrollbars;

        public RectTransform content
        {
            get { return m_Content; }
            set { m_Content = value; }
        }

        public bool horizontal
        {
            get { return m_Horizontal; }
            set { m_Horizontal = value; }
        }

        public bool vertical
        {
            get { return m_Vertical; }
            set { m_Vertical = value; }
        }

        public RectTransform viewport
        {
            get { return m_Viewport; }
            set { m_Viewport = value; }
        }

        public Scrollbar horizontalScrollbar
        {
            get { return m_HorizontalScrollbar; }
            set
            {
                if (m_HorizontalScrollbar != null)
                {
                    m_HorizontalScrollbar.onValueChanged.RemoveListener(SetHorizontalNormalizedPosition);
                }
                m_HorizontalScrollbar = value;
                if (m_HorizontalScrollbar != null && IsActive())
                {
                    m_HorizontalScrollbar.onValueChanged.AddListener(SetHorizontalNormalizedPosition);
                }
            }
        }

        public Scrollbar verticalScrollbar
        {
            get { return m_VerticalScrollbar; }
            set
            {
                if (m_VerticalScrollbar != null)
                {
                    m_VerticalScrollbar.onValueChanged.RemoveListener(SetVerticalNormalizedPosition);
                }
                m_VerticalScrollbar = value;
                if (m_VerticalScrollbar != null && IsActive())
                {
                    m_VerticalScrollbar.onValueChanged.AddListener(SetVerticalNormalizedPosition);
                }
            }
        }

        public ScrollRectEvent onValueChanged
        {
            get { return m_OnValueChanged; }
            set { m_OnValueChanged = value; }
        }

        public Vector2 velocity
        {
            get { return m_Velocity; }
            set { m_Velocity = value; }
        }

        protected RectTransform viewRect
        {
            get { return m_Viewport != null ? m_Viewport : (RectTransform)transform; }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            if (m_HorizontalScrollbar != null)
            {
                m_HorizontalScrollbar.onValueChanged.AddListener(SetHorizontalNormalizedPosition);
            }
            if (m_VerticalScrollbar != null)
            {
                m_VerticalScrollbar.onValueChanged.AddListener(SetVerticalNormalizedPosition);
            }
            // Only a move after this point is reported.
            m_PrevPosition = m_Content != null ? m_Content.anchoredPosition : Vector2.zero;
            m_PrevNormalizedPosition = normalizedPosition;
            m_HasPrevData = true;
        }

        protected override void OnDisable()
        {
            if (m_HorizontalScrollbar != null)
            {
                m_HorizontalScrollbar.onValueChanged.RemoveListener(SetHorizontalNormalizedPosition);
            }
            if (m_VerticalScrollbar != null)
            {
                m_VerticalScrollbar.onValueChanged.RemoveListener(SetVerticalNormalizedPosition);
            }
            m_Dragging = false;
            m_Velocity = Vector2.zero;
            m_HasPrevData = false;
            base.OnDisable();
        }

        /// <summary>
        /// The content's rect in the view's space, as min and max corners on both axes.
        /// </summary>
        private void GetBounds(out Rect viewBounds, out Rect contentBounds)
        {
            viewBounds = viewRect.rect;
            if (m_Content == null)
            {
                contentBounds = viewBounds;
                return;
            }
            var corners = new Vector3[4];
            m_Content.GetWorldCorners(corners);
            RectTransform view = viewRect;
            Vector3 min = view.InverseTransformPoint(corners[0]);
            Vector3 max = min;
            for (int i = 1; i < 4; i++)
            {
                Vector3 p = view.InverseTransformPoint(corners[i]);
                min = Vector3.Min(min, p);
                max = Vector3.Max(max, p);
            }
            contentBounds = Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }

        private static float Min(Rect r, int axis)
        {
            return axis == 0 ? r.xMin : r.yMin;
        }

        private static float Size(Rect r, int axis)
        {
            return axis == 0 ? r.width : r.height;
        }

        private static float Get(Vector2 v, int axis)
        {
            return axis == 0 ? v.x : v.y;
        }

        /// <summary>
        /// 0 when the content's start edge meets the view's (left / bottom), 1 at the other end; the kept value on an
        /// axis where the content fits in the view.
        /// </summary>
        private float GetNormalizedPosition(int axis)
        {
            Rect viewBounds;
            Rect contentBounds;
            GetBounds(out viewBounds, out contentBounds);
            float hidden = Size(contentBounds, axis) - Size(viewBounds, axis);
            // Where the content fits the view, Unity returns 1 if the view's start edge lies past
            // the content's and 0 otherwise. This stub returns the value last set on that axis,
            // which starts at 0 horizontally and 1 vertically.
            if (m_Content == null || hidden <= 0.01f)
            {
                return Get(m_NormalizedPosition, axis);
            }
            return (Min(viewBounds, axis) - Min(contentBounds, axis)) / hidden;
        }

        protected virtual void SetNormalizedPosition(float value, int axis)
        {
            if (axis == 0)
            {
                m_NormalizedPosition.x = value;
            }
            else
            {
                m_NormalizedPosition.y = value;
            }
            if (m_Content != null)
            {
                Rect viewBounds;
                Rect contentBounds;
                GetBounds(out viewBounds, out contentBounds);
                float hidden = Size(contentBounds, axis) - Size(viewBounds, axis);
                if (hidden > 0.01f)
                {
                    float contentMin = Min(viewBounds, axis) - value * hidden;
                    Vector3 localPosition = m_Content.localPosition;
                    float offset = contentMin - Min(contentBounds, axis);
                    if (Mathf.Abs(offset) > 0.01f)
                    {
                        if (axis == 0)
                        {
                            localPosition.x += offset;
                            m_Velocity.x = 0f;
                        }
                        else
                        {
                            localPosition.y += offset;
                            m_Velocity.y = 0f;
                        }
                        m_Content.localPosition = localPosition;
                    }
                }
            }
            // Unity invokes onValueChanged once per frame, from LateUpdate. This stub also reports
            // at once from every normalized-position setter, drag and scroll.
            NotifyIfMoved();
        }

        public Vector2 normalizedPosition
        {
            get { return new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition); }
            set
            {
                SetNormalizedPosition(value.x, 0);
                SetNormalizedPosition(value.y, 1);
            }
        }

        public float horizontalNormalizedPosition
        {
            get { return GetNormalizedPosition(0); }
            set { SetNormalizedPosition(value, 0); }
        }

        public float verticalNormalizedPosition
        {
            get { return GetNormalizedPosition(1); }
            set { SetNormalizedPosition(value, 1); }
        }

        private void SetHorizontalNormalizedPosition(float value)
        {
            if (!m_UpdatingScrollbars)
            {
                SetNormalizedPosition(value, 0);
            }
        }

        private void SetVerticalNormalizedPosition(float value)
        {
            if (!m_UpdatingScrollbars)
            {
                SetNormalizedPosition(value, 1);
            }
        }

        /// <summary>
        /// When the content or the position moved since last time: the scrollbars follow and onValueChanged is
        /// invoked with the new normalized position.
        /// </summary>
        private void NotifyIfMoved()
        {
            Vector2 position = m_Content != null ? m_Content.anchoredPosition : Vector2.zero;
            Vector2 normalized = normalizedPosition;
            bool moved = !m_HasPrevData || position != m_PrevPosition || normalized != m_PrevNormalizedPosition;
            if (!moved)
            {
                return;
            }
            m_HasPrevData = true;
            m_PrevPosition = position;
            m_PrevNormalizedPosition = normalized;
            m_UpdatingScrollbars = true;
            if (m_HorizontalScrollbar != null)
            {
                // Only the value follows here. Unity also sets each scrollbar's size to the
                // visible share of the content.
                m_HorizontalScrollbar.value = normalized.x;
            }
            if (m_VerticalScrollbar != null)
            {
                m_VerticalScrollbar.value = normalized.y;
            }
            m_UpdatingScrollbars = false;
            // An inactive scroll rect has no frame update in which the engine would report the move.
            if (IsActive())
            {
                m_OnValueChanged.Invoke(normalized);
            }
        }

        protected virtual void LateUpdate()
        {
            if (m_Content == null)
            {
                return;
            }
            NotifyIfMoved();
        }

        /// <summary>
        /// Moves the content by delta on the axes that scroll; a clamped (or elastic, which has no time to spring
        /// back here) scroll rect keeps the content covering the view.
        /// </summary>
        private void MoveContent(Vector2 delta)
        {
            if (m_Content == null)
            {
                return;
            }
            if (!m_Horizontal)
            {
                delta.x = 0f;
            }
            if (!m_Vertical)
            {
                delta.y = 0f;
            }
            Vector3 localPosition = m_Content.localPosition;
            localPosition.x += delta.x;
            localPosition.y += delta.y;
            m_Content.localPosition = localPosition;
            if (m_MovementType != MovementType.Unrestricted)
            {
                Rect viewBounds;
                Rect contentBounds;
                GetBounds(out viewBounds, out contentBounds);
                localPosition = m_Content.localPosition;
                localPosition.x += ClampOffset(viewBounds.xMin, viewBounds.xMax, contentBounds.xMin, contentBounds.xMax);
                localPosition.y += ClampOffset(viewBounds.yMin, viewBounds.yMax, contentBounds.yMin, contentBounds.yMax);
                m_Content.localPosition = localPosition;
            }
            NotifyIfMoved();
        }

        private static float ClampOffset(float viewMin, float viewMax, float contentMin, float contentMax)
        {
            // Unity first grows content bounds smaller than the view to the view's size, placed by
            // the content's pivot, so clamping holds such content in place. Here it can move
            // freely inside the view.
            if (contentMax - contentMin <= viewMax - viewMin)
            {
                // Content that fits in the view has nothing to hide on that axis.
                return 0f;
            }
            if (contentMin > viewMin)
            {
                return viewMin - contentMin;
            }
            if (contentMax < viewMax)
            {
                return viewMax - contentMax;
            }
            return 0f;
        }

        public virtual void OnInitializePotentialDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }
            m_Velocity = Vector2.zero;
        }

        public virtual void OnBeginDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive())
            {
                return;
            }
            m_Dragging = true;
        }

        public virtual void OnEndDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }
            m_Dragging = false;
        }

        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!m_Dragging || eventData.button != PointerEventData.InputButton.Left || !IsActive())
            {
                return;
            }
            // Unity moves the content by the pointer's travel since the drag began, taken in the
            // view's local space. This stub adds the event's screen-space delta, so the two differ
            // on a scaled canvas or a camera canvas.
            MoveContent(eventData.delta);
        }

        /// <summary>
        /// Unlike Unity's ScrollRect, the class does not declare IScrollHandler, so the event
        /// system's scroll dispatch never reaches this method; only a direct call runs it.
        /// </summary>
        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive())
            {
                return;
            }
            Vector2 delta = data.scrollDelta;
            // A wheel turned down gives a positive y; content moves up for it.
            delta.y *= -1;
            if (m_Vertical && !m_Horizontal)
            {
                if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y))
                {
                    delta.y = delta.x;
                }
                delta.x = 0;
            }
            if (m_Horizontal && !m_Vertical)
            {
                if (Mathf.Abs(delta.y) > Mathf.Abs(delta.x))
                {
                    delta.x = delta.y;
                }
                delta.y = 0;
            }
            MoveContent(delta * m_ScrollSensitivity);
        }
    }
}
