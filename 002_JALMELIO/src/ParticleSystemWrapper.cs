/*
 * Wraps the ParticleSystem on the same object so that control calls also raise matching C# events.
 * Play, Pause, Stop, Clear and Simulate forward to the system and then raise their event on this
 * wrapper. When withChildren is true they also raise it on every wrapper found below this one,
 * while Emit raises only here. LateUpdate reports particle births and deaths in the mode chosen by
 * emissionDetectionType. Collision messages are forwarded once a handler subscribes to
 * ParticleCollision, and SpawnAndPlay instantiates a prefab, plays it and schedules its
 * destruction.
 */
using UnityEngine;
using System;
using JALMELIO.Extension;

[RequireComponent(typeof(ParticleSystem))]
public class ParticleSystemWrapper : MonoBehaviour
{
    /// <summary>
    /// Set in Awake; RequireComponent means the component is present, so later members use it
    /// without null checks.
    /// </summary>
    public ParticleSystem particleSystem { get; private set; }

    /// <summary>
    /// Filled on first use and then kept, so wrappers added below this object afterwards never
    /// receive forwarded events. An empty result is cached as well.
    /// </summary>
    private ParticleSystemWrapper[] childWrappers;

    /// <summary>
    /// Every event here is raised with a ParticleSystem as sender rather than the wrapper;
    /// forwarded events carry each child wrapper's own system.
    /// </summary>
    public event EventHandler<ClearedEventArgs> Cleared;
    public class ClearedEventArgs : EventArgs
    {
        public bool withChildren;
        public ClearedEventArgs(bool withChildren)
        {
            this.withChildren = withChildren;
        }
    }

    public event EventHandler<EmittedEventArgs> Emitted;
    public class EmittedEventArgs : EventArgs
    {
        public int count;
        public EmittedEventArgs(int count)
        {
            this.count = count;
        }
    }

    public event EventHandler<PausedEventArgs> Paused;
    public class PausedEventArgs : EventArgs
    {
        public bool withChildren;
        public PausedEventArgs(bool withChildren)
        {
            this.withChildren = withChildren;
        }
    }

    public event EventHandler<PlayedEventArgs> Played;
    public class PlayedEventArgs : EventArgs
    {
        public bool withChildren;
        public PlayedEventArgs(bool withChildren)
        {
            this.withChildren = withChildren;
        }
    }

    public event EventHandler<SimulatedEventArgs> Simulated;
    public class SimulatedEventArgs : EventArgs
    {
        public float t;
        public bool withChildren;
        public bool restart;
        public bool fixedTimeStep;
        public SimulatedEventArgs(float t, bool withChildren, bool restart, bool fixedTimeStep)
        {
            this.t = t;
            this.withChildren = withChildren;
            this.restart = restart;
            this.fixedTimeStep = fixedTimeStep;
        }
    }

    public event EventHandler<StoppedEventArgs> Stopped;
    public class StoppedEventArgs : EventArgs
    {
        public bool withChildren;
        public StoppedEventArgs(bool withChildren)
        {
            this.withChildren = withChildren;
        }
    }

    /// <summary>
    /// OnEnable sets this again, so the first LateUpdate after each enable reports the automatic
    /// start of a playOnAwake system, which does not pass through Play.
    /// </summary>
    private bool isFirst = true;

    #region Unity Functions

    private void Awake()
    {
        particleSystem = GetComponent<ParticleSystem>();
    }

    void LateUpdate()
    {
        if (isFirst)
        {
            if (particleSystem.playOnAwake)
            {
                NotifyPlayObservers(true);
            }

            isFirst = false;
        }

        // Detection runs only while the object is active and the system or a child system is still
        // alive, so the counters stop updating once it dies out.
        if (particleSystem.gameObject.activeSelf && IsAlive(true))
        {
            UpdateEmissionDetection();
        }
    }

    void OnEnable()
    {
        isFirst = true;
    }

    void OnDisable()
    {
        // Raises Stopped for the whole hierarchy to pair with the Played raised after enable; the
        // system itself is not stopped here.
        if (particleSystem.playOnAwake)
        {
            NotifyStopObservers(true);
        }
    }

    #endregion

    #region ParticleSystem Functions
    // Non-inherited ParticleSystem functions...

    private ParticleSystemWrapper[] GetChildWrappers()
    {
        // GetComponentsInChildren includes this object's own wrapper, so it is left out of the list.
        if (childWrappers == null)
        {
            childWrappers = Array.FindAll(GetComponentsInChildren<ParticleSystemWrapper>(), w => w != this);
        }

        return childWrappers;
    }

    public void Clear(bool withChildren = true)
    {
        particleSystem.Clear(withChildren);

        NotifyObservers(
            (ParticleSystemWrapper wrapper,
            ClearedEventArgs eventArgs) => 
            {
                if (wrapper.Cleared != null)
                {
                    wrapper.Cleared(wrapper.particleSystem, eventArgs);
                }
            },
            new ClearedEventArgs(withChildren),
            withChildren
            );
    }

