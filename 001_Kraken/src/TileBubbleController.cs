using UnityEngine;
using UnityEngine.UI;

public class TileBubbleController : MonoBehaviour
{
	public string bubbleTag; // The bubble's tag, needed for iterating through all bubbles over the map

	public Canvas canvas;

	// The Animations for the main Canvas
	public Animation bubbleAnimation;

	// This Animation controls the canvas of the parent gameobject, creating a behind-and-on top animation of the shadows
	public Animation shadowAnimation;

	public SpriteRenderer[] spriteChildren;
	public Image[] imageChildren;
	public Text[] textChildren;

	private float alpha = 0.5f;

	private bool _interactable = true;
	public bool interactable
	{
		get
		{
			return _interactable;
		}
		set
		{
			_interactable = value;

			// Non-interactable bubbles fade to half alpha. Only the alpha changes; the RGB is
			// kept.
			float targetAlpha = value ? 1.0f : alpha;

			foreach (var sprite in spriteChildren)
			{
				sprite.color = new Color(sprite.color.r, sprite.color.g, sprite.color.b, targetAlpha);
			}
			foreach (var image in imageChildren)
			{
				image.color = new Color(image.color.r, image.color.g, image.color.b, targetAlpha);
			}
			foreach (var text in textChildren)
			{
				text.color = new Color(text.color.r, text.color.g, text.color.b, targetAlpha);
			}
		}
	}

	public virtual void Bounce()
	{
		bubbleAnimation.Play();
		shadowAnimation.Play();
	}

	/// <summary>
	/// Adds to the current order, not sets it, so calling this twice adds the offset twice.
	/// </summary>
	public void SetBaseSortingOrder(int order)
	{
		if (canvas != null)
		{
			canvas.sortingOrder = canvas.sortingOrder + order;
		}

		foreach (var spriteChild in spriteChildren)
		{
			spriteChild.sortingOrder = spriteChild.sortingOrder + order;
		}
	}

	/// <summary>
	/// Sets RGB only and keeps each child's alpha, so the interactable fading survives. Text
	/// children are left untouched.
	/// </summary>
	public void SetColor(Color color)
	{
		foreach (var sprite in spriteChildren)
		{
			sprite.color = new Color(color.r, color.g, color.b, sprite.color.a);
		}
		foreach (var image in imageChildren)
		{
			image.color = new Color(color.r, color.g, color.b, image.color.a);
		}
	}
}
