/*
 * Configures a square white context button with a label, an icon and a click callback, and
 * forwards each click to that callback after playing the interface sound. Setup must run before
 * clicks do anything.
 */
using JALMELIO.Observation;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class CityContextControlButton : MonoBehaviour 
{
	[Header("Button")]
	public ButtonStyleController	buttonStyleController;
	public TextMeshProUGUI 			buttonTextView;
	public Image					buttonIconView;

	[Space]
	public TutorialUIItem		    tutorialUIItem;
	
	private ObserverCallback onClick;

	private static Vector2 SIZE_LARGE = new Vector2 (66, 66);
	private static Vector2 SIZE_SMALL = new Vector2 (54, 54);

	public bool Interactable
	{
		get { return buttonStyleController.interactable; }
		set { buttonStyleController.interactable = value; }
	}
	
	public void Setup(string buttonText, Sprite buttonIcon, ObserverCallback onClick)
	{
		buttonTextView.text = buttonText;
		buttonIconView.sprite = buttonIcon;
		buttonIconView.rectTransform.sizeDelta = SIZE_LARGE;
		buttonIconView.gameObject.SetActive(true);
		this.onClick = onClick;
		// A button without a callback is still shown but cannot be pressed.
		Interactable = (onClick != null);
		
		buttonStyleController.SetStyle(ButtonStyleEnum.BUTTON_STYLE_SQUARE_WHITE);

		if (TutorialController.RunningInstance != null && tutorialUIItem != null) {
			// Registers under a name built from the label, so tutorial hooks can target the button
			// by its text; for example, the label Build gives "CityContextControlButton-Build".
			tutorialUIItem.SetTutorialItemName (string.Format ("CityContextControlButton-{0}", buttonText));
		}
	}
	
	public void OnClick()
	{
		AudioController.Instance.PlayInterfaceCityContextGenericButton ();
		if (onClick != null)
		{
			onClick();
		}
	}
}
