/*
 * Describes one participant in a combat, with troop outcome totals summed over its troop
 * dictionary. Each total is computed on first read and cached, with -1 meaning not yet computed,
 * so later changes to troops are not reflected.
 */
using System;
using System.Collections.Generic;
using JALMELIO;
using JALMELIO.Utility;

[Serializable]
public class CombatParticipant
{
	public SiteType ownerType;
	public int ownerId;
	public string ownerName = string.Empty;
	public int? ownerGroupId;
	public string ownerGroupName;
	public CombatSide side;
	public CombatAction action;
	public long attackBase;
	public long attackTotal;
	public long attackLoss;
	public int allyCount;
	public float allyResourceBonus;
	public int heroAttackMultiplier;
	public int allyAttackMultiplier;
	public Dictionary<int, CombatHero> heroes;
	public Dictionary<int, CombatTroop> troops;
	public int? engageTime;
	public int? withdrawTime;

	public string displayName
	{
		get
		{
			// A participant in a group is shown with its group tag, so group "ABC" and owner "Rex"
			// give "[ABC]Rex".
			if (ownerGroupId.HasValue)
				return string.Format("[{0}]{1}", ownerGroupName, ownerName);
			return ownerName;
		}
	}

	public long troopTotalCount
	{
		get
		{
			// Only survived, injured and killed troops are summed, and garrisoned troops are left
			// out; 50 survived, 30 injured and 20 killed give 100.
			if (_troopTotalCount < 0) _troopTotalCount = troopSurvivedCount + troopInjuredCount + troopKilledCount;
			return _troopTotalCount;
		}
	}

	public long troopSurvivedCount
	{
		get
		{
			if (_troopSurvivedCount < 0)
			{
				long count = 0;
				foreach (CombatTroop troop in troops.Values)
				{
					count += troop.survivedAmount;
				}
				_troopSurvivedCount = count;
			}
			return _troopSurvivedCount;
		}
	}

	public long troopInjuredCount
	{
		get
		{
			if (_troopInjuredCount < 0)
			{
				long count = 0;
				foreach (CombatTroop troop in troops.Values)
				{
					count += troop.injuredAmount;
				}
				_troopInjuredCount = count;
			}
			return _troopInjuredCount;
		}
	}

	public long troopKilledCount
	{
		get
		{
			if (_troopKilledCount < 0)
			{
				long count = 0;
				foreach (CombatTroop troop in troops.Values)
				{
					count += troop.killedAmount;
				}
				_troopKilledCount = count;
			}
			return _troopKilledCount;
		}
	}

	public long troopGarrisonedCount
	{
		get
		{
			if (_troopGarrisonedCount < 0)
			{
				long count = 0;
				foreach (CombatTroop troop in troops.Values)
				{
					count += troop.garrisonedAmount;
				}
				_troopGarrisonedCount = count;
			}
			return _troopGarrisonedCount;
		}
	}

	/// <summary>
	/// -1 is the not-computed marker, and a real count of 0 is cached normally.
	/// </summary>
	private long _troopTotalCount = -1;
	private long _troopSurvivedCount = -1;
	private long _troopInjuredCount = -1;
	private long _troopKilledCount = -1;
	private long _troopGarrisonedCount = -1;
}