    public void Emit(int count)
    {
        particleSystem.Emit(count);

        // Children are not notified of an Emit, and EmittedEventArgs carries the requested count.
        NotifyObservers(
            (ParticleSystemWrapper wrapper,
            EmittedEventArgs eventArgs) =>
            {
                if (wrapper.Emitted != null)
                {
                    wrapper.Emitted(wrapper.particleSystem, eventArgs);
                }
            },
            new EmittedEventArgs(count),
            false
            );
    }

    public bool IsAlive(bool withChildren = true)
    {
        return particleSystem.IsAlive(withChildren);
    }

    /// <summary>
    /// The withChildren flag is passed to both the ParticleSystem.Pause call and the observers.
    /// </summary>
    public void Pause(bool withChildren = true)
    {
        particleSystem.Pause(withChildren);

        NotifyObservers(
            (ParticleSystemWrapper wrapper,
            PausedEventArgs eventArgs) =>
            {
                if (wrapper.Paused != null)
                {
                    wrapper.Paused(wrapper.particleSystem, eventArgs);
                }
            },
            new PausedEventArgs(withChildren),
            withChildren
            );
    }

    public void Play(bool withChildren = true)
    {
        particleSystem.Play(withChildren);

        NotifyPlayObservers(withChildren);
    }

    private void NotifyPlayObservers(bool withChildren)
    {
        NotifyObservers(
            (ParticleSystemWrapper wrapper,
            PlayedEventArgs eventArgs) =>
            {
                if (wrapper.Played != null)
                {
                    wrapper.Played(wrapper.particleSystem, eventArgs);
                }
            },
            new PlayedEventArgs(withChildren),
            withChildren
            );
    }

    public void Simulate(float t, bool withChildren = true, bool restart = true, bool fixedTimeStep = true)
    {
        particleSystem.Simulate(t, withChildren, restart, fixedTimeStep);

        NotifyObservers(
            (ParticleSystemWrapper wrapper,
            SimulatedEventArgs eventArgs) =>
            {
                if (wrapper.Simulated != null)
                {
                    wrapper.Simulated(wrapper.particleSystem, eventArgs);
                }
            },
            new SimulatedEventArgs(t, withChildren, restart, fixedTimeStep),
            withChildren
            );
    }

    public void Stop(bool withChildren = true)
    {
        particleSystem.Stop(withChildren);

        NotifyStopObservers(withChildren);
    }

    private void NotifyStopObservers(bool withChildren)
    {
        NotifyObservers(
            (ParticleSystemWrapper wrapper,
            StoppedEventArgs eventArgs) =>
            {
                if (wrapper.Stopped != null)
                {
                    wrapper.Stopped(wrapper.particleSystem, eventArgs);
                }
            },
            new StoppedEventArgs(withChildren),
            withChildren
            );
    }

    /// <summary>
    /// Notifies the observers.
    /// </summary>
    /// <param name="exec">Exec.</param>
    /// <param name="withChildren">If set to <c>true</c> with children.</param>
    private void NotifyObservers<TEventArgsType>(Action<ParticleSystemWrapper, TEventArgsType> exec, TEventArgsType args, bool withChildren)
    {
        // The same args instance goes to this wrapper and every child, so a handler that changes
        // it affects handlers run after it. Each exec call checks its own wrapper's event for
        // subscribers.
        exec(this, args);

        if (withChildren)
        {
            foreach (ParticleSystemWrapper childWrapper in GetChildWrappers())
            {
                exec(childWrapper, args);
            }
        }
    }

    #endregion

    #region Detection

    public enum EmissionDetectionType
    {
        NONE = 0,
        SIMULATE_RATE,
        PARTICLE_COUNT
    }
    public EmissionDetectionType emissionDetectionType;

    public void UpdateEmissionDetection()
    {
        if (emissionDetectionType == EmissionDetectionType.PARTICLE_COUNT)
        {
            UpdateParticleCountEmissionEvents();
        }
        else if (emissionDetectionType == EmissionDetectionType.SIMULATE_RATE)
        {
            UpdateSimulateEmissionRateEvents();
        }
    }

    #region Birth/Death Events (Emissions)

    public class ParticleEventArgs : EventArgs
    {
        public int count;

        public ParticleEventArgs(int count)
        {
            this.count = count;
        }
    }

    public event EventHandler<ParticleEventArgs> ParticleBirth;
    public event EventHandler<ParticleEventArgs> ParticleDeath;

    private float nextEmissionTime;
    private float emissionInterval;

