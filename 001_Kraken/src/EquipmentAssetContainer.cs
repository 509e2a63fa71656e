/*
 * Maps one-based rarity ids to colors and asset-name strings, filling three dictionaries from
 * parallel serialized arrays when the asset is enabled. Unknown rarities fall back to a default
 * color or an empty string, and the background name is built from the rarity string.
 */
using System.Collections.Generic;
using JALMELIO.Extension;
using UnityEngine;

[System.Serializable]
public class EquipmentAssetContainer : ScriptableObject
{
	public Color[] rarityColors;
	public Color[] rarityColorsLight;
	public string[] rarityAssetStrings;

	private readonly Dictionary<int, Color> rarityColorById = new Dictionary<int, Color>();
	private readonly Dictionary<int, Color> rarityColorLightById = new Dictionary<int, Color>();
	private readonly Dictionary<int, string> rarityAssetStringById = new Dictionary<int, string>();

	private void OnEnable()
	{
		// Ids start at 1, so rarityColors[0] is stored under rarity 1 and rarity 0 finds nothing.
		for (int i = 1; i <= rarityColors.Length; i++)
		{
			rarityColorById.Add(i, rarityColors[i - 1]);
		}

		for (int i = 1; i <= rarityColorsLight.Length; i++)
		{
			rarityColorLightById.Add(i, rarityColorsLight[i - 1]);
		}

		for (int i = 1; i <= rarityAssetStrings.Length; i++)
		{
			rarityAssetStringById.Add(i, rarityAssetStrings[i - 1]);
		}
	}

	public Color GetRarityColor(int rarity, bool light = false)
	{
		// On a miss, TryGetValue overwrites result with default(Color), which is (0,0,0,0), not
		// this black.
		Color result = Color.black;
		if (!light)
		{
			rarityColorById.TryGetValue(rarity, out result);
		}
		else
		{
			rarityColorLightById.TryGetValue(rarity, out result);
		}
		return result;
	}

	public string GetRarityAssetString(int rarity)
	{
		return rarityAssetStringById.GetValueOrDefault(rarity, string.Empty);
	}

	public string GetRarityBackgroundAssetString(int rarity)
	{
		string assetString = GetRarityAssetString(rarity);
		// If rarity 2 is stored as "Gold", this gives "Gold_Selection_BG"; an unknown rarity gives
		// "_Selection_BG".
		return string.Format("{0}_Selection_BG", assetString);
	}
}
