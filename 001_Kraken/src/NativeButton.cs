/*
 * Mirrors a Unity Button with a native button through AbstractNativeComponent's plugin messages.
 * Each outgoing message carries an instruction string plus rect, visibility or interactable
 * values, and rects are normalized against the parent canvas. Once m_created is set, enabling,
 * disabling and the interactable property forward their state. A Button_Click message from the
 * native side invokes the Unity button's onClick listeners. Destroying the component unregisters
 * it and sends a remove message.
 */
using UnityEngine;
using UnityEngine.UI;
using JALMELIO.Collections;
using JALMELIO.Extension;
using Newtonsoft.Json.Linq;

[RequireComponent(typeof(Button))]
public class NativeButton : AbstractNativeComponent
{
    public bool animateWithKeyboard;

    private bool m_created;
    private Canvas m_canvas;
    private Button m_button;
    private RectTransform m_rectTransform;

	public bool interactable {
		get { return m_button.interactable; }
		set	{
			m_button.interactable = value;
			// Native state is pushed only after creation; before that, only the Unity button
			// changes.
			if (m_created) SetInteractableNative(value);
		}
	}

	private static string MSG_BUTTON_CREATE			= "Button_Create";
	private static string MSG_BUTTON_REMOVE			= "Button_Remove";
	private static string MSG_SET_RECT 				= "SetRect";
	private static string MSG_SET_VISIBLE 			= "SetVisible";
	private static string MSG_SET_INTERACTABLE	    = "SetInteractable";
	private static string MSG_BUTTON_CLICK			= "Button_Click";

    private void Awake() {
		Setup();
    }
    private void OnEnable() {
	    if (m_created) SetVisibleNative(true);
    }
    private void OnDisable() {
	    if (m_created) SetVisibleNative(false);
    }
    /// <summary>
    /// base.Start is called explicitly so the component registers and gets its receiver id.
    /// m_created starts false so that state changes send nothing before CreateNativeButton has run.
    /// </summary>
    private void Start() {
        base.Start();
        m_created = false;
        Setup();
    }
    /// <summary>
    /// base.OnDestroy removes the receiver registration before the remove message is sent.
    /// </summary>
    private void OnDestroy() {
        base.OnDestroy();
        RemoveNativeButton();
    }

    private void Setup()
    {
        if (m_button == null)
        {
            m_button = GetComponent<Button>();
        }
    }

    private void PrepareNativeButton()
    {
        m_canvas = GetComponentInParent<Canvas>();
        m_rectTransform = GetComponent<RectTransform>();
    }

    private void OnClick()
    {
        if (m_button.onClick != null)
	        m_button.onClick.Invoke();
    }

	/// <summary>
	/// Typed view of an incoming message; only the instruction field is read.
	/// </summary>
	private struct ButtonMessage
	{
		public string instruction;
	}

    public override void OnNativeEditUpdate(JObject messageObj)
    {
        ButtonMessage message = messageObj.ToObject<ButtonMessage>();
        string instruction = message.instruction;
        // Only click messages are acted on; any other instruction is ignored.
        if (instruction.Equals(MSG_BUTTON_CLICK))
            OnClick();
    }

	private void CreateNativeButton() {
        // The rect is taken relative to m_canvas, so PrepareNativeButton must have filled m_canvas
        // and m_rectTransform first.
        Rect rect = m_rectTransform.GetNormalizedScreenRect(m_canvas);
        JObject jsonMsg = new JObject();
        jsonMsg["instruction"] = MSG_BUTTON_CREATE;
        jsonMsg["x"] = rect.x;
		jsonMsg["y"] = rect.y;
		jsonMsg["width"] = rect.width;
		jsonMsg["height"] = rect.height;
		jsonMsg["animateWithKeyboard"] = animateWithKeyboard;
        SendPluginMessage(jsonMsg);
	    // Marks creation so that later enable, disable and interactable changes are forwarded.
	    m_created = true;
    }

	private void RemoveNativeButton() {
		JObject jsonMsg = new JObject();
		jsonMsg["instruction"] = MSG_BUTTON_REMOVE;
		SendPluginMessage(jsonMsg);
	}

	public void SetRectNative(RectTransform rectTransform) {
		Rect rect = rectTransform.GetNormalizedScreenRect(m_canvas);
		JObject jsonMsg = new JObject();
		jsonMsg["instruction"] = MSG_SET_RECT;
		jsonMsg["x"] = rect.x;
		jsonMsg["y"] = rect.y;
		jsonMsg["width"] = rect.width;
		jsonMsg["height"] = rect.height;
		SendPluginMessage(jsonMsg);
	}

    public void SetVisibleNative(bool visible) {
		JObject jsonMsg = new JObject();
		jsonMsg["instruction"] = MSG_SET_VISIBLE;
		jsonMsg["visible"] = visible;
		SendPluginMessage(jsonMsg);
    }

	public void SetInteractableNative(bool interactable) {
		JObject jsonMsg = new JObject();
		jsonMsg["instruction"] = MSG_SET_INTERACTABLE;
		jsonMsg["interactable"] = interactable;
		SendPluginMessage(jsonMsg);
    }
}
