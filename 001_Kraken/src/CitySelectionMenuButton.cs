/*
 * A pooled menu button that shows either a plain action with optional detail text and icon, or a
 * timer-driven speedup control. Awake records the inspector colors of the detail text, the detail
 * icon and the text's outline, and derives dimmed copies at 70% alpha. The Interactable setter
 * swaps between these pairs, so Awake must run before either Setup. The first Setup makes the
 * button interactable only when a click callback is given. The second Setup clears that callback
 * and passes its help, speedup and free callbacks to the timer driver instead.
 */
using JALMELIO.Observation;
using UnityEngine;
using UnityEngine.UI;

public class CitySelectionMenuButton : MonoBehaviour {
	/// <summary>
	/// The action Setup uses the large icon size and the timer Setup uses the small one.
	/// </summary>
	private static Vector2 SIZE_LARGE = new Vector2(66f, 66f);
	private static Vector2 SIZE_SMALL = new Vector2(54f, 54f);
	
	
	[Header("Button")]
	public ButtonStyleController buttonStyleController;
	public ButtonStyleTimerDriver buttonStyleTimerDriver;
	public Text buttonTextView;
	public Image buttonIconView;
	
	[Header("Details")]
	public Text detailTextView;
	public Image detailIconView;
	
	public GameObject detailIconViewContainer;	// Use this to hide a frame again the icon. May have background strictly for the icon on its own.

	
	/// <summary>
	/// Fetched in Awake, so the detail text and the detail icon must each carry an Outline for the
	/// Interactable setter to work.
	/// </summary>
	private Outline detailTextOutlineView;
	private Outline detailIconOutlineView;
	private ObserverCallback onClick;

    private Color detailIconInteractable;
    private Color detailIconNotInteractable;
    private Color detailTextInteractable;
    private Color detailTextNotInteractable;
    /// <summary>
    /// Both outlines share this one pair, which is taken from the text's outline only.
    /// </summary>
    private Color detailOutlineInteractable;
    private Color detailOutlineNotInteractable;

	public bool Interactable {
		get { return buttonStyleController.interactable; }

		set {
			buttonStyleController.interactable = value;

            detailTextView.color = value ? detailTextInteractable : detailTextNotInteractable;
            detailIconView.color = value ? detailIconInteractable : detailIconNotInteractable;
            detailTextOutlineView.effectColor = value ? detailOutlineInteractable : detailOutlineNotInteractable;
            detailIconOutlineView.effectColor = value ? detailOutlineInteractable : detailOutlineNotInteractable;
        }
	}

	void Awake() {
        detailTextInteractable = detailTextView.color;
        // Only alpha is scaled: an alpha of 1.0 dims to 0.7, and 0.5 dims to 0.35.
        detailTextNotInteractable = new Color(detailTextView.color.r, detailTextView.color.g, detailTextView.color.b, detailTextView.color.a * 0.7f);

        detailIconInteractable = detailIconView.color;
        detailIconNotInteractable = new Color(detailIconView.color.r, detailIconView.color.g, detailIconView.color.b, detailIconView.color.a * 0.7f);

        detailTextOutlineView = detailTextView.GetComponent<Outline>();
        detailIconOutlineView = detailIconView.GetComponent<Outline>();

        detailOutlineInteractable = detailTextOutlineView.effectColor;
        detailOutlineNotInteractable = new Color(detailTextOutlineView.effectColor.r, detailTextOutlineView.effectColor.g, detailTextOutlineView.effectColor.b, detailTextOutlineView.effectColor.a * 0.7f);
    }

	public void Setup(
		string buttonText, Sprite buttonIcon, ObserverCallback onClick, 
		string detailText = null, Sprite detailIcon = null
	) {
		buttonTextView.text = buttonText;
		buttonIconView.sprite = buttonIcon;
		buttonIconView.rectTransform.sizeDelta = SIZE_LARGE;
		buttonIconView.gameObject.SetActive(true);

		this.onClick = onClick;
		// A null callback greys out the button and its details.
		Interactable = (onClick != null);
		
		detailTextView.text = detailText;
		detailTextView.gameObject.SetActive(detailText != null);

		detailIconView.sprite = detailIcon;
		detailIconView.gameObject.SetActive(true);
		// The icon view stays active, and its container controls visibility, so a null icon hides
		// the whole frame.
		detailIconViewContainer.SetActive(detailIcon != null);

		buttonStyleTimerDriver.Setup();
		buttonStyleController.SetStyle(ButtonStyleEnum.BUTTON_STYLE_SQUARE_WHITE);
	}

	public void Setup(
		AbstractTimerTracker tracker, 
		ObserverCallback onHelp=null, ObserverCallback onSpeedup=null, 
		ObserverCallback onFree=null
	) {
		// With no callback, OnClick does nothing, and taps reach the timer driver's callbacks
		// instead.
		onClick = null;
		Interactable = true;

		// Only the size changes here, so the icon sprite set by an earlier Setup is kept.
		buttonIconView.rectTransform.sizeDelta = SIZE_SMALL;
		
		buttonTextView.text = new LocalizedString("Speedup");
		
		detailTextView.gameObject.SetActive(true);
		
		buttonStyleTimerDriver.Setup(
			tracker,  
			onHelpClick: onHelp, onSpeedupClick: onSpeedup, onCompleteClick: onFree, onFreeClick: onFree
		);
	}
	
	public void OnClick() {
		if (onClick != null) {
			onClick();
		}
	}
}
