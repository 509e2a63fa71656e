/*
 * Places a target marker along a progress bar from a 0..1 fraction and mirrors a banner once the
 * marker passes a set point. Setting TargetValue, Start and any resize of this rect all call
 * PlaceTarget, which turns the fraction into an x position past the fill sprite's borders.
 * SetTarget derives the fraction from integer counts and writes the banner label.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

public class ProgressBarTargetController : UIBehaviour
{
	public float TargetValue 
	{
		get { return targetValue; }
		set
		{
			targetValue = value;
			PlaceTarget();
		}
	}

	public RectTransform progressTransform;
	public Image progressImage;

	[Space]
	public RectTransform targetTransform;
	public Image targetImage;

	public Transform bannerTransform;
	public Transform bannerLabelTransform;

	[Space]
	public TextMeshProUGUI bannerLabel;
	[Space]
	[Range(0, 1)]
	public float bannerMirrorPoint = 0.5f;
	public LocalizedString bannerLabelFormat = "{0}";

	float targetValue;

	protected override void Start()
	{
		base.Start();
		PlaceTarget();
	}

	protected override void OnRectTransformDimensionsChange()
	{
		base.OnRectTransformDimensionsChange();
		PlaceTarget();
	}

	void PlaceTarget()
	{
		if (progressTransform == null || targetTransform == null)
		{
			return;
		}

		float borderSize = 0f;
		if (progressImage != null && progressImage.sprite != null && progressImage.hasBorder)
		{
			// Same border conversion as the fill bar: left plus right border pixels, times 100,
			// over pixelsPerUnit.
			borderSize = (progressImage.sprite.border.x + progressImage.sprite.border.z) * 100f / progressImage.sprite.pixelsPerUnit;
		}

		float totalRange = progressTransform.rect.size.x - borderSize;
		// Example: a 300-wide bar with 20 units of border and target 0.5 puts the marker at 20 +
		// 0.5 * 280 = 160.
		float target = borderSize + Mathf.Clamp(targetValue, 0f, 1f) * totalRange;

		Vector2 pos = targetTransform.anchoredPosition;
		pos.x = target;
		targetTransform.anchoredPosition = pos;

		if (bannerTransform != null)
		{
			Flip(bannerTransform, targetValue > bannerMirrorPoint);
		}

		if (bannerLabelTransform != null)
		{
			Flip(bannerLabelTransform, targetValue > bannerMirrorPoint);
		}
	}

	private void Flip(Transform t, bool flip)
	{
		var size = t.localScale;
		// Starts from the absolute scale, so repeated calls give the same result instead of
		// toggling.
		size.x = Mathf.Abs(size.x);

		if(flip)
		{
			size.x = -size.x;
		}

		t.localScale = size;
	}

	public void SetTarget(long target, long max)
	{
		float val = 0f;
		// A max of zero or less leaves the fraction at 0 instead of dividing by zero.
		if(max > 0)
		{
			val = (float)target / (float)max;
		}
		TargetValue = val;

		if(bannerLabel)
		{
			bannerLabel.text = string.Format(bannerLabelFormat, KrakenUtility.FormatDecimal(target, KrakenUtility.NameOfNumber.k_KILO, false));
		}
	}
}
