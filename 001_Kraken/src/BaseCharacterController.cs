/*
 * Villager behaviour driven by a PlayMaker state machine. The FSM calls the public Do* methods as
 * its states run, and the controller sends named events back to it when a move starts, a move ends
 * or the attack status changes. Movement is not interpolated: a requested move stores a
 * destination and warps there at once, with a particle poof when the jump is longer than one unit.
 * Taps raise a counter that a looping coroutine drains, and that counter together with the global
 * attack indicator chooses the message shown in a pooled chat bubble. A character has at most one
 * open bubble, and opening a new one cancels the pending close of the old one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using JALMELIO;
using JALMELIO.Extension;
using UnityEngine;
using Random = UnityEngine.Random;
public class BaseCharacterController : MonoBehaviour {
	protected const string CHARACTER_START_WORK = "startWork";
	protected const string CHARACTER_END_WORK = "endWork";
	protected const string CHARACTER_START_MOVE = "startMove";
	protected const string CHARACTER_END_MOVE = "endMove";
	protected const string CHARACTER_SET_IDLE = "setIdle";
	protected const string CHARACTER_SET_UNDER_ATTACK = "setUnderAttack";
	protected const string CHARACTER_SET_ATTACK_OVER = "setAttackOver";
	protected const string CHARACTER_DISABLE = "disable";

	public float moveSpeed;
	public float chanceWander;
	public float minWanderTime;
	public float maxWanderTime;
	public Vector3 bubbleUp = new Vector3(0, 1, 0);
	public Vector3 bubbleOffset = new Vector3(0, 0.3f, -0.7f);
	public const float bubbleDisplayTime = 3f;
	public float attackBubbleDisplayTime = 6f;
	public int tapCountAngryThreshold = 10; // the tap count at which a villager will be angry with you
	public int tapCooldownAmount = 5; // the amount at which the tap counter will go down every cooldown amount
	public float tapCooldownTime = 4f; // the time in which to decrement the tap count
	/// <summary>
	/// Time.time of the last wander roll; DoIdleUpdate uses it to roll at most once per second.
	/// </summary>
	protected float lastWanderPromptTime;
	protected GameObject speechBubbleContainer;
	protected int tapCount = 0;

	protected float ARRIVAL_TOLERANCE = 0.01f;

	protected Vector3 moveDestination;
	protected Vector3 fleeDestination;

	public Renderer[] myRenderers;
	public Animator animator;
	public Transform rendererTransform;
	public PlayMakerFSM fsm;

	protected Transform myTransform;

	/// <summary>
	/// Pending close coroutine of the open bubble, kept so OpenChatBubble can stop it before
	/// opening another bubble.
	/// </summary>
	protected IEnumerator closeBubbleRoutine;

	protected AudioEmitter audioEmitter;

	/// <summary>
	/// Null when the screen controller singleton doesn't exist, so every caller checks it before
	/// observing, and underAttack then reads false.
	/// </summary>
	protected AttackIndicatorController attackIndicator {
		get { return KrakenScreenController.Instance != null ? KrakenScreenController.Instance.attackIndicator : null; }
	}

	protected bool underAttack {
		get { return attackIndicator != null && attackIndicator.hasIncomingAttack; }
	}

	protected virtual void Awake () {
		audioEmitter = GetComponent<AudioEmitter>();
		myTransform = GetComponent<Transform>();
	}

	protected virtual void OnEnable () {
		// Started by name; StopAllCoroutines in OnDisable ends it, and each enable starts a fresh
		// loop.
		StartCoroutine("DecreaseTapCounter");
		// Syncs the fsm with the current attack state before observing changes, so a character
		// enabled during an attack still receives setUnderAttack.
		UpdateAttackStatus();

		if (attackIndicator != null) {
			attackIndicator.Observe(UpdateAttackStatus);
		}
	}

	protected virtual void OnDisable () {
		// Removes the same delegate that OnEnable added, so the indicator stops calling into a
		// disabled character.
		if (attackIndicator != null) {
			attackIndicator.RemoveObservation(UpdateAttackStatus);
		}
		StopAllCoroutines();
		// Any open bubble is released here because its close coroutine was just stopped.
		CloseChatBubble();
	}

	public void FaceForward () {
		// The fixed vector (0,-3) gives atan2 of -90 degrees, so every call sets a rotation of
		// -180 degrees about Z.
		Vector3 vector = new Vector3(0f, -3f, 0);
		float angle = Mathf.Atan2(vector.y, vector.x) * Mathf.Rad2Deg;
		Quaternion targetRotation = Quaternion.AngleAxis(angle - 90, Vector3.forward);
		myTransform.localRotation = targetRotation;
	}

	protected virtual void UpdateAttackStatus () {
		if (underAttack) {
			fsm.SendEvent(CHARACTER_SET_UNDER_ATTACK);
		} else {
			fsm.SendEvent(CHARACTER_SET_ATTACK_OVER);
		}
	}

	void PlayPoofParticles () {
		// Uses the first ParticleSystem on this object or its children. Clear before Play restarts
		// a burst that may still be running, and the sound plays only when a system exists.
		var particles = GetComponentInChildren<ParticleSystem>();
		if (particles != null) {
			particles.Clear();
			particles.Play();

			if (audioEmitter != null) {
				audioEmitter.PlayEvent("animation.character.villager.poof");
			}
		}
	}

	public virtual void DoIdleUpdate () {
		// Rolls at most once per second. The distance is moveSpeed times a random time, so a speed
		// of 2 and 1.5 s give a 3 unit move in a random direction in the XY plane.
		if (Time.time - lastWanderPromptTime >= 1) {
			lastWanderPromptTime = Time.time;
			if (Random.Range(0f, 1f) < chanceWander) {
				Vector3 displacement = Random.insideUnitCircle.normalized * moveSpeed * Random.Range(minWanderTime, maxWanderTime);
				SetMoveTowards(myTransform.position + displacement);
			}
		}
	}
	public virtual void DoIdle () {
		animator.SetBool("moving", false);
	}
	public virtual void DoMoveUpdate () {
		WarpToTargetPosition();
	}
	public virtual void DoMove () {
		animator.SetBool("moving", true);
	}

	public virtual void DoDisable () {
		// Hides the listed renderers without deactivating the GameObject, so coroutines and
		// observers keep running.
		for (int i = 0; i < myRenderers.Length; i++) {
			myRenderers[i].enabled = false;
		}
	}

	public virtual void DoDisableExit () {
		for (int i = 0; i < myRenderers.Length; i++) {
			myRenderers[i].enabled = true;
		}

		PlayPoofParticles();
	}

	public virtual void DoReturnToMap () {
	}

	public virtual void DoWorkUpdate () {}
	public virtual void DoWork () {
		DoIdle();
	}
	public virtual void DoReturnFromWork () {}

	protected virtual bool ShouldMoveImmediately () {
		return false;
	}

	protected virtual bool ShouldWarpIfStuck () {
		return true;
	}

	protected virtual void WarpToTargetPosition () {
		// Teleports only when the character is more than one unit away: a destination 0.8 units
		// away gives a squared distance of 0.64, and the character stays where it is. In both
		// cases the move is reported as arrived.
		if ((moveDestination - myTransform.position).sqrMagnitude > 1f) {
			myTransform.position = moveDestination;
			PlayPoofParticles();
		}

		// With arrived true the base handler does nothing; subclasses override OnMoveArrived to
		// choose the next state.
		OnMoveArrived(arrived: true);
	}

	protected virtual void OnMoveArrived (bool arrived) {
		// Only a failed arrival ends the move and returns the fsm to idle.
		if (!arrived) {
			fsm.SendEvent(CHARACTER_END_MOVE);
			SetIdle();
		}
	}

	protected virtual void SetIdle () {
		fsm.SendEvent(CHARACTER_SET_IDLE);
	}

	public virtual void SetMoveTowards (Vector3 destination) {
		SetMoveTowards(destination, moveSpeed);
	}
	/// <summary>
	/// Sends startMove before warping, so the fsm is in its move state before the arrival callback
	/// runs synchronously; the speed argument is not read here.
	/// </summary>
	public virtual void SetMoveTowards (Vector3 destination, float speed) {
		fsm.SendEvent(CHARACTER_START_MOVE);
		moveDestination = destination;
		WarpToTargetPosition();
	}
	public virtual void OnClicked () {
		// The tap is counted before the message is picked, so with the default threshold of 10 the
		// eleventh tap that hasn't drained yet shows an angry line.
		tapCount++;
		ShowChatBubble(GetVillagerBubbleMessage());
	}

	IEnumerator DecreaseTapCounter () {
		while (true) {
			// Drains once when started, then every tapCooldownTime seconds, clamped at zero: with
			// an amount of 5, a count of 12 becomes 7, then 2, then 0.
			tapCount = Mathf.Max(tapCount - tapCooldownAmount, 0);
			yield return new WaitForSeconds(tapCooldownTime);
		}
	}

	public void ShowChatBubble (string message, float duration = bubbleDisplayTime) {
		if (string.IsNullOrEmpty(message)) return;
		// No bubble appears while the city vignette is active, but the tap is still counted.
		if (SingletonBehaviour<CityLayoutController>.Instance.vignetteController.Active) return;

		VillagerChatBubbleController bubble = OpenChatBubble();
		bubble.SetText(message);
		// Each bubble gets its own close routine, and the stored reference lets a later bubble
		// cancel it.
		closeBubbleRoutine = CloseBubbleAfterDelay(bubble, duration);
		StartCoroutine(closeBubbleRoutine);
	}

	IEnumerator CloseBubbleAfterDelay (VillagerChatBubbleController bubble, float duration) {
		yield return new WaitForSeconds(duration);
		// Skips the close trigger if the bubble's object has been deactivated in the meantime.
		if (bubble.gameObject != null && bubble.gameObject.activeSelf) {
			bubble.animator.SetTrigger("close");
		}
	}

	VillagerChatBubbleContainer.MessageType GetVillagerBubbleMesssageType() {
		// The attack state outranks anger, so the tap count is ignored during an attack.
		if (underAttack) {
			return VillagerChatBubbleContainer.MessageType.UNDER_ATTACK;
		}
		if (tapCount > tapCountAngryThreshold) {
			return VillagerChatBubbleContainer.MessageType.ANGRY;
		}

		return VillagerChatBubbleContainer.MessageType.DEFAULT;
	}

	string GetVillagerBubbleMessage() {
		return SingletonBehaviour<StringContainerController>.Instance.villagerChatBubbleStringContainer.getChatMessage(GetVillagerBubbleMesssageType());
	}

	VillagerChatBubbleController OpenChatBubble () {
		// Only a bubble with a pending close routine is closed here. Its routine is stopped first
		// so it can't later fire close on that pooled bubble.
		if (closeBubbleRoutine != null) {
			StopCoroutine(closeBubbleRoutine);
			closeBubbleRoutine = null;
			CloseChatBubble();
		}

		speechBubbleContainer = SingletonBehaviour<VillageController>.Instance.chatBubblePool.GetObject();
		// Placed at the character plus bubbleOffset and given the city camera's local rotation, so
		// it faces the view.
		speechBubbleContainer.transform.position = myTransform.position + bubbleOffset;
		speechBubbleContainer.transform.localRotation = SingletonBehaviour<NavigationController>.Instance.cityCameraController.cityCamera.transform.localRotation;
		// The back-reference is set on every reuse because a pooled bubble may have served another
		// character before.
		speechBubbleContainer.GetComponent<VillagerChatBubbleController>().character = this;

		if (audioEmitter != null) {
			audioEmitter.PlayEvent("animation.character.villager.chat_bubble_open");
		}

		return speechBubbleContainer.GetComponent<VillagerChatBubbleController>();
	}

	public void CloseChatBubble () {
		if (speechBubbleContainer != null) {
			PoolableObject poolableObject = speechBubbleContainer.GetComponent<PoolableObject>();
			if (poolableObject != null) {
				poolableObject.Destroy();
			}

			// Cleared so that a second call does nothing and plays no second close sound.
			speechBubbleContainer = null;

			if (audioEmitter != null) {
				audioEmitter.PlayEvent("animation.character.villager.chat_bubble_close");
			}
		}
	}
}
