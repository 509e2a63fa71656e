/*
 * On enable, builds one endless back-and-forth DOTween tween per configured entry, acting on the
 * object's local position, rotation or scale. Each axis gets a random start offset and a random
 * travel distance within the configured ranges. On disable, every tween is killed, and each kill
 * callback restores the value captured before the offset was applied.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;

public class OscillationAnimationController : MonoBehaviour
{
	[System.Serializable]
	public enum OscilationType
	{
		OscilationTypeNone,
		OscilationTypePosition,
		OscilationTypeRotation,
		OscilationTypeScale
	}
	
	[Serializable]
	public struct TweenProperties
	{
		public OscilationType type;
		public Vector3 fromMin;
		public Vector3 fromMax;
		public Vector3 toMin;
		public Vector3 toMax;
		public float period;
		public float duration;
		public Ease easing;
		public float easingOvershoot;
		
	}

	/// <summary>
	/// Entries of type OscilationTypeNone create no tween.
	/// </summary>
	public TweenProperties[] properties;

	/// <summary>
	/// Tweens owned by this component, so OnDisable can kill them.
	/// </summary>
	private readonly List<Tween> tweens = new List<Tween>();
	
	private void OnEnable()
	{
		for (int i = 0; i < properties.Length; ++i)
		{
			var prop = properties[i];
			Tween tween = null;
			var origin = Vector3.zero;
			var target = transform;
			// The start offset, picked per axis between fromMin and fromMax and applied at once.
			var low = new Vector3(UnityEngine.Random.Range(prop.fromMin.x, prop.fromMax.x), UnityEngine.Random.Range(prop.fromMin.y, prop.fromMax.y), UnityEngine.Random.Range(prop.fromMin.z, prop.fromMax.z));
			// The travel the tween adds. Example for position: origin y=0, low y=1, high y=2 gives
			// a jump to y=1, a move to y=3, and back.
			var high =  new Vector3(UnityEngine.Random.Range(prop.toMin.x, prop.toMax.x), UnityEngine.Random.Range(prop.toMin.y, prop.toMax.y), UnityEngine.Random.Range(prop.toMin.z, prop.toMax.z));
			TweenCallback killedCallback = null;
			switch (prop.type)
			{
				case OscilationType.OscilationTypePosition:
					origin = target.localPosition;
					target.localPosition = origin + low;
					// Half the duration, because yoyo plays each pass forward and then back.
					// Blendable tweens let several entries on one transform add together.
					tween = target.DOBlendableLocalMoveBy(high, prop.duration * 0.5f).SetEase(prop.easing, prop.easingOvershoot);
					killedCallback = () => { target.localPosition = origin; };
					break;
				case OscilationType.OscilationTypeRotation:
					origin = target.localEulerAngles;
					target.localEulerAngles = origin + low;
					tween = target.DOBlendableLocalRotateBy(high, prop.duration * 0.5f).SetEase(prop.easing, prop.easingOvershoot);
					killedCallback = () => { target.localEulerAngles = origin; };
					break;
				case OscilationType.OscilationTypeScale:
					origin = target.localScale;
					target.localScale = origin + low;
					tween = target.DOBlendableScaleBy(high, prop.duration * 0.5f).SetEase(prop.easing, prop.easingOvershoot);
					killedCallback = () => { target.localScale = origin; };
					break;
				default:
					break;
			}
			if (tween != null)
			{
				// The whole sequence yoyos, so the wait follows the forward move and precedes the
				// return. Example: period 3, duration 2 gives 1 s out, 2 s rest, 1 s back.
				if (prop.period > prop.duration)
				{
					Sequence seq = DOTween.Sequence();
					seq.Append(tween);
					seq.AppendInterval(prop.period - prop.duration);
					tween = seq;
				}
				// -1 loops forever.
				tween.SetLoops(-1, LoopType.Yoyo);
				if (killedCallback != null)
				{
					tween.OnKill(killedCallback);
				}
				tweens.Add(tween);
			}
		}
	}

	private void OnDisable()
	{
		for (int i = 0; i < tweens.Count; ++i)
		{
			var tween = tweens[i];
			// Killing runs the OnKill callback, which puts the property back to its captured
			// origin.
			tween.Kill();
		}
		tweens.Clear();
	}
}
