/*
 * Base PlayMaker action for dragon states. It lazily caches the owner's dragon controller, the
 * owner's transform and the transform of the first Animator among its children.
 */
using HutongGames.PlayMaker;
using UnityEngine;

public abstract class CityDragonBehaviour : FsmStateAction
{
	private CityDragonController controller;
	private Transform goTransform;
	private Transform animationTransform;

	public CityDragonController Controller
	{
		get
		{
			// A null lookup is not cached, so each access retries GetComponent until a controller
			// is found.
			if (controller == null)
			{
				controller = Owner.GetComponent<CityDragonController>();
			}
			return controller;
		}
	}

	public Transform GOTransform
	{
		get
		{ 
			if (goTransform == null)
			{
				goTransform = Owner.transform;
			}
			return goTransform;
		}
	}

	public Transform AnimationTransform
	{
		get
		{ 
			if (animationTransform == null)
			{
				// This fails with an exception if the owner has no Animator in its children.
				animationTransform = GOTransform.GetComponentInChildren<Animator>().transform;
			}
			return animationTransform;
		}
	}
}
