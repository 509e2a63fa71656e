using UnityEngine;

public static class PlatformUtility
{
	/// <summary>
	/// Height of the on-screen keyboard in the local units of the given rect (0 when none shows).
	/// </summary>
	public static float GetKeyboardHeight(RectTransform rectTransform)
	{
		if (!TouchScreenKeyboard.visible)
		{
			return 0f;
		}
		float keyboardPixels = TouchScreenKeyboard.area.height;
		if (rectTransform == null || Screen.height <= 0)
		{
			return keyboardPixels;
		}
		return keyboardPixels * rectTransform.rect.height / Screen.height;
	}
}
