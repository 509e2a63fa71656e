/*
 * Drives a dragon Animator through named bool parameters and triggers, and runs a repeating timer
 * that sets "bored" after a random idle delay. Every trigger or bool change restarts that timer.
 */
using UnityEngine;
using System.Collections;

public class UIDragonAnimationController : MonoBehaviour
{
	#region Parameter Constants

	private const string PARAM_BORED	= "bored";					// Bool
	private const string PARAM_HATCH	= "hatch";					// Bool
	private const string PARAM_EAT		= "eat";					// Bool
	private const string PARAM_CELEBRATE = "celebrate";				// Bool

	#endregion


	#region Controllers

	[Header("Controllers")]

	public Animator animator;
	public UIDragonController controller;

	#endregion
	

	#region Parameters

	[Header("Parameters")]
	// Moods
	public float minIdleDelay = 15f;
	public float maxIdleDelay = 30f;

	#endregion


	#region Monobehaviour

	private void Start()
	{
		StartBoredTimer();
	}
	
	#endregion


	#region Idle idleController

	private void StartBoredTimer()
	{
		// Stopping first keeps a single timer running; it also stops any other coroutine on this
		// component.
		StopAllCoroutines();
		StartCoroutine(ExecuteBoredTimer());
	}

	/// <summary>
	/// Loops forever; each pass waits a random 15 to 30 seconds by default, then sets bored to
	/// true, which nothing here sets back to false.
	/// </summary>
	private IEnumerator ExecuteBoredTimer()
	{
		while(true)
		{
			yield return new WaitForSeconds(Random.Range(minIdleDelay, maxIdleDelay));
			animator.SetBool(PARAM_BORED, true);
		}
	}

	/// <summary>
	/// Restarting the timer means bored waits a full new delay after each action.
	/// </summary>
	public void Trigger(string triggerName)
	{
		animator.SetTrigger(triggerName);
		StartBoredTimer();
	}

	#endregion


	#region Controller Functions

	public bool hatch
	{
		get
		{
			return animator.GetBool( PARAM_HATCH );
		}
		set
		{
			animator.SetBool( PARAM_HATCH, value );
			StartBoredTimer();
		}
	}

	public bool eat
	{
		get
		{
			return animator.GetBool( PARAM_EAT );
		}
		set
		{
			animator.SetBool( PARAM_EAT, value );
			StartBoredTimer();
		}
	}

	public bool celebrate
	{
		get
		{
			return animator.GetBool( PARAM_CELEBRATE );
		}
		set
		{
			animator.SetBool( PARAM_CELEBRATE, value );
			StartBoredTimer();
		}
	}

	#endregion
}
