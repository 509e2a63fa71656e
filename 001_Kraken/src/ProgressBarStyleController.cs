/*
 * Draws a horizontal fill bar inside this object's RectTransform and writes a matching value label
 * into up to four optional Text or TextMeshPro fields. Callers set the range with Setup, then push
 * values through SetProgress, SetRemainder or SetProgressNormalized. Each of these clamps into the
 * range, keeps an unclamped copy for the label when capText is off, and calls UpdateProgress.
 * UpdateProgress stretches the fill's anchors and formats the label by displayType unless a text
 * override is set. SetStyle pulls sprites, fonts and colors from a shared asset container keyed by
 * size and style, tinted by a color multiplier.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;

public class ProgressBarStyleController : UIBehaviour
{
	/// <summary>
	/// Read from the asset container singleton on every access rather than cached, so each SetStyle
	/// call sees its current uiAsset.
	/// </summary>
	public UIAssetContainer assets { get { return SingletonBehaviour<AssetContainerController>.Instance.uiAsset; } }
	
	public ProgressBarSizeEnum size;
	public ProgressBarStyleEnum style;
	public ProgressBarBackgroundEnum background;
	public ProgressBarDisplayType displayType;
	[Header("Components")]
	public Image progressBar;
	public Text externalValueText;
	public TextMeshProUGUI externalValueTextTMP;
	public Text internalValueText;
	public TextMeshProUGUI internalValueTextTMP;

	[Header("Settings")]
	public bool displayInternalValue;
	public String unitName = string.Empty;
	public bool reversed;
	public bool capText = true;
	public int unitSize;
	/// <summary>
	/// Passed through KrakenUtility.GetNameOfNumber to pick the number-name threshold that
	/// FormatDecimal uses in the integer and decimal display types.
	/// </summary>
	public KrakenUtility.IndexToNameOfNumberMapping shortenFromThisNumberIndex = KrakenUtility.IndexToNameOfNumberMapping.KILO;
	/// <summary>
	/// When true, SetStyle still swaps the fill and background sprites but leaves the fonts, sizes,
	/// text colors and outlines of all four labels untouched.
	/// </summary>
	public bool keepOriginalTextStyle;

	Image backgroundImage;
	Image foregroundImage;
	string textOverride;
	/// <summary>
	/// Tint that SetStyle multiplies into the fill color, the text and outline colors and the
	/// background color; white leaves the asset colors as they are.
	/// </summary>
	private Color colorMultiplier = Color.white;
	/// <summary>
	/// Defaults to 1 with minValue at 0, so a bar that never had Setup called behaves as a 0..1
	/// range.
	/// </summary>
	private float maxValue = 1.0f;

	/// <summary>
	/// The private setter discards its value; maxValue changes only through Setup.
	/// </summary>
	public float MaxValue
	{
		get { return maxValue; }
		private set { }
	}
	float minValue;
	float currentValue;
	/// <summary>
	/// Value shown in the label: the clamped currentValue when capText is true, otherwise the raw
	/// input, so a label can read 130/100 while the bar is full.
	/// </summary>
	float textValue;

	/// <summary>
	/// The setter logs NaN but still stores it, so a NaN input reaches the anchor math in
	/// UpdateProgress.
	/// </summary>
	float CurrentValue{
		get { 
			return currentValue;
		}
		set{
			if (float.IsNaN(value))
			{
				KrakenApplication.Instance.feedbackManager.SendDebugInfo("zenbeRa - ProgressBarStyleController - CurrentValue - value is NaN: " + value);
			}
			currentValue = value;
		}
	}

	/// <summary>
	/// Treats the Image on this same GameObject as the background and the progressBar field as the
	/// fill; SetStyle needs both references, which is why Awake calls this first.
	/// </summary>
	public void SetVisuals()
	{
		backgroundImage = GetComponent<Image>();
		foregroundImage = progressBar;
		SetStyle(style, background);
	}

	protected override void Awake()
	{
		base.Awake();
		SetVisuals();
	}

	public void Setup(float maxValue)
	{
		if (float.IsNaN(maxValue))
		{
			KrakenApplication.Instance.feedbackManager.SendDebugInfo("zenbeRa - ProgressBarStyleController - Setup - maxValue is NaN: " + maxValue);
		}
		Setup(0.0f, maxValue);
	}

	/// <summary>
	/// Stores the range without redrawing; the bar changes only on the next Set* or UpdateProgress
	/// call. Equal bounds are logged as an error but still stored, and UpdateProgress shows a 0..0
	/// range as a full bar.
	/// </summary>
	public void Setup(float minValue, float maxValue)
	{
		if (float.IsNaN(maxValue) || float.IsNaN(minValue))
		{
			KrakenApplication.Instance.feedbackManager.SendDebugInfo("zenbeRa - ProgressBarStyleController - Setup - something is NaN - maxValue: " + maxValue + "     minValue: " + minValue);
		}
		if (minValue == maxValue)
		{
			KrakenApplication.Instance.feedbackManager.SendDebugInfo("zenbeRa - ProgressBarStyleController - Setup - minValue and maxValue are the same - When do you wanna do this?? - maxValue: " + maxValue + "     minValue: " + minValue);
			Debug.LogError("zenbeRa - ProgressBarStyleController - Setup - minValue and maxValue are the same - When do you wanna do this?? - maxValue: " + maxValue + "     minValue: " + minValue);
		}
		this.minValue = minValue;
		this.maxValue = maxValue;
	}

	/// <summary>
	/// Example with range 0..100: SetProgress(130) fills the bar fully; the label shows 100 when
	/// capText is true and 130 when it is false.
	/// </summary>
	public void SetProgress(float value)
	{
		if (float.IsNaN(value))
		{
			KrakenApplication.Instance.feedbackManager.SendDebugInfo("zenbeRa - ProgressBarStyleController - SetProgress - something is NaN - value: " + value);
			Debug.LogError("zenbeRa - ProgressBarStyleController - SetProgress - something is NaN - value: " + value);
		}
		CurrentValue = Mathf.Clamp(value, minValue, maxValue);
		textValue = capText ? currentValue : value;
		UpdateProgress();
	}

	/// <summary>
	/// Treats value as the amount used up and shows what is left, maxValue - value. Example: range
	/// 0..60, SetRemainder(15) stores 45 and fills 75% of the bar.
	/// </summary>
	public void SetRemainder(float value)
	{
		if (float.IsNaN(value))
		{
			KrakenApplication.Instance.feedbackManager.SendDebugInfo("zenbeRa - ProgressBarStyleController - SetRemainder - something is NaN - value: " + value);
		}
		CurrentValue = Mathf.Clamp(maxValue - value, minValue, maxValue);
		textValue = capText ? currentValue : maxValue - value;
		UpdateProgress();
	}

	/// <summary>
	/// Maps a 0..1 fraction into the range after clamping it. Example: range 20..120 with progress
	/// 0.5 gives 20 + 100 * 0.5 = 70.
	/// </summary>
	public void SetProgressNormalized(float progress)
	{
		if (float.IsNaN(progress))
		{
			KrakenApplication.Instance.feedbackManager.SendDebugInfo("zenbeRa - ProgressBarStyleController - SetProgressNormalized - something is NaN - progress: " + progress);
		}
		CurrentValue = minValue + ((maxValue - minValue) * Mathf.Clamp(progress, 0.0f, 1.0f));
		textValue = capText ? currentValue : minValue + (maxValue * progress);
		UpdateProgress();
	}

	/// <summary>
	/// Set once DelayedLayout has run; from then on the zero-width check is skipped for the
	/// lifetime of the component.
	/// </summary>
	bool delayedLayoutExecuted;
	/// <summary>
	/// Recomputes the fill anchors from the stored value and rewrites every assigned label; every
	/// value setter, SetTextOverride and SetDisplayStyle call it.
	/// </summary>
	public void UpdateProgress()
	{
		if (!delayedLayoutExecuted)
		{
			// Before the first layout pass the rect can be zero wide, which would put zero under
			// minBounds; the fill is hidden and the update retried at the end of the frame.
			var size = (this.transform as RectTransform).rect.size.x;
			if (size <= 0)
			{
				// StartCoroutine needs an active object, so an inactive bar just returns and stays
				// unchanged until UpdateProgress is called again.
				if(gameObject.activeInHierarchy)
				{
					progressBar.gameObject.SetActive(false);
					StartCoroutine(DelayedLayout());
				}
				return;
			}
		}
		// Without a sprite there are no borders to measure, so neither the fill nor the labels are
		// updated.
		if (progressBar.sprite == null)
			return;
		// Converts the sliced sprite's left and right border pixels to layout units at 100 per
		// pixelsPerUnit; minBounds is their share of the bar width and serves as the fill's
		// minimum size. Example: borders of 10 and 10 px at 100 ppu in a 200-wide bar give
		// minBounds 0.1.
		var borderLeft = progressBar.sprite.border.x * 100.0f / progressBar.sprite.pixelsPerUnit;
		var borderRight = progressBar.sprite.border.z * 100.0f / progressBar.sprite.pixelsPerUnit;
		var minBounds = (borderLeft + borderRight) / (this.transform as RectTransform).rect.size.x;
		var displayValue = (CurrentValue - minValue) / (maxValue - minValue);
		// A 0..0 range would give 0/0 above, so it is shown as a full bar instead.
		if (maxValue == 0.0f && maxValue == minValue)
		{
			displayValue = 1.0f;
		}
		// An empty bar hides the fill entirely instead of drawing just the minimum-width border
		// caps.
		progressBar.gameObject.SetActive (displayValue > 0.0f);
		// Reversed fills from the right: anchorMin.x moves from 1 - minBounds toward 0, while the
		// normal fill moves anchorMax.x from minBounds to 1. Example with minBounds 0.1 and
		// displayValue 0.5: normal anchorMax.x = 0.1 + 0.5 * 0.9 = 0.55, reversed anchorMin.x =
		// 0.5 * 0.9 = 0.45.
		if (reversed)
		{
			progressBar.rectTransform.anchorMin = new Vector2((1.0f - displayValue) * (1.0f - minBounds), progressBar.rectTransform.anchorMin.y);
			progressBar.rectTransform.anchorMax = Vector2.one;
		}
		else
		{
			progressBar.rectTransform.anchorMin = Vector2.zero;
			progressBar.rectTransform.anchorMax = new Vector2(minBounds + (displayValue * (1.0f - minBounds)), progressBar.rectTransform.anchorMax.y);
		}
		// Logs every input to the anchor math when any anchor came out NaN, then carries on with
		// the label update.
		if (float.IsNaN(progressBar.rectTransform.anchorMin.x) || float.IsNaN(progressBar.rectTransform.anchorMin.y) || float.IsNaN(progressBar.rectTransform.anchorMax.x) || float.IsNaN(progressBar.rectTransform.anchorMax.y))
		{
			string log = "zenbeRa - ProgressBarStyleController - UpdateProgress - something is NaN:" +
				"\ncurrentValue: " + CurrentValue +
				"     maxValue: " + maxValue +
				"     minValue: " + minValue +
				"     displayValue: " + displayValue +
				"     minBounds: " + minBounds +
				"     progressBar.rectTransform.anchorMin.x: " + progressBar.rectTransform.anchorMin.x +
				"     progressBar.rectTransform.anchorMin.y: " + progressBar.rectTransform.anchorMin.y +
				"     progressBar.rectTransform.anchorMax.x: " + progressBar.rectTransform.anchorMax.x +
				"     progressBar.rectTransform.anchorMax.y: " + progressBar.rectTransform.anchorMax.y +
				"     borderLeft: " + borderLeft +
				"     borderRight: " + borderRight +
				"     (transform as RectTransform).rect.size.x: " + (transform as RectTransform).rect.size.x;
			KrakenApplication.Instance.feedbackManager.SendDebugInfo(log);
			Debug.LogError(log);
		}
		// Labels are formatted only when at least one of the four text fields is assigned.
		if (internalValueText != null || externalValueText != null || externalValueTextTMP != null || internalValueTextTMP != null)
		{
			// Any non-null override replaces the formatted text; an empty string still counts and
			// blanks the labels.
			string valueText = textOverride;
			if (textOverride == null)
			{
				// The unit name gets a leading space, so a unit of kg yields for example 5/10 kg.
				string unitText = !String.IsNullOrEmpty(unitName) ? string.Format(new LocalizedString(" {0}"), unitName) : string.Empty;
				var nameOfNumber = KrakenUtility.GetNameOfNumber(shortenFromThisNumberIndex);
				switch (displayType)
				{
				case ProgressBarDisplayType.PROGRESS_BAR_DISPLAY_FLOAT:
					valueText = string.Format(new LocalizedString("{0}/{1}{2}"), KrakenUtility.FormatDouble(textValue), KrakenUtility.FormatDouble(maxValue), unitText);
					break;
				case ProgressBarDisplayType.PROGRESS_BAR_DISPLAY_INT:
					// The cast to long truncates toward zero, so 99.9 shows as 99.
					valueText = string.Format(new LocalizedString("{0}/{1}{2}"), KrakenUtility.FormatDecimal((long)textValue, nameOfNumber), KrakenUtility.FormatDecimal((long)maxValue, nameOfNumber), unitText);
					break;
				// Formats exactly like the INT case.
				case ProgressBarDisplayType.PROGRESS_BAR_DISPLAY_DECIMAL:
					valueText = string.Format(new LocalizedString("{0}/{1}{2}"), KrakenUtility.FormatDecimal((long)textValue, nameOfNumber), KrakenUtility.FormatDecimal((long)maxValue, nameOfNumber), unitText);
					break;
                // Time modes show the seconds remaining, maxValue - (textValue - minValue).
                // Example: range 0..300 with textValue 120 shows 180 seconds.
                case ProgressBarDisplayType.PROGRESS_BAR_DISPLAY_TIME:
                    valueText = KrakenUtility.FormatTimeSpan(TimeSpan.FromSeconds(maxValue - (textValue - minValue)));
                    break;
                case ProgressBarDisplayType.PROGRESS_BAR_DISPLAY_TIME_PADDED:
                    valueText = KrakenUtility.FormatTimeSpan(TimeSpan.FromSeconds(maxValue - (textValue - minValue)), true);
                    break;
				case ProgressBarDisplayType.PROGRESS_BAR_DISPLAY_TIME_ABBREVIATED:
					// unitSize is passed through to the abbreviated formatter.
					valueText = KrakenUtility.FormatAbbreviatedTimeSpan(TimeSpan.FromSeconds(maxValue - (textValue - minValue)), true, unitSize);
                    break;
				case ProgressBarDisplayType.PROGRESS_BAR_DISPLAY_VALUE_ONLY_FLOAT:
					valueText = string.Format(new LocalizedString("{0}{1}"), KrakenUtility.FormatDouble(textValue), unitText);
					break;
				case ProgressBarDisplayType.PROGRESS_BAR_DISPLAY_VALUE_ONLY_INT:
					valueText = string.Format(new LocalizedString("{0}{1}"), KrakenUtility.FormatDecimal((long)textValue, nameOfNumber), unitText);
					break;
				case ProgressBarDisplayType.PROGRESS_BAR_DISPLAY_VALUE_ONLY_DECIMAL:
					valueText = string.Format(new LocalizedString("{0}{1}"), KrakenUtility.FormatDecimal((long)textValue, nameOfNumber), unitText);
					break;
				// Relative modes shift both numbers by minValue, so range 100..250 at value 175
				// reads 75/150.
				case ProgressBarDisplayType.PROGRESS_BAR_DISPLAY_INT_RELATIVE:
					valueText = string.Format(new LocalizedString("{0}/{1}{2}"), KrakenUtility.FormatDecimal((long)(textValue - minValue), nameOfNumber), KrakenUtility.FormatDecimal((long)(maxValue - minValue), nameOfNumber), unitText);
					break;
				case ProgressBarDisplayType.PROGRESS_BAR_DISPLAY_INT_RELATIVE_SPACE:
					valueText = string.Format(new LocalizedString("{0} / {1}{2}"), KrakenUtility.FormatDecimal((long)(textValue - minValue), nameOfNumber), KrakenUtility.FormatDecimal((long)(maxValue - minValue), nameOfNumber), unitText);
					break;
				default:
					valueText = new LocalizedString("UNKNOWN");
					break;
				}
			}
			// The same string goes to every assigned label, internal and external alike.
			if (internalValueText != null)
			{
				internalValueText.text = valueText;
			}
			if (internalValueTextTMP != null)
			{
				internalValueTextTMP.text = valueText;
			}
			if (externalValueText != null)
			{
				externalValueText.text = valueText;
			}
			if (externalValueTextTMP != null)
			{
				externalValueTextTMP.text = valueText;
			}
		}
	}

	/// <summary>
	/// Waits until layout has sized the rect, redraws, then marks the delayed pass done. The flag
	/// is set after the redraw, so a rect still zero wide at that point queues one more retry.
	/// </summary>
	private IEnumerator DelayedLayout()
	{
		yield return new WaitForEndOfFrame();
		UpdateProgress();
		delayedLayoutExecuted = true;
	}

	/// <summary>
	/// Redraws only when the override actually changes; null returns the labels to computed text.
	/// </summary>
	public void SetTextOverride(string textOverride)
	{
		if (this.textOverride != textOverride)
		{
			this.textOverride = textOverride;
			UpdateProgress();
		}
	}

	public void ClearTextOverride()
	{
		SetTextOverride(null);
	}

	/// <summary>
	/// Reads size from the field, so a new size takes effect only through a call to this method.
	/// Stores style and background last, so SetVisuals and SetColorMultiplier reapply the same
	/// choice later.
	/// </summary>
	public void SetStyle(ProgressBarStyleEnum style, ProgressBarBackgroundEnum background)
	{
		// The CUSTOM style keeps the current fill sprite and text styling; the CUSTOM background
		// likewise keeps the background.
		if (style != ProgressBarStyleEnum.PROGRESS_BAR_STYLE_CUSTOM) {
			UIAssetContainer.ProgressBarAsset asset = assets.GetProgressBarAsset (size, style);
			foregroundImage.sprite = asset.progressBarSprite;
			// Sliced drawing keeps the sprite borders at a fixed size, which is what the minBounds
			// calculation in UpdateProgress assumes.
			foregroundImage.type = Image.Type.Sliced;
			foregroundImage.color = colorMultiplier;
			if (!keepOriginalTextStyle) {
				if (internalValueText != null) {
					internalValueText.font = asset.font;
					internalValueText.fontSize = asset.fontSize;
					internalValueText.color = asset.textColor * colorMultiplier;
					// Adds an Outline only when none exists and reuses it afterwards, so repeated
					// SetStyle calls don't stack outlines.
					var outline = internalValueText.GetComponent<Outline> ();
					if (outline == null) {
						outline = internalValueText.gameObject.AddComponent<Outline> ();
					}
					outline.effectColor = asset.outlineColor * colorMultiplier;
				}
				if (internalValueTextTMP != null) {
					internalValueTextTMP.color = asset.textColor * colorMultiplier;
                    internalValueTextTMP.font = asset.internalTMPFont;
					internalValueTextTMP.fontSharedMaterial = asset.internalTMPMaterial;
					// Writing through fontMaterial after setting the shared material gives this
					// label its own material instance, so the underlay color does not reach other
					// texts that share the asset material.
					internalValueTextTMP.fontMaterial.SetColor ("_UnderlayColor", asset.outlineColor * colorMultiplier);
				}
				if (externalValueText != null) {
					externalValueText.color = asset.externalTextColor * colorMultiplier;
					externalValueText.font = asset.externalFont;
				}
				if (externalValueTextTMP != null) {
					externalValueTextTMP.color = asset.externalTextColor * colorMultiplier;
					externalValueTextTMP.font = asset.externalTMPFont;
					externalValueTextTMP.fontSharedMaterial = asset.externalTMPMaterial;
				}
			}
		}
		if (background != ProgressBarBackgroundEnum.PROGRESS_BAR_BACKGROUND_CUSTOM)
		{
			UIAssetContainer.ProgressBarBackgroundAsset asset = assets.GetProgressBarBackgroundAsset(size, background);
			backgroundImage.sprite = asset.progressBarBackgroundSprite;
			backgroundImage.type = Image.Type.Sliced;
			backgroundImage.color = asset.progressBarBackgroundColor * colorMultiplier;
		}
		this.style = style;
		this.background = background;
	}

	/// <summary>
	/// Changes only the label format; the fill is redrawn too, because UpdateProgress always does
	/// both.
	/// </summary>
	public void SetDisplayStyle(ProgressBarDisplayType displayType)
	{
		this.displayType = displayType;
		UpdateProgress();
	}

	/// <summary>
	/// Reapplies the whole style so the tint reaches every colored part; when both style and
	/// background are CUSTOM, nothing is recolored.
	/// </summary>
	public void SetColorMultiplier(Color color)
	{
		colorMultiplier = color;
		SetStyle(style, background);
	}
}
