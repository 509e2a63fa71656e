/*
 * Turns a HUD closing area on and off by enabling its BoxCollider2D and Image together; Awake
 * disables UICollider interaction and starts it switched off.
 */
using UnityEngine;
using UnityEngine.UI;

public class HudClosingAreaController : MonoBehaviour
{
	private BoxCollider2D boxCollider;
	private Image image;
	private Button button;

	private void Awake()
	{
		GetComponent<UICollider>().Interactable = false;
		boxCollider = GetComponent<BoxCollider2D>();
		image = GetComponent<Image>();		
		StopUsing();
	}

	public void Use()
	{
		boxCollider.enabled = true;
		image.enabled = true;
	}

	public void StopUsing()
	{
		boxCollider.enabled = false;
		image.enabled = false;
	}

}
