/*
 * Puts a platform text editor over a Unity InputField or TMP_InputField on the same GameObject and
 * keeps the two in step. Until the native editor exists, text, interactable and focus calls go
 * straight to the Unity field. PrepareNativeEdit copies the field's text, style and placeholder
 * into cached state. CreateNativeEdit must follow it, because it sends that cached config and
 * marks the native side as created. From then on, setters send JSON instructions through
 * SendPluginMessage, and OnNativeEditUpdate takes the editor's events to update the cached text,
 * toggle the placeholder and re-raise the Unity field's own events.
 */
using Newtonsoft.Json.Linq;
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using TMPro;
using JALMELIO;
using JALMELIO.Extension;

public class NativeInputField : AbstractNativeComponent
{
    //--------------------------
    // Editor-adjustable Variables
    //--------------------------
    public JALMELIO.UI.AbstractViewController parentViewController;
    [Space]
    public bool submitOnReturn = false;
    /// <summary>
    /// Sent to the native editor only in the create message, like submitOnReturn and fontName, so
    /// changing them afterwards does not reach an editor already created.
    /// </summary>
    public bool animateWithKeyboard = false;
    public string fontName = "Arial";
    /// <summary>
    /// Raised after the end-edit handling when the native editor reports a submit, carrying the
    /// final text.
    /// </summary>
    [SerializeField]
    public OnSubmitEvent onSubmit = new OnSubmitEvent();
    [Serializable]
    public class OnSubmitEvent : UnityEvent<string> { };
    /// <summary>
    /// Raised on each keyboard message with whether the keyboard is shown, its height converted to
    /// canvas units, and the animation duration.
    /// </summary>
    [SerializeField]
    public OnKeyboardChangeEvent onKeyboardChange = new OnKeyboardChangeEvent();
    [Serializable]
    public class OnKeyboardChangeEvent : UnityEvent<bool, float, float> { };

    //--------------------------
    // Private Variables
    //--------------------------
    private bool m_nativeCreated = false;
    /// <summary>
    /// True from a begin-edit or change message until the next end-edit; while true, setting empty
    /// text does not bring the placeholder back.
    /// </summary>
    private bool m_editing = false;
    /// <summary>
    /// Root canvas height taken in PrepareNativeEdit; font size is divided by it on the way out and
    /// keyboard height multiplied by it on the way in.
    /// </summary>
    private float m_referenceHeight;
    /// <summary>
    /// Set by OnUIStackChanged; the native editor is shown only while this is true and the
    /// GameObject is active in the hierarchy.
    /// </summary>
    private bool m_topInHierarchy = false;
    private Canvas m_canvas
    {
        get { return ActiveKrakenScreenController.Instance.rootCanvas; }
    }
    /// <summary>
    /// Setup sets at most one of m_input and m_tmpInput, preferring the TMP field.
    /// </summary>
    private InputField m_input;
    private TMP_InputField m_tmpInput;
    /// <summary>
    /// Placeholder taken from the Unity field by PrepareNativeEdit; from then on this class shows
    /// and hides it itself.
    /// </summary>
    private GameObject m_placeholder;

    private InputFieldConfig m_config;
    /// <summary>
    /// Cached values that stand for the field's state once the native editor exists; the text and
    /// interactable getters return these instead of asking the Unity field.
    /// </summary>
    private string m_text;
    private bool m_interactable;

