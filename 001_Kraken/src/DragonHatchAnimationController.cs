/*
 * Sets up a hatch effect. Awake clones the explode and shake particle prefabs under their parent
 * transforms and registers them with ParticleAnimationHooks. Setup stores a completion callback
 * that OnDragonHatchComplete later fires, and OnDragonHatchEnd destroys the parent object.
 */
using System;
using UnityEngine;
using JALMELIO.Extension;

[RequireComponent(typeof(ParticleAnimationHooks))]
public class DragonHatchAnimationController : MonoBehaviour {
	[Header("Explode Particles")]
	public ParticleSystem explodeParticleSystem;
	public Transform explodeParticleParent;

	[Header("Shake Particles")]
	public ParticleSystem shakeParticleSystem;
	public Transform shakeParticleParent;

	[Header("ParticleAnimationHooks")]
	public ParticleAnimationHooks particleHooks;

	private Action onCompeleteCallback;

	private void Awake() {
		if(particleHooks == null) {
			particleHooks = this.GetComponent<ParticleAnimationHooks>();
		}

		// The copy takes the prefab's name, without the "(Clone)" suffix Unity adds. It is then
		// parented under explodeParticleParent and registered with the hooks.
		ParticleSystem explodeParticleSystem = (Instantiate(this.explodeParticleSystem).GetComponent<ParticleSystem>());
		explodeParticleSystem.gameObject.name = this.explodeParticleSystem.name;
		explodeParticleSystem.transform.SetParent(this.explodeParticleParent);
		explodeParticleSystem.transform.SetToIndentity();
		this.particleHooks.AddParticles(explodeParticleSystem);

		ParticleSystem shakeParticleSystem = (Instantiate(this.shakeParticleSystem).GetComponent<ParticleSystem>());
		shakeParticleSystem.gameObject.name = this.shakeParticleSystem.name;
		shakeParticleSystem.transform.SetParent(this.shakeParticleParent);
		shakeParticleSystem.transform.SetToIndentity();
		this.particleHooks.AddParticles(shakeParticleSystem);
	}

	public void Setup(Action onCompeleteCallback) {
		this.onCompeleteCallback = onCompeleteCallback;
	}

	public void OnDragonHatchComplete() {
		if(this.onCompeleteCallback != null) {
			this.onCompeleteCallback();
		}
	}

	public void OnDragonHatchEnd() {
		// Destroys the parent object, not just this one, so this component must sit under a parent
		// transform.
		Destroy(this.transform.parent.gameObject);
	}
}
