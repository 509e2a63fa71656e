/*
 * Extends the base ally stats with eight per-biome attack multipliers and a resource bonus, and
 * looks up a multiplier by biome number.
 */
using System;
using JALMELIO;
using JALMELIO.Utility;

[Serializable]
public class AllyStatsInfo : BaseAllyStatsInfo
{
	public int biome1AttackMultiplier;
	public int biome2AttackMultiplier;
	public int biome3AttackMultiplier;
	public int biome4AttackMultiplier;
	public int biome5AttackMultiplier;
	public int biome6AttackMultiplier;
	public int biome7AttackMultiplier;
	public int biome8AttackMultiplier;
	public float resourceBonus;

	/// <summary>
	/// Biome numbers 1 through 8 map to the matching field, and any other number, including 0 or a
	/// negative, yields 0, so biome 9 returns 0.
	/// </summary>
	public int GetAttackMultiplier(int biome)
	{
		switch (biome)
		{
			case 1: return biome1AttackMultiplier;
			case 2: return biome2AttackMultiplier;
			case 3: return biome3AttackMultiplier;
			case 4: return biome4AttackMultiplier;
			case 5: return biome5AttackMultiplier;
			case 6: return biome6AttackMultiplier;
			case 7: return biome7AttackMultiplier;
			case 8: return biome8AttackMultiplier;
			default: return 0;
		}
	}
}
