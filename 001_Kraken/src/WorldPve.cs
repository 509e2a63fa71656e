/*
 * World PvE definition with level and combat stats. Elite PvEs use a separate energy efficiency
 * attribute.
 */
using System;
using Kraken;
using Newtonsoft.Json;

[Serializable]
public class WorldPve : AbstractPve {
	public int level;
	public long defence;
	public long hitpoints;
	public float maxAttackRatio;
	
	#region Properties
	
	public AttributeType EnergyEfficiencyAttributeType {
		get {
			return isElite ? AttributeType.PVE_ELITE_ENERGY_EFFICIENCY :
				AttributeType.PVE_ENERGY_EFFICIENCY;
		}
	}
	
	#endregion
}
