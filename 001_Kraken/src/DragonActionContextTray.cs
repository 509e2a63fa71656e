/*
 * Fills a confirmation tray for raising a hero's tier or rank. The matching Setup method asks the
 * tech tree for the next step and computes the attributes that step would give. It shows them
 * beside the current ones, with the cost and a floored timer. When no next step exists it shows a
 * maxed-out message instead. Each Setup call hides the other action's container, so the tray shows
 * one action at a time, and Clean clears the attribute display afterwards.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class DragonActionContextTray : MonoBehaviour {
	/// <summary>
	/// Signature for CloseWindow, which is assigned from outside and is not invoked in this class.
	/// </summary>
	public delegate void OnCloseCallback ();

	[Header("Content")]
	public Text header;
	public AttributeDisplay attributeDisplay;

	public GameObject tierUpContainer;
	public GameObject rankUpContainer;

	public Text tierUpTimeText;
	public Text rankUpTimeText;

	public ButtonCostDriver tierUpCostDriver;
	public ButtonCostDriver rankUpCostDriver;

	[Header("Buttons")]
	public GameObject cancelButton;

	public ButtonStyleController tierUpButton;
	public ButtonStyleController rankUpButton;

	[HideInInspector]
	public OnCloseCallback CloseWindow;

	/// <summary>
	/// Returns the tier one above the hero's current one, so tier 2 looks up key 3. Returns null
	/// when the hero is inactive, its type has no tier table, or the next key is missing or null,
	/// and SetupTierUp treats that as the max tier.
	/// </summary>
	private static HeroTier GetNextTier(UserHero userHero)
	{
		if (!userHero.active)
		{
			return null;
		}

		Dictionary<int, HeroTier> tiers = null;
		if (!Singleton<TechTreeStore>.Instance.techTree.heroTiers.TryGetValue(userHero.heroType, out tiers)
			|| tiers == null)
		{
			return null;
		}

		HeroTier nextTier = null;
		if (!tiers.TryGetValue(userHero.heroTier + 1, out nextTier)
			|| nextTier == null)
		{
			return null;
		}

		return nextTier;
	}

	/// <summary>
	/// Same lookup as GetNextTier over the rank table: rank 4 looks up key 5, and any miss returns
	/// null so SetupRankUp shows the max-rank state.
	/// </summary>
	private static HeroRank GetNextRank(UserHero userHero)
	{
		if (!userHero.active)
		{
			return null;
		}

		Dictionary<int, HeroRank> ranks = null;
		if (!Singleton<TechTreeStore>.Instance.techTree.heroRanks.TryGetValue(userHero.heroType, out ranks)
			|| ranks == null)
		{
			return null;
		}

		HeroRank nextRank = null;
		if (!ranks.TryGetValue(userHero.heroRank + 1, out nextRank)
			|| nextRank == null) {
			return null;
		}

		return nextRank;
	}

	public void SetupTierUp(UserHero userHero)
	{
		HeroTier nextTier = GetNextTier(userHero);

		Dictionary<string, float> currAttributes= userHero.GetAttributes (true);
			Dictionary<string, float> nextAttributes = null;
		if (nextTier != null) {
			// Projects the attributes at the next tier, keeping rank and level as they are, for
			// comparison with currAttributes.
			nextAttributes = HeroService.DetermineHeroAttributes (userHero.heroType, userHero.heroTier + 1, userHero.heroRank, userHero.level, 0, true);
			attributeDisplay.SetStyle (AttributeDisplay.DisplayStyle.UPGRADE);
			header.text = string.Format (new LocalizedString ("Evolve To Tier {0}?"), userHero.heroTier + 1);
			
			// The base cost time goes through the HERO_PROGRESS_TIMER attribute query and is then
			// floored to whole seconds, so 90.7 shows as a 90-second span.
			float timer = Singleton<AttributeStore>.Instance.Query (AttributeType.HERO_PROGRESS_TIMER, nextTier.costTime); 
			timer = Mathf.Floor (timer);
			tierUpTimeText.text = KrakenUtility.FormatAbbreviatedTimeSpan (TimeSpan.FromSeconds (timer));
			
			tierUpCostDriver.Setup (nextTier.costRes1,
			                       nextTier.costRes2,
			                       nextTier.costRes3,
			                       nextTier.costRes4,
			                       nextTier.costPoints,
			                       new LocalizedString ("evolve"),
			                       null);
			
			// Cost and timer are filled in first, but the container stays hidden unless the hero
			// currently meets CanTierUp.
			tierUpContainer.SetActive (userHero.CanTierUp ());
		} else {
			attributeDisplay.SetStyle(AttributeDisplay.DisplayStyle.OVERRIDE);
			attributeDisplay.SetOverride(new LocalizedString("MAXED!"));

			header.text = string.Format(new LocalizedString("{0} Is At Max Tier!"), userHero.HeroRank.name);
			tierUpContainer.SetActive(false);
		}

		this.cancelButton.SetActive(true);
		rankUpContainer.SetActive (false);

		// Union of both key sets, so an attribute present on only one side still gets a row; {atk,
		// def} and {atk, spd} yield atk, def and spd. On the maxed path nextAttributes is null and
		// only the current keys are used.
		HashSet<string> attributeKeys = new HashSet<string>();
		if(currAttributes != null) attributeKeys.UnionWith(currAttributes.Keys);
		if(nextAttributes != null) attributeKeys.UnionWith(nextAttributes.Keys);

		this.attributeDisplay.DisplayAttributes (currAttributes, nextAttributes, new List<string>(attributeKeys));
	}

	public void SetupRankUp(UserHero userHero)
	{
		HeroRank nextRank = GetNextRank(userHero);

		Dictionary<string, float> currAttributes= userHero.GetAttributes (true);
		Dictionary<string, float> nextAttributes = null;
		if (nextRank != null) {
			// Projects the attributes at the next rank with the same tier and level, passing the
			// hero's filled relic count.
			nextAttributes = HeroService.DetermineHeroAttributes (userHero.heroType, userHero.heroTier, userHero.heroRank + 1, userHero.level, userHero.relicsFilled, true);
			attributeDisplay.SetStyle (AttributeDisplay.DisplayStyle.UPGRADE);
			header.text = string.Format (new LocalizedString ("Evolve To Rank {0}?"), userHero.heroRank + 1);

			float timer = Singleton<AttributeStore>.Instance.Query (AttributeType.HERO_PROGRESS_TIMER, nextRank.costTime); 
			timer = Mathf.Floor (timer);
			rankUpTimeText.text = KrakenUtility.FormatAbbreviatedTimeSpan (TimeSpan.FromSeconds (timer));

		rankUpCostDriver.Setup (nextRank.costRes1,
		                       nextRank.costRes2,
		                       nextRank.costRes3,
		                       nextRank.costRes4,
		                       nextRank.costPoints,
		                       new LocalizedString ("FREE"),
		                       null);

			// Shown only when CanRankUp holds, as in the tier path.
			rankUpContainer.SetActive(userHero.CanRankUp ());
		} else {
			attributeDisplay.SetStyle(AttributeDisplay.DisplayStyle.OVERRIDE);
			attributeDisplay.SetOverride(new LocalizedString("MAXED!"));

			header.text = string.Format(new LocalizedString("{0} Is At Max Rank!"), userHero.HeroRank.name);
			rankUpContainer.SetActive(false);
		}

		this.cancelButton.SetActive(true);
		tierUpContainer.SetActive(false);

		HashSet<string> attributeKeys = new HashSet<string>();
		if(currAttributes != null) attributeKeys.UnionWith(currAttributes.Keys);
		if(nextAttributes != null) attributeKeys.UnionWith(nextAttributes.Keys);
		this.attributeDisplay.DisplayAttributes (currAttributes, nextAttributes, new List<string>(attributeKeys));
	}

	public void Clean () {
		this.attributeDisplay.Clean();
	}
}
