/*
 * Starts the dragon's standby on its controller and finishes immediately.
 */
using UnityEngine;
using DG.Tweening;
using HutongGames.PlayMaker;

public class CityDragonStandbyBehaviour : CityDragonBehaviour {
	public override void OnEnter () {
		Controller.StartStandby();
		base.Finish();
	}
}
