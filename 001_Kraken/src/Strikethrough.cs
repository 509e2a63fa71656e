/*
 * Draws an image as a diagonal line across this RectTransform's padded area and rebuilds it when
 * the size changes. The image is centred, stretched to the diagonal's length and rotated to its
 * angle. For example, a 100x40 rect with 10 padding on every side gives an 80x20 diagonal about
 * 82.5 long at about 14 degrees.
 */
using UnityEngine;
using UnityEngine.UI;

public class Strikethrough : MonoBehaviour {

    public Image image;
    public RectOffset padding;

    private Vector2 vector;

    private void OnRectTransformDimensionsChange() {
        RectTransform rectTransform = (RectTransform)transform;
        if (!rectTransform.sizeDelta.Equals(vector)) {
            vector = new Vector2(rectTransform.sizeDelta.x - padding.horizontal, rectTransform.sizeDelta.y - padding.vertical);
            RectTransform imageTransform = (RectTransform)image.transform;
            imageTransform.pivot = new Vector2(0.5f, 0.5f);

            // The padding term shifts toward the wider side: left 10 and right 0 give +5. The
            // pivot term moves the origin from this rect's pivot to its centre: pivot x 0 and
            // width 100 add 50.
            float x = (padding.left - padding.right) * 0.5f + (imageTransform.pivot.x - rectTransform.pivot.x) * rectTransform.sizeDelta.x;
            float y = (padding.bottom - padding.top) * 0.5f + (imageTransform.pivot.y - rectTransform.pivot.y) * rectTransform.sizeDelta.y;
            imageTransform.localPosition = new Vector2(x, y);

            imageTransform.sizeDelta = new Vector2(vector.magnitude, imageTransform.sizeDelta.y);
            imageTransform.localRotation = Quaternion.identity;
            // Rotating from identity by atan2(y, x) aligns the image's width with the padded
            // diagonal.
            imageTransform.Rotate(0.0f, 0.0f, Mathf.Atan2(vector.y, vector.x) * Mathf.Rad2Deg);
        }
    }

}
