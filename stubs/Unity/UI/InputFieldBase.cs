// Stand-in for what uGUI's InputField and TextMeshPro's TMP_InputField share: keeps the text (limited as configured), shows it in the text component, invokes onValueChanged on each change and onEndEdit when editing ends.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// An input field whose text is shown by a TText (uGUI's Text or TextMeshPro's TMP_Text).
    /// </summary>
    public abstract class InputFieldBase<TText> : Selectable, IPointerClickHandler where TText : Graphic
    {
        public enum ContentType
        {
            Standard = 0,
            Autocorrected = 1,
            IntegerNumber = 2,
            DecimalNumber = 3,
            Alphanumeric = 4,
            Name = 5,
            EmailAddress = 6,
            Password = 7,
            Pin = 8,
            Custom = 9
        }

        public enum LineType
        {
            SingleLine = 0,
            MultiLineSubmit = 1,
            MultiLineNewline = 2
        }

        [Serializable]
        public class SubmitEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public class OnChangeEvent : UnityEvent<string>
        {
        }

        [SerializeField] protected TText m_TextComponent;
        [SerializeField] protected Graphic m_Placeholder;
        [SerializeField] private ContentType m_ContentType = ContentType.Standard;
        [SerializeField] private LineType m_LineType = LineType.SingleLine;
        [SerializeField] protected int m_CharacterLimit;
        [SerializeField] protected bool m_ReadOnly;
        [SerializeField] private char m_AsteriskChar = '*';
        [SerializeField] private SubmitEvent m_OnEndEdit = new SubmitEvent();
        [SerializeField] private OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        [SerializeField] protected string m_Text = string.Empty;

        [System.NonSerialized] private bool m_AllowInput;

        public string text
        {
            get { return m_Text; }
            set { SetText(value, true); }
        }

        public TText textComponent
        {
            get { return m_TextComponent; }
            set
            {
                m_TextComponent = value;
                UpdateLabel();
            }
        }

        public Graphic placeholder
        {
            get { return m_Placeholder; }
            set
            {
                m_Placeholder = value;
                UpdateLabel();
            }
        }

        public ContentType contentType
        {
            get { return m_ContentType; }
            set
            {
                m_ContentType = value;
                UpdateLabel();
            }
        }

        public LineType lineType
        {
            get { return m_LineType; }
            set { m_LineType = value; }
        }

        public SubmitEvent onEndEdit
        {
            get { return m_OnEndEdit; }
            set { m_OnEndEdit = value; }
        }

        public OnChangeEvent onValueChanged
        {
            get { return m_OnValueChanged; }
            set { m_OnValueChanged = value; }
        }

        protected void SetText(string value, bool sendCallback)
        {
            string val = (value ?? string.Empty).Replace("\0", string.Empty);
            if (m_LineType == LineType.SingleLine)
            {
                val = val.Replace("\n", string.Empty).Replace("\t", string.Empty);
            }
            // The content type sets no character validation here, so an IntegerNumber field keeps
            // letters; Unity's InputField drops the characters its validation rejects.
            if (m_CharacterLimit > 0 && val.Length > m_CharacterLimit)
            {
                val = val.Substring(0, m_CharacterLimit);
            }
            if (m_Text == val)
            {
                return;
            }
            m_Text = val;
            UpdateLabel();
            if (sendCallback)
            {
                m_OnValueChanged.Invoke(m_Text);
            }
        }

        /// <summary>
        /// Shows the text (masked for a password or pin) in the text component, and the placeholder only while empty.
        /// </summary>
        protected void UpdateLabel()
        {
            if (m_Placeholder != null)
            {
                m_Placeholder.enabled = string.IsNullOrEmpty(m_Text);
            }
            if (m_TextComponent != null)
            {
                bool masked = m_ContentType == ContentType.Password || m_ContentType == ContentType.Pin;
                ShowText(masked ? new string(m_AsteriskChar, m_Text.Length) : m_Text);
            }
        }

        /// <summary>
        /// Puts the shown text into the text component (not null).
        /// </summary>
        protected abstract void ShowText(string value);

        protected override void OnEnable()
        {
            base.OnEnable();
            UpdateLabel();
        }

        protected override void OnDisable()
        {
            DeactivateInputField();
            base.OnDisable();
        }

        /// <summary>
        /// Starts editing; the on-screen keyboard and caret of the engine have no stand-in.
        /// </summary>
        public void ActivateInputField()
        {
            if (m_TextComponent == null || !IsActive() || !IsInteractable())
            {
                return;
            }
            // Editing starts at once here, whereas Unity's field only flags itself and activates
            // on its next update.
            m_AllowInput = true;
        }

        /// <summary>
        /// Ends editing and reports the text through onEndEdit.
        /// </summary>
        public void DeactivateInputField()
        {
            if (!m_AllowInput)
            {
                return;
            }
            m_AllowInput = false;
            UpdateLabel();
            if (IsInteractable())
            {
                // Nothing here restores the text when editing is cancelled, unlike Unity, whose
                // field reverts to the original text after Escape before reporting the end of
                // editing.
                m_OnEndEdit.Invoke(m_Text);
            }
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }
            ActivateInputField();
        }
    }
}
