// Stand-in for UnityEngine.UI.Slider (uGUI): a value kept between minValue and maxValue (whole numbers if asked) that invokes onValueChanged when it changes.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Slider : BarBase, IDragHandler
    {
        [Serializable]
        public class SliderEvent : UnityEvent<float>
        {
        }

        [SerializeField] private RectTransform m_FillRect;
        [SerializeField] private RectTransform m_HandleRect;
        [SerializeField] private float m_MinValue;
        [SerializeField] private float m_MaxValue = 1f;
        [SerializeField] private bool m_WholeNumbers;
        [SerializeField] protected float m_Value;
        [SerializeField] private SliderEvent m_OnValueChanged = new SliderEvent();

        public float minValue
        {
            get { return m_MinValue; }
            set
            {
                if (m_MinValue != value)
                {
                    m_MinValue = value;
                    Set(m_Value);
                    UpdateVisuals();
                }
            }
        }

        public float maxValue
        {
            get { return m_MaxValue; }
            set
            {
                if (m_MaxValue != value)
                {
                    m_MaxValue = value;
                    Set(m_Value);
                    UpdateVisuals();
                }
            }
        }

        public bool wholeNumbers
        {
            get { return m_WholeNumbers; }
            set
            {
                if (m_WholeNumbers != value)
                {
                    m_WholeNumbers = value;
                    Set(m_Value);
                    UpdateVisuals();
                }
            }
        }

        public virtual float value
        {
            get { return wholeNumbers ? Mathf.Round(m_Value) : m_Value; }
            set { Set(value); }
        }

        public float normalizedValue
        {
            get
            {
                if (Mathf.Approximately(minValue, maxValue))
                {
                    return 0f;
                }
                return Mathf.InverseLerp(minValue, maxValue, value);
            }
            set { this.value = Mathf.Lerp(minValue, maxValue, value); }
        }

        public SliderEvent onValueChanged
        {
            get { return m_OnValueChanged; }
            set { m_OnValueChanged = value; }
        }

        private float ClampValue(float input)
        {
            float newValue = Mathf.Clamp(input, minValue, maxValue);
            if (wholeNumbers)
            {
                newValue = Mathf.Round(newValue);
            }
            return newValue;
        }

        protected virtual void Set(float input, bool sendCallback = true)
        {
            float newValue = ClampValue(input);
            if (m_Value == newValue)
            {
                return;
            }
            m_Value = newValue;
            UpdateVisuals();
            if (sendCallback)
            {
                m_OnValueChanged.Invoke(newValue);
            }
        }

        /// <summary>
        /// Stretches the fill up to the value and sets the handle at it, along the slider's axis.
        /// </summary>
        private void UpdateVisuals()
        {
            float t = normalizedValue;
            if (m_FillRect != null)
            {
                Vector2 anchorMin = Vector2.zero;
                Vector2 anchorMax = Vector2.one;
                if (Axis == 0)
                {
                    if (ReverseValue) anchorMin.x = 1f - t; else anchorMax.x = t;
                }
                else
                {
                    if (ReverseValue) anchorMin.y = 1f - t; else anchorMax.y = t;
                }
                m_FillRect.anchorMin = anchorMin;
                m_FillRect.anchorMax = anchorMax;
            }
            if (m_HandleRect != null)
            {
                Vector2 anchorMin = Vector2.zero;
                Vector2 anchorMax = Vector2.one;
                float position = ReverseValue ? 1f - t : t;
                if (Axis == 0)
                {
                    anchorMin.x = anchorMax.x = position;
                }
                else
                {
                    anchorMin.y = anchorMax.y = position;
                }
                m_HandleRect.anchorMin = anchorMin;
                m_HandleRect.anchorMax = anchorMax;
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            Set(m_Value, false);
            UpdateVisuals();
        }

        /// <summary>
        /// Moves the value to where the pointer is along the slider's rect.
        /// </summary>
        private void UpdateDrag(PointerEventData eventData, Camera cam)
        {
            // This stub maps the pointer over the slider's own rect with no grab offset, while
            // uGUI uses the handle or fill container's rect and keeps the offset at which the
            // handle was grabbed.
            RectTransform clickRect = transform as RectTransform;
            if (clickRect == null)
            {
                return;
            }
            Vector2 localCursor;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(clickRect, eventData.position, cam, out localCursor))
            {
                return;
            }
            Rect r = clickRect.rect;
            float size = Axis == 0 ? r.width : r.height;
            if (size <= 0f)
            {
                return;
            }
            float t = Mathf.Clamp01(((Axis == 0 ? localCursor.x - r.x : localCursor.y - r.y)) / size);
            normalizedValue = ReverseValue ? 1f - t : t;
        }

        public override void OnPointerDown(PointerEventData eventData)
        {
            if (!MayDrag(eventData))
            {
                return;
            }
            base.OnPointerDown(eventData);
            UpdateDrag(eventData, eventData.pressEventCamera);
        }

        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!MayDrag(eventData))
            {
                return;
            }
            UpdateDrag(eventData, eventData.pressEventCamera);
        }
    }
}
