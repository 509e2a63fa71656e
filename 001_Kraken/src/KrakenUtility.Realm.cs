using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The checks run before a march is set up, and march times.
/// </summary>
public static partial class KrakenUtility
{
	/// <summary>
	/// Site state of a site that has appeared on the map but cannot be marched on yet.
	/// </summary>
	private const int SITE_STATE_SPAWNING = 2;

	/// <summary>
	/// How long a march from the player's city takes to (x, y), at speed tiles per second; without
	/// a speed, at the speed of all the city's troops without dragons.
	/// </summary>
	public static string GetMarchTimeToSite(int x, int y, float speed = 0f)
	{
		Site citySite = Singleton<RealmStore>.Instance.UserCitySite;
		if (citySite == null)
		{
			return DEFAULT_TIME_STRING;
		}
		if (speed <= 0f)
		{
			var cityTroops = new Dictionary<int, ulong>();
			foreach (var kvp in Singleton<TroopStore>.Instance.cityTroops)
			{
				cityTroops[kvp.Key] = kvp.Value;
			}
			speed = CombatMath.CalculateMarchSpeed(cityTroops, new List<int>(), AttributeContext.NONE);
		}
		if (speed <= 0f)
		{
			return DEFAULT_TIME_STRING;
		}

		float distance = Vector2.Distance(new Vector2(citySite.x, citySite.y), new Vector2(x, y));
		return FormatAbbreviatedTimeSpan(TimeSpan.FromSeconds(Math.Ceiling(distance / speed)), true, 0);
	}

	/// <summary>
	/// A new march needs a free march slot: fewer marches out than the MARCH_SLOTS attribute
	/// allows. Otherwise the player is told so and false is returned.
	/// </summary>
	public static bool PreMarchCheck()
	{
		int marchSlots = (int)Singleton<AttributeStore>.Instance.Query(AttributeType.MARCH_SLOTS);
		if (Singleton<RealmStore>.Instance.userMarches.Count >= marchSlots)
		{
			KrakenScreenController.Instance.ShowAlertModal(
				new LocalizedString("No March Slots"),
				string.Format(new LocalizedString("All {0} of your march slots are in use. Wait for a march to return, or research more march slots."), marchSlots),
				null, null);
			return false;
		}
		return true;
	}

	/// <summary>
	/// A player who owns dragons needs one of them at home to lead a march; the player is told so
	/// when all are away. A player without dragons marches with troops alone.
	/// </summary>
	public static bool CheckMarchHero()
	{
		bool ownsHero = false;
		foreach (var userHero in Singleton<HeroStore>.Instance.userHeroes.Values)
		{
			if (UserHero.CanSendHero(userHero))
			{
				return true;
			}
			ownsHero |= UserHero.IsOwned(userHero);
		}
		if (!ownsHero)
		{
			return true;
		}
		KrakenScreenController.Instance.ShowAlertModal(
			new LocalizedString("No Dragons Home"),
			new LocalizedString("All of your dragons are away. Wait for one to return home before sending a march."),
			null, null);
		return false;
	}

	/// <summary>
	/// Scouting needs a scout level (SCOUT_LEVEL attribute) of at least one.
	/// </summary>
	public static bool CheckScoutLevel()
	{
		if (Singleton<AttributeStore>.Instance.Query(AttributeType.SCOUT_LEVEL) < 1f)
		{
			KrakenScreenController.Instance.ShowAlertModal(
				new LocalizedString("Cannot Scout"),
				new LocalizedString("Research scouting before sending scouts."),
				null, null);
			return false;
		}
		return true;
	}

	/// <summary>
	/// A site that is still appearing on the map cannot be marched on yet.
	/// </summary>
	public static bool CheckSpawningState(Site site)
	{
		if (site != null && site.ActiveState == SITE_STATE_SPAWNING)
		{
			KrakenScreenController.Instance.ShowAlertModal(
				new LocalizedString("Not Yet"),
				string.Format(new LocalizedString("{0} is still appearing. Try again in a moment."), site.displayName),
				null, null);
			return false;
		}
		return true;
	}

	private static bool CheckEnergy(int energyRequired)
	{
		Energy energy;
		int available = Singleton<ResourceStore>.Instance.userEnergy.TryGetValue((int)EnergyType.PVE, out energy) ? energy.DisplayedAmount : 0;
		if (available < energyRequired)
		{
			InventoryService.PveEnergyLink(energyRequired - available);
			return false;
		}
		return true;
	}

	/// <summary>
	/// Attacking a monster of this level costs the energy of its definition, lowered by the
	/// player's energy efficiency for that level; without enough, the energy items open instead.
	/// </summary>
	public static bool CheckPveEnergy(int level)
	{
		foreach (var pve in Singleton<TechTreeStore>.Instance.techTree.pves.Values)
		{
			if (pve.level == level)
			{
				int energyRequired = (int)Singleton<AttributeStore>.Instance.QuerySingleIndexed(
					pve.EnergyEfficiencyAttributeType, pve.energyCost,
					AttributeContext.NONE, AttributeTarget.GENERAL, AttributeModifier.ALL,
					AttributeTarget.PER_PVE_LEVEL, level);
				return CheckEnergy(energyRequired);
			}
		}
		return true;
	}

	public static bool CheckLandPveEnergy(LandPve landPve)
	{
		return landPve == null || CheckEnergy(landPve.energyCost);
	}

	/// <summary>
	/// Acting against another player drops the player's own shield, so a shielded player confirms
	/// first; unshielded, the action runs at once.
	/// </summary>
	public static void ConfirmIfShielded(string actionName, Action action)
	{
		if (!WorldService.IsUserShielded)
		{
			action();
			return;
		}
		KrakenScreenController.Instance.ShowConfirmationModal(
			string.Format(new LocalizedString("{0}?"), actionName),
			string.Format(new LocalizedString("Your city is shielded. If you {0}, your shield will be removed. Continue?"), actionName.ToLower()),
			null, action, null);
	}
}