    /// <summary>
    /// Style copied from the Unity field and sent with Text_Create; align and contentType hold enum
    /// names as strings, and fontSize is a fraction of the canvas height.
    /// </summary>
    struct InputFieldConfig
    {
        public bool multiline;
        public Color textColor;
        public string contentType;
        public float fontSize;
        public string align;
    }
    //--------------------------
    public string text
    {
        // Reads the Unity field until the native editor exists, then returns the cached text,
        // which native change and end-edit messages keep updated.
        get {    
            if (!m_nativeCreated && m_tmpInput != null) {
                return m_tmpInput.text;
            }
            
            if (!m_nativeCreated && m_input != null) {
                return m_input.text;
            }

            return m_text;
        }

        set {
            // Once native, the text is cached and sent, then the placeholder is hidden for
            // non-empty text or shown for empty text when no edit is in progress.
            if (m_nativeCreated)
            {
                m_text = value;
                SetTextNative(value);

                if (m_placeholder != null && value.Length > 0) {
                    m_placeholder.SetActive(false);
                }
                else if (!m_editing && value.Length == 0 && m_placeholder != null) {
                    m_placeholder.SetActive(true);
                }
            }
            else if (m_tmpInput != null)
            {
                m_tmpInput.text = value;
            }
            else if (m_input != null)
            {
                m_input.text = value;
            }
        }
    }

    public bool interactable
    {
        get {    
            if (!m_nativeCreated && m_tmpInput != null) {
                return m_tmpInput.interactable;
            }
            
            if (!m_nativeCreated && m_input != null) {
                return m_input.interactable;
            }

            return m_interactable;
        }

        // Same split as text: the native editor gets an instruction, otherwise the Unity field is
        // set directly.
        set {
            if (m_nativeCreated)
            {
                m_interactable = value;
                SetInteractableNative(value);
            }
            else if (m_tmpInput != null)
            {
                m_tmpInput.interactable = value;
            }
            else if (m_input != null)
            {
                m_input.interactable = value;
            }
        }
    }

    void Awake() {
        Setup();
    }

    /// <summary>
    /// Resets the native flags and runs Setup again, which returns at once if Awake already found a
    /// field, then subscribes to UI stack changes; OnDestroy removes that subscription.
    /// </summary>
    void Start()
    {
        base.Start();
        m_nativeCreated = false;
        m_editing = false;
        Setup();
        KrakenScreenController.Instance.ObserveUIStack(OnUIStackChanged);
    }

    private void OnDestroy()
    {
        // Sends the remove instruction whether or not the native editor was created.
        RemoveNativeEdit();
        KrakenScreenController.Instance.RemoveUIStackObservation(OnUIStackChanged);
        base.OnDestroy();
    }

    /// <summary>
    /// Looks for the TMP field first and falls back to the legacy field only when none is found.
    /// </summary>
    void Setup() {
        if (m_tmpInput != null || m_input != null) {
            return;
        }
        m_tmpInput =  GetComponent<TMP_InputField>();
        if (m_tmpInput == null) {
            m_input = GetComponent<InputField>();
        }
    }

    private void OnEnable()
    {
        UpdateNativeVisibility();
    }

    private void OnDisable()
    {
        UpdateNativeVisibility();
    }

    /// <summary>
    /// Decides whether the parent view is frontmost by checking popups, then modals, dialogs and
    /// menus, and comparing the parent with the top of the first non-empty stack. Without a parent
    /// view the field always counts as on top; if every stack is empty the previous value is kept.
    /// </summary>
    private void OnUIStackChanged()
    {
        if (parentViewController == null)
        {
            m_topInHierarchy = true;
        }
        else if (KrakenScreenController.Instance.PopupCount > 0)
        {
            m_topInHierarchy = parentViewController == KrakenScreenController.Instance.TopPopup;
        }
        else if (KrakenScreenController.Instance.ModalCount > 0)
        {
            m_topInHierarchy = parentViewController == KrakenScreenController.Instance.TopModal;
        }
        else if (KrakenScreenController.Instance.DialogCount > 0)
        {
            m_topInHierarchy = parentViewController == KrakenScreenController.Instance.TopDialog;
        }
        else if (KrakenScreenController.Instance.MenuCount > 0)
        {
            m_topInHierarchy = parentViewController == KrakenScreenController.Instance.TopMenu;
        }

        UpdateNativeVisibility();
    }

