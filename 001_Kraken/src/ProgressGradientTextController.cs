/*
 * Swaps a TMP text's color gradient preset to the one mapped to a progress bar style; the first
 * matching entry wins, and an unmapped style leaves the gradient unchanged.
 */
using System;
using UnityEngine;
using TMPro;

[RequireComponent(typeof(TMP_Text))]
public class ProgressGradientTextController : MonoBehaviour
{
	[Serializable]
	public class StyleMapping
	{
		public ProgressBarStyleEnum style;
		public TMP_ColorGradient gradient;
	}


	public TMP_Text Text { get; private set; }

	public StyleMapping[] styleMaps;

	void Awake()
	{
		Text = GetComponent<TMP_Text>();
	}

	public void SetStyle(ProgressBarStyleEnum style)
	{
		foreach(var map in styleMaps)
		{
			if(map.style == style)
			{
				Text.colorGradientPreset = map.gradient;
				break;
			}
		}
	}
}
