// Stand-in for the Unity engine: UnityEngine.ParticleSystem and its modules (structs that write through to the system);
// it keeps its settings and play state and counts emitted particles, drawing nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemShapeType
    {
        Sphere = 0,
        Hemisphere = 2,
        Cone = 4,
        Box = 5,
        Mesh = 6,
        Circle = 10,
        SingleSidedEdge = 12,
        MeshRenderer = 13,
        SkinnedMeshRenderer = 14,
        Rectangle = 18
    }

    public enum ParticleSystemEmissionType
    {
        Time = 0,
        Distance = 1
    }

    // As in the engine, a particle system always comes with its renderer.
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        private bool m_Playing;
        private bool m_Paused;
        private bool m_PlayStateSet;
        private readonly List<KeyValuePair<float, int>> m_Particles = new List<KeyValuePair<float, int>>();
        internal float m_Duration = 5f;
        internal bool m_Loop = true;
        internal bool m_PlayOnAwake = true;
        internal float m_StartDelay;
        internal float m_StartLifetime = 5f;
        internal float m_Time;
        internal bool m_EmissionEnabled = true;
        internal ParticleSystemEmissionType m_EmissionType;
        internal MinMaxCurve m_Rate = 10f;
        internal ParticleSystemShapeType m_ShapeType = ParticleSystemShapeType.Cone;
        internal MeshRenderer m_ShapeMeshRenderer;
        internal SkinnedMeshRenderer m_ShapeSkinnedMeshRenderer;
        internal bool m_CollisionEnabled;
        internal bool m_SendCollisionMessages;

        [Serializable]
        public struct MinMaxCurve
        {
            /// <summary>
            /// Only a constant is kept, unlike Unity's MinMaxCurve, which also holds a mode, a
            /// minimum constant and curves.
            /// </summary>
            private float m_ConstantMax;

            public MinMaxCurve(float constant)
            {
                m_ConstantMax = constant;
            }

            public float constant { get { return m_ConstantMax; } set { m_ConstantMax = value; } }

            public static implicit operator MinMaxCurve(float constant)
            {
                return new MinMaxCurve(constant);
            }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem m_System;

            internal EmissionModule(ParticleSystem system)
            {
                m_System = system;
            }

            public bool enabled { get { return m_System.m_EmissionEnabled; } set { m_System.m_EmissionEnabled = value; } }
            public ParticleSystemEmissionType type { get { return m_System.m_EmissionType; } set { m_System.m_EmissionType = value; } }
            public MinMaxCurve rate { get { return m_System.m_Rate; } set { m_System.m_Rate = value; } }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem m_System;

            internal ShapeModule(ParticleSystem system)
            {
                m_System = system;
            }

            public ParticleSystemShapeType shapeType { get { return m_System.m_ShapeType; } set { m_System.m_ShapeType = value; } }
            public MeshRenderer meshRenderer { get { return m_System.m_ShapeMeshRenderer; } set { m_System.m_ShapeMeshRenderer = value; } }
            public SkinnedMeshRenderer skinnedMeshRenderer { get { return m_System.m_ShapeSkinnedMeshRenderer; } set { m_System.m_ShapeSkinnedMeshRenderer = value; } }
        }

        public struct CollisionModule
        {
            private readonly ParticleSystem m_System;

            internal CollisionModule(ParticleSystem system)
            {
                m_System = system;
            }

            public bool enabled { get { return m_System.m_CollisionEnabled; } set { m_System.m_CollisionEnabled = value; } }
            public bool sendCollisionMessages { get { return m_System.m_SendCollisionMessages; } set { m_System.m_SendCollisionMessages = value; } }
        }

        public EmissionModule emission
        {
            get { return new EmissionModule(this); }
        }

        public ShapeModule shape
        {
            get { return new ShapeModule(this); }
        }

        public CollisionModule collision
        {
            get { return new CollisionModule(this); }
        }

        public float duration
        {
            get { return m_Duration; }
        }

        public bool loop
        {
            get { return m_Loop; }
            set { m_Loop = value; }
        }

        public bool playOnAwake
        {
            get { return m_PlayOnAwake; }
            set { m_PlayOnAwake = value; }
        }

        public float startDelay
        {
            get { return m_StartDelay; }
            set { m_StartDelay = value; }
        }

        public float startLifetime
        {
            get { return m_StartLifetime; }
            set { m_StartLifetime = value; }
        }

        public float time
        {
            // Time changes here only through this setter, Stop and Simulate, unlike Unity, which
            // advances it every frame while the system plays.
            get { return m_Time; }
            set { m_Time = value; }
        }

        /// <summary>Playing once Play was called, or (play on awake) while its object is active, until Stop or Pause.</summary>
        public bool isPlaying
        {
            get
            {
                if (m_PlayStateSet)
                {
                    // Neither duration nor loop ever ends play in this stub, so a non-looping
                    // system stays playing, unlike Unity, where it finishes once its duration has
                    // passed and its particles have died.
                    return m_Playing;
                }
                return m_PlayOnAwake && gameObject != null && gameObject.activeInHierarchy;
            }
        }

        /// <summary>The emitted particles still within their lifetime.</summary>
        public int particleCount
        {
            get
            {
                // Only Emit adds particles in this stub, unlike Unity, which also emits at the
                // emission rate while playing, so here a system that only plays keeps a count of
                // 0.
                m_Particles.RemoveAll(p => p.Key <= Time.time);
                int count = 0;
                foreach (KeyValuePair<float, int> batch in m_Particles)
                {
                    count += batch.Value;
                }
                return count;
            }
        }

        private IEnumerable<ParticleSystem> Systems(bool withChildren)
        {
            if (!withChildren)
            {
                yield return this;
                yield break;
            }
            foreach (ParticleSystem system in GetComponentsInChildren<ParticleSystem>(true))
            {
                yield return system;
            }
        }

        public void Play()
        {
            Play(true);
        }

        public void Play(bool withChildren)
        {
            foreach (ParticleSystem system in Systems(withChildren))
            {
                system.m_PlayStateSet = true;
                system.m_Playing = true;
                system.m_Paused = false;
            }
        }

        public void Pause()
        {
            Pause(true);
        }

        public void Pause(bool withChildren)
        {
            foreach (ParticleSystem system in Systems(withChildren))
            {
                system.m_PlayStateSet = true;
                system.m_Paused = system.isPlaying;
                system.m_Playing = false;
            }
        }

        public void Stop()
        {
            Stop(true);
        }

        public void Stop(bool withChildren)
        {
            foreach (ParticleSystem system in Systems(withChildren))
            {
                system.m_PlayStateSet = true;
                system.m_Playing = false;
                system.m_Paused = false;
                system.m_Time = 0f;
            }
        }

        public void Clear()
        {
            Clear(true);
        }

        public void Clear(bool withChildren)
        {
            foreach (ParticleSystem system in Systems(withChildren))
            {
                system.m_Particles.Clear();
            }
        }

        public void Emit(int count)
        {
            if (count > 0)
            {
                m_Particles.Add(new KeyValuePair<float, int>(Time.time + m_StartLifetime, count));
            }
        }

        public bool IsAlive(bool withChildren)
        {
            foreach (ParticleSystem system in Systems(withChildren))
            {
                if (system.isPlaying || system.particleCount > 0)
                {
                    return true;
                }
            }
            return false;
        }

        public void Simulate(float t, bool withChildren, bool restart, bool fixedTimeStep)
        {
            foreach (ParticleSystem system in Systems(withChildren))
            {
                system.m_PlayStateSet = true;
                system.m_Playing = false;
                system.m_Paused = true;
                // Only the time and the paused state change here, unlike Unity, which also runs
                // the simulation and emits particles over t.
                system.m_Time = restart ? t : system.m_Time + t;
            }
        }
    }
}
