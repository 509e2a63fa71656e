/*
 * Wraps an EliasPlayer and an AudioSource on the same object so music starts and stops as one
 * unit. Starting runs the player, applies an action preset and plays the source, and stopping
 * halts both; isPlaying records which of the two ran last. Volume changes and fades go to the
 * AudioSourceFadeController.
 */
using UnityEngine;
using System;

[RequireComponent(typeof(EliasPlayer))]
[RequireComponent(typeof(AudioSourceFadeController))]
public class MusicController : MonoBehaviour
{
	private EliasPlayer elias;
	private AudioSourceFadeController fadeController;
	private AudioSource audioSource;
	public bool isPlaying { get; private set; }

	private Action<float> fadeCompleteCallback;
	private float fadeTargetVolume;

	/// <summary>
	/// The components are fetched in Start, so calls made before Start runs find them null.
	/// </summary>
	void Start()
	{
		elias = GetComponent<EliasPlayer>();
		fadeController = GetComponent<AudioSourceFadeController>();
		audioSource = GetComponent<AudioSource>();
	}

	public void StartWithActionPreset(string preset)
	{
		elias.StartElias();
		// The preset is run after StartElias, once the player has been started.
		RunActionPreset(preset);

		isPlaying = true;

		audioSource.Play();
	}

	public void Stop()
	{
		elias.Stop();

		isPlaying = false;

		audioSource.Stop();
	}

	public void RunActionPreset(string preset)
	{
		elias.RunActionPreset(preset, false);
	}

	public void SetVolume(float volume, float duration = 0f, AudioSourceFadeController.FadeCompletedCallback callback = null)
	{		
		fadeController.SetVolume(volume, duration, callback);
	}

	void OnFadeCompleted()
	{
		if (fadeCompleteCallback != null)
		{
			fadeCompleteCallback(fadeTargetVolume);
		}
	}
	
}
