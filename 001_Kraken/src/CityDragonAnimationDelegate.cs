/*
 * Forwards the attack-start hook to the assigned dragon controller, starting breath and area
 * particles together.
 */
using UnityEngine;

public class CityDragonAnimationDelegate : MonoBehaviour
{
	public CityDragonController controller;

	public void OnAttackStartAnimationFrame()
	{
		if (controller != null)
		{
			controller.PlayBreathParticles();
			controller.PlayAoeParticles();
		}
	}

	public void OnAttackEndAnimationFrame()
	{

	}
}