    public void UpdateSimulateEmissionRateEvents()
    {
        // A stopped system, disabled emission or non-time-based emission resets the schedule, so
        // the interval is recomputed from the current rate the next time it applies.
        if (!particleSystem.isPlaying || !particleSystem.emission.enabled || particleSystem.emission.type != ParticleSystemEmissionType.Time)
        {
            nextEmissionTime = 0;
            emissionInterval = 0;
            return;
        }

        // This estimates births from the rate instead of counting particles. At most one
        // ParticleBirth with count 1 is raised per frame, however many intervals elapsed, and
        // ParticleDeath is never raised in this mode.
        if (nextEmissionTime < Time.time || nextEmissionTime == 0)
        {
            if (ParticleBirth != null)
            {
                ParticleBirth(particleSystem, new ParticleEventArgs(1));
            }

            if (emissionInterval == 0)
            {
                // Computed once per schedule: a rate of 4 gives 0.25 s. A rate of 0 gives an
                // infinite interval, after which nextEmissionTime becomes infinity and no more
                // events fire until a reset.
                emissionInterval = 1 / particleSystem.emission.rate.constant;
            }

            // Starting from 0 at Time.time 10.1 with a 0.25 s interval, this steps through 0.25,
            // 0.5 and on up to 10.25, the first slot after now.
            while (nextEmissionTime < Time.time)
            {
                nextEmissionTime += emissionInterval;
            }
        }

    }

    private int lastParticleCount;
    public void UpdateParticleCountEmissionEvents()
    {
        // Only the net change since the last check is seen: 10 particles before and 13 now raises
        // a birth of 3, while equal births and deaths in one frame raise nothing. The count starts
        // at 0, so the first check reports any existing particles as births.
        int currentParticleCount = particleSystem.particleCount;

        if (currentParticleCount > lastParticleCount)
        {
            // birthed
            if (ParticleBirth != null)
            {
                ParticleBirth(particleSystem, new ParticleEventArgs(currentParticleCount - lastParticleCount));
            }
        }
        else if (currentParticleCount < lastParticleCount)
        {
            // died
            if (ParticleDeath != null)
            {
                ParticleDeath(particleSystem, new ParticleEventArgs(lastParticleCount - currentParticleCount));
            }
        }

        lastParticleCount = currentParticleCount;
    }

    #endregion


    #region Collision Events

    public class ParticleCollisionEventArgs : EventArgs
    {
        public GameObject collidedObject;

        public ParticleCollisionEventArgs(GameObject collidedObject)
        {
            this.collidedObject = collidedObject;
        }
    }

    private event EventHandler<ParticleCollisionEventArgs> _ParticleCollision;
    public event EventHandler<ParticleCollisionEventArgs> ParticleCollision
    {
        add
        {
            _ParticleCollision += value;

            // Subscribing turns on collision messages when the collision module is enabled, so
            // Unity calls OnParticleCollision. If the module is disabled at that moment, messages
            // are not turned on here.
            var collision = particleSystem.collision;

            if (collision.enabled)
            {
                collision.sendCollisionMessages = true;
            }
        }
        remove
        {
            // Unsubscribing leaves sendCollisionMessages on, even when no handlers remain.
            _ParticleCollision -= value;
        }
    }

    /// <summary>
    /// Called by Unity for collision messages; the sender is this wrapper's system and the args
    /// hold the object that was hit.
    /// </summary>
    private void OnParticleCollision(GameObject collidedObject)
    {
        if (_ParticleCollision != null)
        {
            _ParticleCollision(particleSystem, new ParticleCollisionEventArgs(collidedObject));
        }
    }

    #endregion

    #endregion

    #region Static Functions

    /// <summary>
    /// The instance is parented, reset with SetToIndentity, optionally given target's mesh as
    /// emission shape, played, and destroyed after the system's duration plus killDelay. Without a
    /// ParticleSystem the instance is destroyed at once.
    /// </summary>
    public static void SpawnAndPlay(GameObject particleSystemPrefab, Transform parent, Renderer target = null, float killDelay = 0f)
    {
        var spawnedPrefab = Instantiate(particleSystemPrefab);
        var particleSystem = spawnedPrefab.GetComponent<ParticleSystem>();
        var wrapper = spawnedPrefab.GetComponent<ParticleSystemWrapper>();

        if (particleSystem != null)
        {
            spawnedPrefab.transform.SetParent(parent);
            spawnedPrefab.transform.SetToIndentity();

            if (target != null)
            {
                ParticleSystem.ShapeModule shape = particleSystem.shape;

                if (shape.shapeType == ParticleSystemShapeType.MeshRenderer)
                {
                    // The as-casts yield null when target is the other renderer kind, so null is
                    // assigned to the shape's mesh reference.
                    shape.meshRenderer = target as MeshRenderer;
                }
                else if (shape.shapeType == ParticleSystemShapeType.SkinnedMeshRenderer)
                {
                    shape.skinnedMeshRenderer = target as SkinnedMeshRenderer;
                }
            }

            // The delay is clamped at zero: duration 2 with killDelay -3 gives 0, so the instance
            // is destroyed without waiting for the effect to finish.
            GameObject.Destroy(spawnedPrefab, Mathf.Max(particleSystem.duration + killDelay, 0));

            if (wrapper != null)
            {
                // Playing through the wrapper raises Played for it and its child wrappers; a bare
                // system plays without events.
                wrapper.Play();
            }
            else
            {
                particleSystem.Play();
            }
        }
        else
        {
            Destroy(spawnedPrefab);
        }

    }

    #endregion
}
