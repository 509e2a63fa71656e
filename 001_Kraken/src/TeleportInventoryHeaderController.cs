/*
 * Table cell that shows the player's city location and the teleport destination, each as a
 * title-cased biome name above the formatted coordinate.
 */
using JALMELIO;
using System;
using TMPro;
using UnityEngine;

public class TeleportInventoryHeaderController : Tacticsoft.TableViewCell
{
	public TMP_Text fromLocation;

	public TMP_Text toLocation;

	public void Setup(int x, int y)
	{
		Site userCitySite = Singleton<RealmStore>.Instance.UserCitySite;
		// Without a city site, the source shows a localized Unknown instead.
		if (userCitySite == null)
		{
			((TMP_Text)fromLocation).text = (string)new LocalizedString("Unknown");
		}
		else
		{
			SetupLocation(fromLocation, userCitySite.x, userCitySite.y);
		}
		SetupLocation(toLocation, x, y);
	}

	/// <summary>
	/// Puts the biome name on the first line and the coordinate on the second.
	/// </summary>
	private void SetupLocation(TMP_Text text, int x, int y)
	{
		String biomeName = WorldService.GetBiomeName(x, y);
		((TMP_Text)text).text = string.Format("{0}\n{1}", KrakenUtility.ToTitleCase(biomeName), RealmCoordinate.ToString(x, y));
	}
}
