/*
 * Spins the object forever at a rotation rate picked randomly per axis between minVelocity and
 * maxVelocity, in degrees per second, since each loop rotates by that amount over one second. The
 * spin pauses while no camera renders the object and resumes when it is visible again.
 */
using System;
using DG.Tweening;
using UnityEngine;

public class SpinAnimationController : MonoBehaviour
{
	private Tween tween;
	public Vector3 minVelocity = Vector3.zero;
	public Vector3 maxVelocity = Vector3.zero;

	private void OnBecameVisible()
	{
		if (tween != null)
		{
			tween.Play();
		}
	}

	private void OnBecameInvisible()
	{
		if (tween != null)
		{
			tween.Pause();
		}
	}
	
	/// <summary>
	/// Kills the current spin and rebuilds it with a fresh random rate from the new range.
	/// </summary>
	public void Animate(Vector3 min, Vector3 max)
	{
		minVelocity = min;
		maxVelocity = max;
		OnDisable();
		OnEnable();
	}

	private void OnEnable()
	{
		// Equal bounds, including the default zeros, create no tween even when both are non-zero.
		if (Vector3.SqrMagnitude(maxVelocity - minVelocity) > 0f)
		{
			var rand = new Vector3(
				UnityEngine.Random.Range(minVelocity.x, maxVelocity.x),
				UnityEngine.Random.Range(minVelocity.y, maxVelocity.y),
				UnityEngine.Random.Range(minVelocity.z, maxVelocity.z));
			// Each 1-second loop adds rand on top of the previous loop's end, giving steady
			// rotation.
			tween = transform.DOLocalRotate(rand, 1f, RotateMode.Fast).SetRelative().SetEase(Ease.Linear)
				.SetLoops(-1, LoopType.Incremental);
		}
	}

	private void OnDisable()
	{
		if (tween != null)
		{
			tween.Kill();
		}
	}
	
}
