using UnityEngine;

/// <summary>
/// The scrolled content panel of a ListView, in the list's units: Height and Width are the
/// content's size in viewport sizes (2 is twice the viewport), and the window is the viewport's
/// place within the content as fractions of the content, top-down (WindowTop 0.5 shows the lower
/// half of a content twice the viewport's height). The panel's anchors follow every change once it
/// has its rect.
/// </summary>
public class ContentPanelManager
{
	private RectTransform _rectTransform;
	private float height = 1f;
	private float width = 1f;
	private float windowTop = 0f;
	private float windowLeft = 0f;

	public ContentPanelManager(RectTransform rectTransform)
	{
		_rectTransform = rectTransform;
		Apply();
	}

	public RectTransform rectTransform
	{
		get { return _rectTransform; }
		set
		{
			_rectTransform = value;
			Apply();
		}
	}

	public float Height
	{
		get { return height; }
		set
		{
			height = value;
			Apply();
		}
	}

	public float Width
	{
		get { return width; }
		set
		{
			width = value;
			Apply();
		}
	}

	/// <summary>
	/// One viewport height as a fraction of the content's height.
	/// </summary>
	public float VertScaleFactor
	{
		get { return height > 0 ? 1f / height : 1f; }
	}

	/// <summary>
	/// One viewport width as a fraction of the content's width.
	/// </summary>
	public float HorizScaleFactor
	{
		get { return width > 0 ? 1f / width : 1f; }
	}

	public float WindowTop
	{
		get { return windowTop; }
		set
		{
			windowTop = value;
			Apply();
		}
	}

	public float WindowBot
	{
		get { return windowTop + VertScaleFactor; }
	}

	public float WindowLeft
	{
		get { return windowLeft; }
		set
		{
			windowLeft = value;
			Apply();
		}
	}

	/// <summary>
	/// Anchors the panel to the viewport so that the window's top-left corner sits at the viewport's
	/// top-left corner.
	/// </summary>
	private void Apply()
	{
		if (_rectTransform == null)
		{
			return;
		}
		float top = 1f + windowTop * height;
		float left = -windowLeft * width;
		_rectTransform.anchorMax = new Vector2(left + width, top);
		_rectTransform.anchorMin = new Vector2(left, top - height);
		_rectTransform.offsetMax = Vector2.zero;
		_rectTransform.offsetMin = Vector2.zero;
	}
}