    /// <summary>
    /// Always acts on the Unity field, even once the native editor exists.
    /// </summary>
    public void Select() {
        if (m_tmpInput != null) {
            m_tmpInput.Select();
        }
        else if (m_input != null) {
            m_input.Select();
        }
    }

    /// <summary>
    /// Focus is requested from the native editor by message once it exists; before that the Unity
    /// field's own activation is used.
    /// </summary>
    public void ActivateInputField() {
        if (m_nativeCreated) {
            SetFocusNative(true);
        }
        else if (m_tmpInput != null) {
            m_tmpInput.ActivateInputField();
        }
        else if (m_input != null) {
            m_input.ActivateInputField();
        }
    }

    public void DeactivateInputField() {
        if (m_nativeCreated) {
            SetFocusNative(false);
        }
        else  if (m_tmpInput != null) {
            m_tmpInput.DeactivateInputField();
        }
        else if (m_input != null) {
            m_input.DeactivateInputField();
        }
    }

    /// <summary>
    /// Must run before CreateNativeEdit, which sends the values gathered here.
    /// </summary>
    private void PrepareNativeEdit() {
        // Example: a 36-point font on a canvas 1920 units high gives fontSize 36 / 1920 = 0.01875.
        m_referenceHeight = ((RectTransform)m_canvas.transform).rect.height;

        if (m_tmpInput != null) {
            m_text = m_tmpInput.text;
            m_interactable = m_tmpInput.interactable;
            // placeholder is pulled out of the gameobject
            if (m_tmpInput.placeholder != null) {
                m_placeholder = m_tmpInput.placeholder.gameObject;
                // Clearing the field's reference stops the Unity field from toggling the
                // placeholder, leaving that to this class.
                m_tmpInput.placeholder = null;
            }
            TMP_Text text = m_tmpInput.textComponent;
            m_config.fontSize = text.fontSize / m_referenceHeight;
            m_config.textColor = text.color;
            m_config.align = text.alignment.ToString();
            m_config.contentType = m_tmpInput.contentType.ToString();
            // Any line type other than SingleLine counts as multiline.
            m_config.multiline = m_tmpInput.lineType == TMP_InputField.LineType.SingleLine ? false : true;
        }
                 
        if (m_input != null) {
            m_text = m_input.text;
            m_interactable = m_input.interactable;
            // placeholder is pulled out of the gameobject
            if (m_input.placeholder != null) {
                m_placeholder = m_input.placeholder.gameObject;
                m_input.placeholder = null;
            }
            Text text = m_input.textComponent;
            m_config.fontSize = text.fontSize / m_referenceHeight;
            m_config.textColor = text.color;
            m_config.align = text.alignment.ToString();
            m_config.contentType = m_input.contentType.ToString();
            m_config.multiline = m_input.lineType == InputField.LineType.SingleLine ? false : true;
        }

        if (m_tmpInput == null && m_input == null) {
            Debug.LogError("[NativeInputField] requires one of TMP_InputField and InputField");
        }
    }

    /// <summary>
    /// Does nothing until the native editor exists. The cached text is re-sent before showing, so
    /// the editor matches it after being hidden.
    /// </summary>
    void UpdateNativeVisibility() {
        bool nativeVisible = gameObject.activeInHierarchy && m_topInHierarchy;
        if (m_nativeCreated)
        {
            if (nativeVisible)
            {
                SetTextNative(m_text);
            }
            SetVisibleNative(nativeVisible);
        }
    }

    void OnTextBeginEdit(string text) {
        m_editing = true;
        if (m_placeholder != null) {
            m_placeholder.SetActive(false);
        }
    }

    void OnTextChange(string text)
    {
        m_text = text;
        // Going through the begin-edit handler marks the field as editing and hides the
        // placeholder, even when no begin-edit message came first.
        OnTextBeginEdit(text);
        // Re-raises the Unity field's value-changed event, so listeners wired to that field see
        // native edits.
        if (m_tmpInput != null && m_tmpInput.onValueChanged != null)
        {
            m_tmpInput.onValueChanged.Invoke(text);
        }
        else if (m_input != null && m_input.onValueChanged != null)
        {
            m_input.onValueChanged.Invoke(text);
        }
    }

