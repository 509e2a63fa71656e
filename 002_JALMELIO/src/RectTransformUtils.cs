/*
 * Extension helpers that lay out RectTransforms purely by anchors, treated as fractions of the
 * parent measured from the top left, so a y from the top is stored as 1 - y. The placement helpers
 * keep the current anchor width or height, and most set offsets to zero so the rect matches its
 * anchors exactly. Position and ResizeContainer are plain static methods rather than extensions.
 */
using UnityEngine;

public static class RectTransformUtils{
	public static float Top(this RectTransform rtf) {
		// Gap between the top edge and the parent's top, as a fraction; anchorMax.y 0.75 gives
		// 0.25, and a negative anchorMax.y gives 0.
		return (rtf.anchorMax.y < 0 ? 0 : 1 - rtf.anchorMax.y);
	}
	
	public static float Bottom(this RectTransform rtf) {
		return (rtf.anchorMin.y < 0 ? 0 : 1 - rtf.anchorMin.y);
	}

	public static void X(this RectTransform rtf, float x) {
		float width = Mathf.Abs(rtf.anchorMax.x - rtf.anchorMin.x);
		rtf.anchorMin = new Vector2(x, rtf.anchorMin.y);
		rtf.anchorMax = new Vector2(x + width, rtf.anchorMax.y);

		// Both axes' offsets end at zero only when the old vertical offsets were already zero; Position and
		// PlaceBlock zero both outright.
		rtf.offsetMin = new Vector2(0, rtf.offsetMin.y);
		rtf.offsetMax = new Vector2(0, rtf.offsetMax.y);
	}

	public static void Y(this RectTransform rtf, float y) {
		float height = Mathf.Abs(rtf.anchorMax.y - rtf.anchorMin.y);
		// Example: y 0.25 with anchor height 0.5 gives anchorMin.y 0.25 and anchorMax.y 0.75.
		rtf.anchorMin = new Vector2(rtf.anchorMin.x, 1 - y - height);
		rtf.anchorMax = new Vector2(rtf.anchorMax.x, 1 - y);

		rtf.offsetMin = new Vector2(rtf.offsetMin.x, 0);
		rtf.offsetMax = new Vector2(rtf.offsetMax.x, 0);
	}

	public static void Position(RectTransform rtf, float x, float y) {
		float width = Mathf.Abs(rtf.anchorMax.x - rtf.anchorMin.x);
		float height = Mathf.Abs(rtf.anchorMax.y - rtf.anchorMin.y);

		rtf.anchorMin = new Vector2(x, 1 - y - height);
		rtf.anchorMax = new Vector2(x + width, 1 - y);

		rtf.offsetMin = new Vector2(0, 0);
		rtf.offsetMax = new Vector2(0, 0);
	}

	/// <summary>
	/// Pins the left anchor at 0, so setting the width also moves the element to the parent's left
	/// edge.
	/// </summary>
	public static void W(this RectTransform rtf, float w) {
		rtf.anchorMax = new Vector2(w, rtf.anchorMax.y);
		rtf.anchorMin = new Vector2(0, rtf.anchorMin.y);
		rtf.offsetMax = Vector2.zero;
		rtf.offsetMin = Vector2.zero;
	}

	/// <summary>
	/// Pins the top anchor at 1, so setting the height also moves the element to the parent's top.
	/// </summary>
	public static void H(this RectTransform rtf, float h) {
		rtf.anchorMax = new Vector2(rtf.anchorMax.x, 1);
		rtf.anchorMin = new Vector2(rtf.anchorMin.x, 1 - h);
		rtf.offsetMax = Vector2.zero;
		rtf.offsetMin = Vector2.zero;
	}
	
	public static void ResizeContainer(RectTransform rtf, float w, float h) {
		rtf.anchorMax = new Vector2(w,1);
		rtf.anchorMin = new Vector2(0,1-h);
		rtf.offsetMax = Vector2.zero;
		rtf.offsetMin = Vector2.zero;
	}
	
	/// <summary>
	/// Example: x 0.1, y 0.2, w 0.5 and h 0.3 give anchorMin (0.1, 0.5) and anchorMax (0.6, 0.8).
	/// </summary>
	public static void PlaceBlock(this RectTransform rtf, float x, float y, float w, float h) {
		rtf.anchorMin = new Vector2(x,1-y-h);
		rtf.anchorMax = new Vector2(x+w,1-y);
		rtf.offsetMin = new Vector2(0,0);
		rtf.offsetMax = new Vector2(0,0);
	}
}
