/*
 * Fades the sibling AudioSource's volume toward a target at a constant rate per second. SetVolume
 * clamps the target and computes the rate, Update steps the volume each frame until it reaches the
 * target, and then an optional callback runs once.
 */
using UnityEngine;

[RequireComponent(typeof(AudioSource))]
public class AudioSourceFadeController : MonoBehaviour
{
    AudioSource audioSource;
    bool fading;
    float targetVolume;
    float fadeRate;

    public delegate void FadeCompletedCallback(float targetVolume);
    FadeCompletedCallback completedCallback;

    void Start()
    {
        audioSource = GetComponent<AudioSource>();
    }

    void Update()
    {
        if (fading)
        {
            float newVolume = audioSource.volume + fadeRate * Time.deltaTime;

            if (fadeRate < 0 && newVolume <= targetVolume
                || fadeRate > 0 && newVolume >= targetVolume)
            {
                newVolume = targetVolume;
                fading = false;
            }

            audioSource.volume = newVolume;

            if (!fading && completedCallback != null)
            {
                completedCallback(targetVolume);
                completedCallback = null;
            }
        }
    }

    public void SetVolume(float volume, float duration, FadeCompletedCallback callback = null)
    {
        volume = Mathf.Clamp(volume, 0f, 1f);

        // A zero or negative duration, or no change in volume, sets the volume at once, and the
        // callback is not called.
        if (duration <= 0 || volume == audioSource.volume)
        {
            audioSource.volume = volume;
            return;
        }

        this.targetVolume = volume;
        // For example, fading from 1.0 to 0.25 over 1.5 s gives a rate of -0.5 per second.
        this.fadeRate = (volume - audioSource.volume) / duration;
        fading = true;
        this.completedCallback = callback;
    }
}
