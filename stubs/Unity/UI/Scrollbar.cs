// Stand-in for UnityEngine.UI.Scrollbar (uGUI): a value between 0 and 1 (in steps if asked) that invokes onValueChanged when it changes.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Scrollbar : BarBase, IDragHandler
    {
        [Serializable]
        public class ScrollEvent : UnityEvent<float>
        {
        }

        [SerializeField] private RectTransform m_HandleRect;
        [Range(0f, 1f)] [SerializeField] private float m_Value;
        [Range(0f, 1f)] [SerializeField] private float m_Size = 0.2f;
        [Range(0, 11)] [SerializeField] private int m_NumberOfSteps;
        [SerializeField] private ScrollEvent m_OnValueChanged = new ScrollEvent();

        public RectTransform handleRect
        {
            get { return m_HandleRect; }
            set { m_HandleRect = value; UpdateVisuals(); }
        }

        public float value
        {
            get
            {
                float val = m_Value;
                if (m_NumberOfSteps > 1)
                {
                    val = Mathf.Round(val * (m_NumberOfSteps - 1)) / (m_NumberOfSteps - 1);
                }
                return val;
            }
            set { Set(value); }
        }

        public float size
        {
            get { return m_Size; }
            set
            {
                m_Size = Mathf.Clamp01(value);
                UpdateVisuals();
            }
        }

        public ScrollEvent onValueChanged
        {
            get { return m_OnValueChanged; }
            set { m_OnValueChanged = value; }
        }

        private void Set(float input, bool sendCallback = true)
        {
            float currentValue = m_Value;
            m_Value = Mathf.Clamp01(input);
            if (currentValue == value)
            {
                return;
            }
            UpdateVisuals();
            if (sendCallback)
            {
                m_OnValueChanged.Invoke(value);
            }
        }

        /// <summary>
        /// Sizes the handle to size and moves it to the value along the bar's axis.
        /// </summary>
        private void UpdateVisuals()
        {
            if (m_HandleRect == null)
            {
                return;
            }
            Vector2 anchorMin = Vector2.zero;
            Vector2 anchorMax = Vector2.one;
            float movement = Mathf.Clamp01(value) * (1f - size);
            if (ReverseValue)
            {
                if (Axis == 0) { anchorMin.x = 1f - movement - size; anchorMax.x = 1f - movement; }
                else { anchorMin.y = 1f - movement - size; anchorMax.y = 1f - movement; }
            }
            else
            {
                if (Axis == 0) { anchorMin.x = movement; anchorMax.x = movement + size; }
                else { anchorMin.y = movement; anchorMax.y = movement + size; }
            }
            m_HandleRect.anchorMin = anchorMin;
            m_HandleRect.anchorMax = anchorMax;
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            Set(m_Value, false);
            UpdateVisuals();
        }

        /// <summary>
        /// Moves the value by the pointer's movement relative to the free length of the bar.
        /// </summary>
        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!MayDrag(eventData))
            {
                return;
            }
            RectTransform barRect = transform as RectTransform;
            if (barRect == null)
            {
                return;
            }
            Rect r = barRect.rect;
            float freeLength = (Axis == 0 ? r.width : r.height) * (1f - size);
            if (freeLength <= 0f)
            {
                return;
            }
            // Unity's Scrollbar sets the value from the pointer's position in the bar's local
            // space, measured from where the handle was grabbed. This stub adds the event's
            // screen-space delta, so the two differ on a scaled canvas or one seen through a
            // camera.
            float delta = (Axis == 0 ? eventData.delta.x : eventData.delta.y) / freeLength;
            value = Mathf.Clamp01(value + (ReverseValue ? -delta : delta));
        }
    }
}
