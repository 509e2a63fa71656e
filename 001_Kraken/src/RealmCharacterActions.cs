/*
 * Bridges PlayMaker states to the RealmCharacterController on the owner object. Most actions look
 * up the controller and call one method, or play one animation when the controller has an
 * animator, then finish the same frame. The targeting, running and attacking actions instead poll
 * the controller every frame until it returns true, then finish, so the FSM can move on when the
 * action completes. A missing controller never throws; the action finishes at once.
 */
using UnityEngine;
using HutongGames.PlayMaker;
using Tooltip = HutongGames.PlayMaker.TooltipAttribute;

/// <summary>
/// Has the same name as the CityCharacter action but sits in the global namespace, so the two are
/// distinct types.
/// </summary>
[ActionCategory("RealmCharacter")]
[Tooltip("Call PlayIdleAnimation() on a RealmComponentAnimator")]
public class PlayIdleAction : FsmStateAction
{
	public override void OnEnter()
	{
		RealmCharacterController controller = Owner.GetComponent<RealmCharacterController>();

		// Both checks are needed because the animator is a separate field that can be null even
		// when the controller exists.
		if(controller != null && controller.animator != null)
			controller.animator.PlayIdleAnimation();

		Finish();
	}
}

[ActionCategory("RealmCharacter")]
[Tooltip("Call PlayMoveAnimation() on a RealmComponentAnimator")]
public class PlayMoveAction : FsmStateAction
{
	public override void OnEnter()
	{
		RealmCharacterController controller = Owner.GetComponent<RealmCharacterController>();

		if(controller != null && controller.animator != null)
			controller.animator.PlayMoveAnimation();

		Finish();
	}
}

[ActionCategory("RealmCharacter")]
[Tooltip("Call PlayAttackAnimation() on a RealmComponentAnimator")]
public class PlayAttackAction : FsmStateAction
{
	public override void OnEnter()
	{
		RealmCharacterController controller = Owner.GetComponent<RealmCharacterController>();

		if(controller != null && controller.animator != null)
			controller.animator.PlayAttackAnimation();

		Finish();
	}
}

[ActionCategory("RealmCharacter")]
[Tooltip("Call PlayDeathAnimation() on a RealmComponentAnimator")]
public class PlayDeathAction : FsmStateAction
{
	public override void OnEnter()
	{
		RealmCharacterController controller = Owner.GetComponent<RealmCharacterController>();

		if(controller != null && controller.animator != null)
			controller.animator.PlayDeathAnimation();

		Finish();
	}
}

[ActionCategory("RealmCharacter")]
[Tooltip("Call PlayWinAnimation() on a RealmComponentAnimator")]
public class PlayWinAction : FsmStateAction
{
	public override void OnEnter()
	{
		RealmCharacterController controller = Owner.GetComponent<RealmCharacterController>();

		if(controller != null && controller.animator != null)
			controller.animator.PlayWinAnimation();

		Finish();
	}
}

[ActionCategory("RealmCharacter")]
[Tooltip("Call OnFsmStateChange(FsmState state) on a RealmCharacterController")]
public class OnFsmStateChange : FsmStateAction
{
	public override void OnEnter()
	{
		RealmCharacterController controller = Owner.GetComponent<RealmCharacterController>();
		
		if(controller != null)
			controller.OnFsmStateChanged(Fsm.ActiveState);

		Finish();
	}
}

[ActionCategory("RealmCharacter")]
[Tooltip("Set a RealmCharacterController's facing to Vector2.down")]
public class FaceDown : FsmStateAction
{
	public override void OnEnter()
	{
		RealmCharacterController controller = Owner.GetComponent<RealmCharacterController>();

		// Vector2.down is (0, -1).
		if(controller != null)
			controller.facing = Vector2.down;

		Finish();
	}
}

[ActionCategory("RealmCharacter")]
[Tooltip("Call Hover() on a RealmCharacterController")]
public class OnCharacterHover : FsmStateAction
{
	public override void OnEnter()
	{
		RealmCharacterController controller = Owner.GetComponent<RealmCharacterController>();

		if(controller != null)
			controller.Hover();

		Finish();
	}
}

