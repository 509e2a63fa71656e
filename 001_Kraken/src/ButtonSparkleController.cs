/*
 * Plays every assigned particle system when the object is enabled and pauses them on disable, so
 * they resume from where they stopped.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class ButtonSparkleController : MonoBehaviour
{
    public ParticleSystem[] particleSystems;

    void OnEnable()
    {
        for (int i = 0; i < particleSystems.Length; i++)
        {
            particleSystems[i].Play();
        }
    }

    void OnDisable()
    {
        for (int i = 0; i < particleSystems.Length; i++)
        {
            particleSystems[i].Pause();
        }
    }
}
