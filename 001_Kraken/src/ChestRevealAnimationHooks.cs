/*
 * Drives a chest-opening Animator and owns copies of two particle prefabs. It instantiates them
 * once, parents them under the given transforms and registers them with a ParticleAnimationHooks
 * component. Setup runs lazily in Initialize, called by Awake or by the first property read,
 * whichever comes first. StartChestRevealAnimation stores a reward callback that EmitReward
 * invokes later.
 */
using UnityEngine;
using System;
using JALMELIO.Extension;

public class ChestRevealAnimationHooks : MonoBehaviour
{
	[Header("Explode Particles")]
	public ParticleSystem sparklesParticleSystem;
	public Transform sparklesParticleParent;
	[Header("Shake Particles")]
	public ParticleSystem glowParticleSystem;
	public Transform glowParticleParent;
	[Header("ParticleAnimationHooks")]
	public ParticleAnimationHooks particleHooks;

	private ParticleSystem _instancedSparklesParticle;
	public ParticleSystem instancedSparklesParticle
	{
		get
		{
			Initialize();
			return _instancedSparklesParticle;
		}
		set
		{
			_instancedSparklesParticle = value;
		}
	}
	private ParticleSystem _instancedGlowParticle;
	public ParticleSystem  instancedGlowParticle
	{
		get
		{
			Initialize();
			return _instancedGlowParticle;
		}
		set
		{
			_instancedGlowParticle = value;
		}
	}
	private Animator _animator;
	public Animator animator
	{
		get
		{
			Initialize();
			return _animator;
		}
		set
		{
			_animator = value;
		}
	}
	private bool initialized = false;
	private Action emitRewardHook;

	private void Awake()
	{
		Initialize();
	}

	private void Initialize()
	{
		if (initialized == false)
		{
			animator = GetComponent<Animator>();
			// Uses a component on the same object only when none was assigned.
			if (particleHooks == null) particleHooks = GetComponent<ParticleAnimationHooks>();
			
			// Set before the particles are created because the property getters used below call
			// Initialize again; setting it any later would make Initialize call itself endlessly.
			initialized = true;
			instancedSparklesParticle = (Instantiate<ParticleSystem>(sparklesParticleSystem).GetComponent<ParticleSystem>());
			// Unity gives instantiated copies a "(Clone)" suffix, and this keeps the prefab's name
			// instead.
			instancedSparklesParticle.gameObject.name = sparklesParticleSystem.name;
			instancedSparklesParticle.transform.SetParent(sparklesParticleParent);
			instancedSparklesParticle.transform.SetToIndentity();
			particleHooks.AddParticles(instancedSparklesParticle);
			
			instancedGlowParticle = (Instantiate<ParticleSystem>(glowParticleSystem).GetComponent<ParticleSystem>());
			instancedGlowParticle.gameObject.name = glowParticleSystem.name;
			instancedGlowParticle.transform.SetParent(glowParticleParent);
			instancedGlowParticle.transform.SetToIndentity();
			particleHooks.AddParticles(instancedGlowParticle);
		}
	}

	public void StartChestRevealAnimation(Action emitRewardHook)
	{
		this.emitRewardHook = emitRewardHook;
		animator.SetTrigger("Open");
	}

	public void EmitNewReward()
	{
		animator.SetTrigger("Bounce");
	}

	public void EmitReward()
	{
		// Invokes the callback stored by the latest StartChestRevealAnimation, or does nothing if
		// none was given.
		if (emitRewardHook != null) emitRewardHook();
	}
}