    void OnTextEndEdit(string text) {
        m_editing = false;
        m_text = text;
        // The placeholder comes back only when editing ends with empty text.
        if (text.Length == 0 && m_placeholder != null) {
            m_placeholder.SetActive(true);
        }
        if (m_tmpInput != null && m_tmpInput.onEndEdit != null) {
            m_tmpInput.onEndEdit.Invoke(text);
        }
        else if (m_input != null && m_input.onEndEdit != null) {
            m_input.onEndEdit.Invoke(text);
        }
    }

    void OnTextSubmit(string text) {
        // Submit runs the full end-edit path first, so onEndEdit listeners fire before onSubmit.
        OnTextEndEdit(text);

        if (onSubmit != null) {
            onSubmit.Invoke(text);
        }
    }

    //--------------------------
    // Native Handling
    //--------------------------
    struct InputFieldMessage
    {
        /// <summary>
        /// Filled by ToObject from the incoming JSON by name; the edit messages use text, and
        /// ShowKeyboard uses show, keyboardHeight and animationDuration.
        /// </summary>
        public string instruction;
        public string text;
        public bool show;
        public float keyboardHeight;
        public float animationDuration;
    }

    public override void OnNativeEditUpdate(JObject messageObj)
    {
        // Dispatches native events by their instruction string; instructions other than the five
        // handled here are ignored.
        InputFieldMessage message = messageObj.ToObject<InputFieldMessage>();
        string instructionName = message.instruction;

        if (instructionName.Equals(MSG_SHOW_KEYBOARD)) {
            if (onKeyboardChange != null)
            {
                bool show = message.show;
                // Keyboard height arrives as a fraction of canvas height; for example, 0.4 with a
                // 1920 reference height becomes 768 canvas units.
                float keyboardHeight = message.keyboardHeight * m_referenceHeight;
                float animationDuration = message.animationDuration;
                onKeyboardChange.Invoke(show, keyboardHeight, animationDuration);
            }
        }
        else
        {
            string text = message.text;
            if (instructionName.Equals(MSG_TEXT_BEGIN_EDIT))
            {
                OnTextBeginEdit(text);
            }
            else if (instructionName.Equals(MSG_TEXT_CHANGE))
            {
                OnTextChange(text);
            }
            else if (instructionName.Equals(MSG_TEXT_END_EDIT))
            {
                OnTextEndEdit(text);
            }
            else if (instructionName.Equals(MSG_TEXT_SUBMIT))
            {
                OnTextSubmit(text);
            }
        }
    }

    /// <summary>
    /// Instruction names exchanged with the native side, so they must match the strings it sends
    /// and expects.
    /// </summary>
    static string MSG_SET_RECT = "SetRect";
    static string MSG_SET_FOCUS = "SetFocus";
    static string MSG_SET_VISIBLE = "SetVisible";
    static string MSG_SET_INTERACTABLE = "SetInteractable";
    static string MSG_TEXT_CREATE = "Text_Create";
    static string MSG_TEXT_REMOVE = "Text_Remove";
    static string MSG_SET_TEXT = "Text_SetText";
    static string MSG_GET_TEXT = "Text_GetText";
    static string MSG_TEXT_BEGIN_EDIT = "Text_BeginEdit";
    static string MSG_TEXT_CHANGE = "Text_Change";
    static string MSG_TEXT_END_EDIT = "Text_EndEdit";
    static string MSG_TEXT_SUBMIT = "Text_Submit";
    static string MSG_SHOW_KEYBOARD = "ShowKeyboard";