[ActionCategory("RealmCharacter")]
[Tooltip("Call OnArrived() on a RealmCharacterController")]
public class OnCharacterArrived : FsmStateAction
{
	public override void OnEnter()
	{
		RealmCharacterController controller = Owner.GetComponent<RealmCharacterController>();

		if(controller != null)
			controller.OnArrived();

		Finish();
	}
}

[ActionCategory("RealmCharacter")]
[Tooltip("Call Target() on a RealmCharacterController every frame")]
public class OnCharacterTargeting : FsmStateAction
{
	/// <summary>
	/// When false, Target runs once on entry and the action finishes; when true, entry calls
	/// nothing and OnUpdate polls Target instead.
	/// </summary>
	public bool everyFrame;

	private RealmCharacterController controller;

	public override void OnEnter()
	{
		controller = Owner.GetComponent<RealmCharacterController>();

		// With everyFrame set and no controller, OnUpdate finishes the action on its first call.
		if(!everyFrame)
		{
			if(controller != null)
				controller.Target();

			Finish();
		}
	}

	public override void OnUpdate()
	{
		if(controller != null)
		{
			// Target's return value signals completion; false keeps the state running for another
			// frame.
			if(controller.Target())
				Finish();
		}
		else
		{
			Finish();
		}
	}

	public override void OnExit()
	{
		controller = null;
	}
}

[ActionCategory("RealmCharacter")]
[Tooltip("Call Run() on a RealmCharacterController every frame")]
public class OnCharacterRunning : FsmStateAction
{
	private RealmCharacterController controller;
	
	public override void OnEnter()
	{
		// Nothing runs on entry; the first Run call happens in OnUpdate.
		controller = Owner.GetComponent<RealmCharacterController>();
	}

	public override void OnUpdate()
	{
		if(controller != null)
		{
			// Finishes only on a true result, so a Run that keeps returning false holds the FSM in
			// this state.
			if(controller.Run())
				Finish();
		}
		else
		{
			Finish();
		}
	}

	public override void OnExit()
	{
		controller = null;
	}
}

[ActionCategory("RealmCharacter")]
[Tooltip("Call Attack() on a RealmCharacterController")]
public class OnCharacterAttacking : FsmStateAction
{
	private RealmCharacterController controller;
	
	public override void OnEnter()
	{
		controller = Owner.GetComponent<RealmCharacterController>();
	}
	
	public override void OnUpdate()
	{
		if(controller != null)
		{
			// Same polling contract as running: true from Attack ends the action.
			if(controller.Attack())
				Finish();
		}
		else
		{
			Finish();
		}
	}
	
	public override void OnExit()
	{
		controller = null;
	}
}

[ActionCategory("RealmCharacter")]
[Tooltip("Call Enter() on a RealmCharacterController")]
public class OnCharacterEntering : FsmStateAction
{
	public override void OnEnter()
	{
		RealmCharacterController controller = Owner.GetComponent<RealmCharacterController>();

		// Single call with no completion check, unlike the polling actions.
		if(controller != null)
			controller.Enter();

		Finish();
	}
}

[ActionCategory("RealmCharacter")]
[Tooltip("Call Return() on a RealmCharacterController")]
public class OnCharacterReturning : FsmStateAction
{
	public override void OnEnter()
	{
		RealmCharacterController controller = Owner.GetComponent<RealmCharacterController>();
		
		if(controller != null)
			controller.Return();
		
		Finish();
	}
}

[ActionCategory("RealmCharacter")]
[Tooltip("Call OnEntered() on a RealmCharacterController")]
public class OnCharacterEntered : FsmStateAction
{
	public override void OnEnter()
	{
		RealmCharacterController controller = Owner.GetComponent<RealmCharacterController>();
		
		// Called once on entry, and the action finishes at once regardless of any result.
		if(controller != null)
			controller.OnEntered();
		
		Finish();
	}
}
