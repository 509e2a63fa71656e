/*
 * Forwards PlayMaker state lifecycle to the BaseCharacterController on the owner. On entry, each
 * action caches the controller and calls its Do method once. Idle, work and move then call the
 * matching update method every frame. Return-from-work and disable have no per-frame step, and
 * disable also calls DoDisableExit when the state is left. None of these actions call Finish, so
 * they stay active until the FSM transitions. Each clears its cached controller on exit.
 */
using HutongGames.PlayMaker;

namespace CityCharacter
{
	[ActionCategory("CityCharacter")]
	[Tooltip("Call DoIdle()")]
	public class PlayIdleAction : FsmStateAction
	{
		private BaseCharacterController controller;

		public override void OnEnter()
		{
			// The lookup result is used without a null check, so the owner must carry a
			// BaseCharacterController.
			controller = Owner.GetComponent<BaseCharacterController>();
			controller.DoIdle();
		}

		public override void OnUpdate()
		{
			controller.DoIdleUpdate();
		}

		public override void OnExit()
		{
			controller = null;
		}
	}

	[ActionCategory("CityCharacter")]
	[Tooltip("Call DoWork()")]
	public class PlayWorkAction : FsmStateAction
	{
		private BaseCharacterController controller;

		public override void OnEnter()
		{
			controller = Owner.GetComponent<BaseCharacterController>();
			controller.DoWork();
		}

		public override void OnUpdate()
		{
			controller.DoWorkUpdate();
		}

		public override void OnExit()
		{
			controller = null;
		}
	}

	[ActionCategory("CityCharacter")]
	[Tooltip("Call DoMove()")]
	public class PlayMoveAction : FsmStateAction
	{
		private BaseCharacterController controller;

		public override void OnEnter()
		{
			controller = Owner.GetComponent<BaseCharacterController>();
			controller.DoMove();
		}

		public override void OnUpdate()
		{
			controller.DoMoveUpdate();
		}

		public override void OnExit()
		{
			controller = null;
		}
	}

	[ActionCategory("CityCharacter")]
	[Tooltip("Call DoReturnFromWork()")]
	public class PlayReturnFromWorkAction : FsmStateAction
	{
		private BaseCharacterController controller;

		public override void OnEnter()
		{
			controller = Owner.GetComponent<BaseCharacterController>();
			controller.DoReturnFromWork();
		}

		public override void OnExit()
		{
			controller = null;
		}
	}

	[ActionCategory("CityCharacter")]
	[Tooltip("Call DoDisable()")]
	public class PlayDisableAction : FsmStateAction
	{
		private BaseCharacterController controller;

		public override void OnEnter()
		{
			controller = Owner.GetComponent<BaseCharacterController>();
			controller.DoDisable();
		}

		public override void OnExit()
		{
			// The exit hook must run before the reference is cleared.
			controller.DoDisableExit();
			controller = null;
		}
	}
}
