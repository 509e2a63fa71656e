using UnityEngine;
using JALMELIO;
using JALMELIO.Extension;
using JALMELIO.Observation;

/// <summary>
/// Building controller that only adds a hero-healing activity state name.
/// </summary>
public class DragonSpireController : BuildingController
{
	public const string ACTIVITY_STATE_HERO_HEALING = "hero_healing";
}
