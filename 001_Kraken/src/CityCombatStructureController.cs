/*
 * Adds anchor transforms for defenders, attackers and a dragon cage to a city structure.
 */
using UnityEngine;
using System.Collections.Generic;

public class CityCombatStructureController : CityStructureController
{
	[Header("Combat")]
	public List<Transform> defenderLocations;
	public List<Transform> attackerLocations;
	[Header("Dragons")]
	public Transform dragonCageLocation;
}
