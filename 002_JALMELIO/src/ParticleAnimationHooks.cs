/*
 * Lets animation events drive named particle systems. Awake indexes the plain and wrapped systems
 * set in the inspector by their GameObject names. Each control method takes a name, tries the
 * wrapped map first and falls back to the plain map, logging an error when neither holds a live
 * entry. Wrapped systems get true as their argument; plain ones get no argument. AddParticles
 * registers more systems after Awake. With destroyOnDisable set, StopParticles destroys the
 * component and drops it from its map instead of stopping it.
 */
using JALMELIO.Utility;
using System.Collections.Generic;
using UnityEngine;

public class ParticleAnimationHooks : MonoBehaviour
{
    #region Variables

    [Header("Controlled Particles")]
    public ParticleSystem[] particleSystems;
    /// <summary>
    /// Keyed by GameObject name; Dictionary.Add throws on a duplicate key, so two listed systems on
    /// objects with the same name make Awake fail.
    /// </summary>
    private Dictionary<string, ParticleSystem> particleSystemMap = new Dictionary<string, ParticleSystem>();

    public ParticleSystemWrapper[] wrappedParticleSystems;
    /// <summary>
    /// Checked before particleSystemMap in every control method, so a wrapped system hides a plain
    /// one of the same name.
    /// </summary>
    private Dictionary<string, ParticleSystemWrapper> wrappedParticleSystemMap = new Dictionary<string, ParticleSystemWrapper>();

    /// <summary>
    /// When true, StopParticles destroys the component rather than stopping it and removes its
    /// entry. Later calls with that name then fall through to the plain map or log an error.
    /// </summary>
    public bool destroyOnDisable = false;

    #endregion

    #region MonoBehaviour

    void Awake()
    {
        //Map This Names to Particle Systems.
        foreach (var ps in particleSystems)
        {
            particleSystemMap.Add(ps.gameObject.name, ps);
        }

        foreach (var psw in wrappedParticleSystems)
        {
            wrappedParticleSystemMap.Add(psw.gameObject.name, psw);
        }
    }

    #endregion

    #region Control

    public void AddParticles(ParticleSystem system)
    {
        // Same key rule as Awake: adding a name that is already present throws.
        particleSystemMap.Add(system.gameObject.name, system);
    }

    public void AddParticles(ParticleSystemWrapper systemWrapper)
    {
        wrappedParticleSystemMap.Add(systemWrapper.gameObject.name, systemWrapper);
    }

    public void PlayParticles(string systemName)
    {
        ParticleSystemWrapper systemWrapper;
        // The null check also catches entries whose component was destroyed, since Unity objects
        // compare equal to null then; such names fall back to the plain map.
        if (wrappedParticleSystemMap.TryGetValue(systemName, out systemWrapper) && systemWrapper != null)
        {
            systemWrapper.Play(true);
        }
        else
        {
            ParticleSystem system;
            if (!particleSystemMap.TryGetValue(systemName, out system) || system == null)
            {
                Logging.LogError("{0}: Unknown Particle System: {1} for animation on {2}", Logging.GetLogPrefix(this), systemName, gameObject.name);
                return;
            }

            system.Play();
        }
    }

    public void PauseParticles(string systemName)
    {
        ParticleSystemWrapper systemWrapper;
        if (wrappedParticleSystemMap.TryGetValue(systemName, out systemWrapper) && systemWrapper != null)
        {
            systemWrapper.Pause(true);
        }
        else
        {
            ParticleSystem system;
            if (!particleSystemMap.TryGetValue(systemName, out system) || system == null)
            {
                Logging.LogError("{0}: Unknown Particle System: {1} for animation on {2}", Logging.GetLogPrefix(this), systemName, gameObject.name);
                return;
            }

            system.Pause();
        }
    }

    public void ClearParticles(string systemName)
    {
        ParticleSystemWrapper systemWrapper;
        if (wrappedParticleSystemMap.TryGetValue(systemName, out systemWrapper) && systemWrapper != null)
        {
            systemWrapper.Clear(true);
        }
        else
        {
            ParticleSystem system;
            if (!particleSystemMap.TryGetValue(systemName, out system) || system == null)
            {
                Logging.LogError("{0}: Unknown Particle System: {1} for animation on {2}", Logging.GetLogPrefix(this), systemName, gameObject.name);
                return;
            }

            system.Clear();
        }
    }

    public void StopParticles(string systemName)
    {
        ParticleSystemWrapper systemWrapper;
        if (wrappedParticleSystemMap.TryGetValue(systemName, out systemWrapper) && systemWrapper != null)
        {
            if (destroyOnDisable)
            {
                // Destroys only the wrapper component, not its GameObject. The entry is removed at
                // once so the name no longer resolves to the destroyed component.
                GameObject.Destroy(systemWrapper);
                wrappedParticleSystemMap.Remove(systemName);
            }
            else
            {
                systemWrapper.Stop(true);
            }
        }
        else
        {
            ParticleSystem system;
            if (!particleSystemMap.TryGetValue(systemName, out system) || system == null)
            {
                Logging.LogError("{0}: Unknown Particle System: {1} for animation on {2}", Logging.GetLogPrefix(this), systemName, gameObject.name);
                return;
            }

            if (destroyOnDisable)
            {
                GameObject.Destroy(system);
                particleSystemMap.Remove(systemName);
            }
            else
            {
                system.Stop();
            }
        }
    }

    // Actually emit a predefined number of particles.
    public void EmitParticles(AnimationEvent animEvent)
    {
        ParticleSystemWrapper systemWrapper;
        // The event's string parameter names the system and its int parameter gives the count, so
        // "Sparks" with 20 emits 20 particles from the system on the GameObject named Sparks.
        if (wrappedParticleSystemMap.TryGetValue(animEvent.stringParameter, out systemWrapper) && systemWrapper != null)
        {
            systemWrapper.Emit(animEvent.intParameter);
        }
        else
        {
            ParticleSystem system;
            if (!particleSystemMap.TryGetValue(animEvent.stringParameter, out system) || system == null)
            {
                Logging.LogError("{0}: Unknown Particle System: {1} for animation on {2}", Logging.GetLogPrefix(this), animEvent.stringParameter, gameObject.name);
                return;
            }

            system.Emit(animEvent.intParameter);
        }
    }

    #endregion
}