    /// <summary>
    /// Places the native editor over the Unity field's text component rather than the whole field,
    /// using a rect normalized against the root canvas.
    /// </summary>
    private void CreateNativeEdit() {
        Rect normalizedScreenRect;
        if (m_tmpInput != null) {
            normalizedScreenRect = m_tmpInput.textComponent.rectTransform.GetNormalizedScreenRect(m_canvas);
        }
        else if (m_input != null) {
            normalizedScreenRect = m_input.textComponent.rectTransform.GetNormalizedScreenRect(m_canvas);
        } else {  
            Debug.LogError("[NativeInputField] requires one of TMP_InputField and InputField");
            return;
        }
        JObject message = new JObject();
        message["instruction"] = MSG_TEXT_CREATE;
        message["x"] = normalizedScreenRect.x;
        message["y"] = normalizedScreenRect.y;
        message["width"] = normalizedScreenRect.width;
        message["height"] = normalizedScreenRect.height;
        message["textColor_r"] = m_config.textColor.r;
        message["textColor_g"] = m_config.textColor.g;
        message["textColor_b"] = m_config.textColor.b;
        message["textColor_a"] = m_config.textColor.a;
        message["font"] = fontName;
        message["fontSize"] = m_config.fontSize;
        message["contentType"] = m_config.contentType;
        message["align"] = m_config.align;
        message["multiline"] = m_config.multiline;
        message["submitOnReturn"] = submitOnReturn;
        message["animateWithKeyboard"] = animateWithKeyboard;

        SendPluginMessage(message);
        // Set only after the create message is sent; from here on, text, interactable and focus go
        // to the native editor.
        m_nativeCreated = true;
    }

    private void SetTextNative(string text)
    {
        JObject message = new JObject();
        message["instruction"] = MSG_SET_TEXT;
        message["text"] = text;

        SendPluginMessage(message);
    }

    /// <summary>
    /// Reads the text synchronously from the plugin's reply; an error reply gives an empty string.
    /// </summary>
    private string GetTextNative()
    {
        JObject message = new JObject();
        message["instruction"] = MSG_GET_TEXT;

        JObject retJson = SendPluginMessage(message);
        if (CheckError(retJson))
        {
            return string.Empty;
        }
        return retJson["text"].ToObject<string>();
    }

    private void RemoveNativeEdit()
    {
        JObject message = new JObject();
        message["instruction"] = MSG_TEXT_REMOVE;

        SendPluginMessage(message);
    }

    /// <summary>
    /// Sends a new position for the native editor, normalized against the root canvas as at
    /// creation.
    /// </summary>
    private void SetRectNative(RectTransform rectTransform)
    {
        Rect normalizedScreenRect = rectTransform.GetNormalizedScreenRect(m_canvas);
        JObject message = new JObject();
        message["instruction"] = MSG_SET_RECT;
        message["x"] = normalizedScreenRect.x;
        message["y"] = normalizedScreenRect.y;
        message["width"] = normalizedScreenRect.width;
        message["height"] = normalizedScreenRect.height;

        SendPluginMessage(message);
    }

    private void SetFocusNative(bool focus)
    {
        JObject message = new JObject();
        message["instruction"] = MSG_SET_FOCUS;
        message["focus"] = focus;

        SendPluginMessage(message);
    }

    private void SetVisibleNative(bool visible)
    {
        JObject message = new JObject();
        message["instruction"] = MSG_SET_VISIBLE;
        message["visible"] = visible;

        SendPluginMessage(message);
    }

    private void SetInteractableNative(bool interactable)
    {
        JObject message = new JObject();
        message["instruction"] = MSG_SET_INTERACTABLE;
        message["interactable"] = interactable;

        SendPluginMessage(message);
    }

    /// <summary>
    /// Treats a reply as failed only when it has an error key, which is logged; a null reply counts
    /// as no error.
    /// </summary>
    static bool CheckError(JObject retJson)
    {
        JToken error;

        if (retJson != null && retJson.TryGetValue("error", out error))
        {
            Debug.LogErrorFormat("NativeInputField error {0}", error.ToObject<string>());
            return true;
        }

        return false;
    }
}
