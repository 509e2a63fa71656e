/*
 * Stats header for the notice and own tabs. Setup records the parent and the tab, tags the three
 * biome layouts, then UpdateStats fills the values. The notice tab shows the player's own ally
 * cost and biome bonuses once the parent reports status loaded, and blanks otherwise. The own tab
 * shows count/max, total cost, capped resource bonus and biome bonuses. The dialog calls
 * UpdateStats again when store values change.
 */
using UnityEngine;
using Tacticsoft;
using TMPro;

public class AllyDialogStatsItemController : TableViewCell
{
	public StatLayoutController ownCost;
	public StatLayoutController count;
	public StatLayoutController totalCost;
	public StatLayoutController resourceBonus;
	public StatLayoutController biome1Bonus;
	public StatLayoutController biome2Bonus;
	public StatLayoutController biome3Bonus;

	private AllyDialogController parent;
	private AllyDialogController.TabIndex tab;

	public void Setup(AllyDialogController parent, AllyDialogController.TabIndex tab)
	{
		this.parent = parent;
		this.tab = tab;
		biome1Bonus.SetBiome(3, false);
		biome2Bonus.SetBiome(4, false);
		biome3Bonus.SetBiome(5, false);
		UpdateStats();
	}

	public void UpdateStats()
	{
		AllyStore store = AllyStore.Instance;
		if (tab == AllyDialogController.TabIndex.NoticeTab)
		{
			if (parent.allyStatusLoaded)
			{
				ownCost.statText = KrakenUtility.FormatDecimal(AllyStore.Instance.ally.val.cost);
				biome1Bonus.SetBonus(AllyStore.Instance.ally.val.biome3AttackMultiplier);
				biome2Bonus.SetBonus(AllyStore.Instance.ally.val.biome4AttackMultiplier);
				biome3Bonus.SetBonus(AllyStore.Instance.ally.val.biome5AttackMultiplier);
			}
			else
			{
				ownCost.statText = "";
				biome1Bonus.statText = "";
				biome2Bonus.statText = "";
				biome3Bonus.statText = "";
			}
		}
		else if (tab == AllyDialogController.TabIndex.OwnTab)
		{
			AllyStatsInfo stats = store.Stats;
			// The displayed bonus never exceeds the cap; a bonus of 0.3 with a cap of 0.25 shows
			// as 0.25 over 0.25.
			float cappedBonus = Mathf.Min(stats.resourceBonus, store.ResourceBonusCap);
			count.statText = string.Format((string)new LocalizedString("{0}/{1}"), KrakenUtility.FormatDecimal(stats.count), KrakenUtility.FormatDecimal(store.MaxCount));
			totalCost.statText = KrakenUtility.FormatDecimal(stats.totalCost);
			resourceBonus.statText = string.Format((string)new LocalizedString("+{0}/+{1}"), AttributeDisplayRule.DisplayPercent.ApplyRule(cappedBonus), AttributeDisplayRule.DisplayPercent.ApplyRule(store.ResourceBonusCap));
			biome1Bonus.SetBonus(stats.biome3AttackMultiplier);
			biome2Bonus.SetBonus(stats.biome4AttackMultiplier);
			biome3Bonus.SetBonus(stats.biome5AttackMultiplier);
		}
	}

	/// <summary>
	/// Clears only the three biome layouts; the other stat texts are rewritten by the next Setup.
	/// </summary>
	public override void Clean()
	{
		biome1Bonus.Clean();
		biome2Bonus.Clean();
		biome3Bonus.Clean();
	}
}
