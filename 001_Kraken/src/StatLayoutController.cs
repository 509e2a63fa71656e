/*
 * A single label/value row with an optional icon. Each text can be a TextMeshPro or a legacy Text
 * component. Setters and color changes prefer the TMP field and fall back to the legacy one. Icon
 * sprites are loaded with this component as owner and released by Clean.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class StatLayoutController : MonoBehaviour
{
	public Image icon;
	public Text label;
	public TMP_Text tmpLabel;
	public Text stat;
	public TMP_Text tmpStat;

	public string labelText
	{
		get
		{
			// If tmpLabel is absent, this getter reads label without a null check, unlike the
			// setter.
			return tmpLabel != null ? tmpLabel.text : label.text;
		}
		set
		{
			if (tmpLabel != null)
			{
				tmpLabel.text = value;
			}
			else if (label != null)
			{
				label.text = value;
			}
		}
	}

	public string statText
	{
		get
		{
			return tmpStat != null ? tmpStat.text : stat.text;
		}
		set
		{
			if (tmpStat != null)
			{
				tmpStat.text = value;
			}
			else if (stat != null)
			{
				stat.text = value;
			}
		}
	}

	public void SetTextColor(Color color)
	{
		if (tmpLabel != null)
		{
			tmpLabel.color = color;
		}
		else if (label != null)
		{
			label.color = color;
		}
		if (tmpStat != null)
		{
			tmpStat.color = color;
		}
		else if (stat != null)
		{
			stat.color = color;
		}
	}

	public void Clean()
	{
		AssetStore.Instance.ClearQueriedAssets(this);
	}

	public void SetBiome(int biomeId, bool shorten = true)
	{
		SetBiome(WorldService.GetBiomeName(biomeId), shorten);
	}

	public void SetBiome(string biomeName, bool shorten = true)
	{
		// Releases the previous biome icon before loading a new one.
		Clean();

		// The comparison ignores case. Water gets no icon and the generic label "Bonus".
		if (biomeName.ToLower() == "water")
		{
			icon.gameObject.SetActive(false);

			labelText = (LocalizedString)"Bonus";
		}
		else
		{
			string assetName = AssetStore.GetAssetName(AssetChannel.Biome, "Icon", biomeName);
			icon.sprite = AssetStore.Instance.GetAsset<Sprite>(this, assetName);
			icon.gameObject.SetActive(true);

			// With shorten, the label is only the title-cased biome name. Without it, the label is
			// the name followed by " Bonus".
			if (shorten)
			{
				labelText = KrakenUtility.ToTitleCase(biomeName);
			}
			else
			{
				labelText = string.Format((LocalizedString)"{0} Bonus", KrakenUtility.ToTitleCase(biomeName));
			}
		}
	}

	public void SetBonus(float bonus)
	{
		// The bonus is formatted through the percent display rule and prefixed with "+".
		statText = string.Format((LocalizedString)"+{0}", AttributeDisplayRule.DisplayPercent.ApplyRule(bonus));
	}
}
