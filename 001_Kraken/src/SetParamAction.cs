/*
 * Sets one parameter on an Animator from PlayMaker. The abstract base holds the target object and
 * the parameter name, and it finds the Animator on first access and caches it. Each subclass adds
 * a typed value, sets it on entry when an Animator exists, and finishes at once.
 */
using UnityEngine;
using HutongGames.PlayMaker;
using Tooltip = HutongGames.PlayMaker.TooltipAttribute;

public abstract class SetParamAction : FsmStateAction
{
	[RequiredField]
	public FsmOwnerDefault gameObject;
	[RequiredField]
	[Tooltip("Name of the parameter.")]
	public FsmString name;

	private Animator _animator;
	protected Animator animator
	{
		get
		{
			if(_animator == null) {
				// The search repeats while the cache is null, so a target without an Animator is
				// searched on every access. Once found, the reference is kept, and a later change
				// to gameObject does not switch animators.
				_animator = Fsm.GetOwnerDefaultTarget(gameObject).GetComponent<Animator>();
			}
			
			return _animator;
		}
	}
}

[ActionCategory("Animator")]
[Tooltip("Set an integer parameter of an animator")]
public class SetInteger : SetParamAction
{
	[RequiredField]
	[Tooltip("Value of the parameter.")]
	public FsmInt value;
	
	public override void OnEnter()
	{
		// The null check covers a target without an Animator; the action still finishes.
		if(animator != null)
			animator.SetInteger(name.Value, value.Value);
		
		Finish();
	}
}

[ActionCategory("Animator")]
[Tooltip("Set a boolean parameter of an animator")]
public class SetBool : SetParamAction
{
	[RequiredField]
	[Tooltip("Value of the parameter.")]
	public FsmBool value;
	
	public override void OnEnter()
	{
		if(animator != null)
			animator.SetBool(name.Value, value.Value);
		
		Finish();
	}
}

[ActionCategory("Animator")]
[Tooltip("Set a float parameter of an animator")]
public class SetFloat : SetParamAction
{
	[RequiredField]
	[Tooltip("Value of the parameter.")]
	public FsmFloat value;
	
	public override void OnEnter()
	{
		if(animator != null)
			animator.SetFloat(name.Value, value.Value);
		
		Finish();
	}
}

[ActionCategory("Animator")]
[Tooltip("Set a trigger parameter of an animator")]
public class SetTrigger : SetParamAction
{
	public override void OnEnter()
	{
		// Triggers take no value, so this subclass adds no field and uses only the name.
		if(animator != null)
			animator.SetTrigger(name.Value);
		
		Finish();
	}	
}
