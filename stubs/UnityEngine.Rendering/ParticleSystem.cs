// Stand-in for the Unity engine (UnityEngine): ParticleSystem. No particles are drawn; the system keeps its
// settings (the modules are views onto them, as in Unity) and follows its timeline on Time.time: it emits
// from Play for main.duration (or until Stop when looping), and a particle lives main.startLifetime, so
// isPlaying, IsAlive and particleCount answer as the real system would for constant rates.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear,
        StopEmitting
    }

    public class ParticleSystem : Component
    {
        // Settings (what the modules read and write).
        [SerializeField] float m_Duration = 5f;
        [SerializeField] bool m_Loop = true;
        [SerializeField] bool m_PlayOnAwake = true;
        [SerializeField] MinMaxCurve m_StartLifetime = 5f;
        [SerializeField] MinMaxGradient m_StartColor = Color.white;
        [SerializeField] int m_MaxParticles = 1000;
        [SerializeField] bool m_EmissionEnabled = true;
        [SerializeField] MinMaxCurve m_RateOverTime = 10f;
        /// <summary>
        /// Only stored and read back: this stub has no emission by distance, so the multiplier
        /// changes no particle count, whereas in Unity it scales the particles a moving system
        /// emits.
        /// </summary>
        [SerializeField] float m_RateOverDistanceMultiplier = 1f;
        [SerializeField] List<Burst> m_Bursts = new List<Burst>();
        [SerializeField] Vector3 m_ShapeScale = Vector3.one;
        [SerializeField] Vector3 m_ShapePosition;
        [SerializeField] float m_ShapeRadius = 1f;

        // Timeline of the current run.
        bool m_Playing;
        bool m_Started;
        bool m_Woken;
        float m_PlayTime;
        float m_StopTime = float.PositiveInfinity;
        float m_ClearTime = float.NegativeInfinity;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);

        float EmitEnd => Mathf.Min(m_StopTime, m_Loop ? float.PositiveInfinity : m_PlayTime + m_Duration);

        bool SelfEmitting
        {
            get
            {
                WakeUp();
                return m_Playing && Time.time < EmitEnd;
            }
        }

        // Particles still alive: those emitted within the last startLifetime seconds and after the last Clear.
        public int particleCount
        {
            get
            {
                WakeUp();
                if (!m_Started) return 0;
                float now = Time.time;
                float lifetime = m_StartLifetime.constantMax;
                // Counting begins at the last Play, so particles from an earlier run drop out as
                // soon as the system is played again, where in Unity they live out their lifetime;
                // with a lifetime range, constantMax is used for every particle.
                float from = Mathf.Max(Mathf.Max(m_PlayTime, m_ClearTime), now - lifetime);
                float to = Mathf.Min(EmitEnd, now);
                float count = 0f;
                // Settings are read at each call, so disabling emission or changing the rate or
                // lifetime mid-run recounts the whole run, including particles already out; in
                // Unity such changes touch only particles emitted afterwards.
                if (m_EmissionEnabled)
                {
                    if (to > from) count += m_RateOverTime.constantMax * (to - from);
                    foreach (Burst burst in m_Bursts)
                    {
                        // Each burst counts once per run, at its time after Play, while a looping
                        // Unity system fires its bursts again in every cycle of the duration.
                        float at = m_PlayTime + burst.time;
                        if (at >= from && at <= now && at <= EmitEnd) count += burst.count.constantMax;
                    }
                }
                return Mathf.Min(m_MaxParticles, Mathf.FloorToInt(count));
            }
        }

        public bool isPlaying
        {
            get
            {
                WakeUp();
                return m_Playing && (SelfEmitting || particleCount > 0);
            }
        }

        public void Play() => Play(true);

        public void Play(bool withChildren)
        {
            foreach (ParticleSystem ps in Targets(withChildren)) ps.PlaySelf();
        }

        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);

        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem ps in Targets(withChildren)) ps.StopSelf(stopBehavior);
        }

        public void Clear() => Clear(true);

        public void Clear(bool withChildren)
        {
            foreach (ParticleSystem ps in Targets(withChildren)) ps.m_ClearTime = Time.time;
        }

        public bool IsAlive() => IsAlive(true);

        public bool IsAlive(bool withChildren)
        {
            foreach (ParticleSystem ps in Targets(withChildren))
            {
                if (ps.SelfEmitting || ps.particleCount > 0) return true;
            }
            return false;
        }

        IEnumerable<ParticleSystem> Targets(bool withChildren)
        {
            if (!withChildren || gameObject == null) return new[] { this };
            return GetComponentsInChildren<ParticleSystem>(true);
        }

        void PlaySelf()
        {
            // Playing a system that is already emitting carries on; otherwise a new run starts.
            if (m_Woken && m_Playing && Time.time < EmitEnd) return;
            m_Woken = true;
            m_Playing = true;
            m_Started = true;
            m_PlayTime = Time.time;
            m_StopTime = float.PositiveInfinity;
        }

        void StopSelf(ParticleSystemStopBehavior stopBehavior)
        {
            // A stop before the system has started keeps it from starting on awake.
            m_Woken = true;
            if (!m_Started) return;
            m_StopTime = Mathf.Min(m_StopTime, Time.time);
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) m_ClearTime = Time.time;
            m_Playing = false;
        }

        // Unity starts a system with playOnAwake as its object becomes active; here it starts when it is
        // first asked about, which for the game's scripts is within the frame it became active.
        void WakeUp()
        {
            if (m_Woken) return;
            if (m_PlayOnAwake && gameObject != null && gameObject.activeInHierarchy) PlaySelf();
        }

        public struct MainModule
        {
            readonly ParticleSystem m_System;

            internal MainModule(ParticleSystem system) => m_System = system;

            /// <summary>
            /// Unity refuses a new duration while the system is playing; here it is taken at once
            /// and, through EmitEnd, moves the end of emission of the current run.
            /// </summary>
            public float duration { get => m_System.m_Duration; set => m_System.m_Duration = value; }
            public bool loop { get => m_System.m_Loop; set => m_System.m_Loop = value; }
            public bool playOnAwake { get => m_System.m_PlayOnAwake; set => m_System.m_PlayOnAwake = value; }
            public MinMaxCurve startLifetime { get => m_System.m_StartLifetime; set => m_System.m_StartLifetime = value; }
            public MinMaxGradient startColor { get => m_System.m_StartColor; set => m_System.m_StartColor = value; }
            public int maxParticles { get => m_System.m_MaxParticles; set => m_System.m_MaxParticles = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem m_System;

            internal EmissionModule(ParticleSystem system) => m_System = system;

            public bool enabled { get => m_System.m_EmissionEnabled; set => m_System.m_EmissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => m_System.m_RateOverTime; set => m_System.m_RateOverTime = value; }
            public float rateOverDistanceMultiplier { get => m_System.m_RateOverDistanceMultiplier; set => m_System.m_RateOverDistanceMultiplier = value; }
            public int burstCount => m_System.m_Bursts.Count;

            public Burst GetBurst(int index) => m_System.m_Bursts[index];
            public void SetBurst(int index, Burst burst) => m_System.m_Bursts[index] = burst;
            public void SetBursts(Burst[] bursts) => m_System.m_Bursts = new List<Burst>(bursts);
        }

        public struct ShapeModule
        {
            readonly ParticleSystem m_System;

            internal ShapeModule(ParticleSystem system) => m_System = system;

            public Vector3 scale { get => m_System.m_ShapeScale; set => m_System.m_ShapeScale = value; }
            public Vector3 position { get => m_System.m_ShapePosition; set => m_System.m_ShapePosition = value; }
            public float radius { get => m_System.m_ShapeRadius; set => m_System.m_ShapeRadius = value; }
        }

        public struct Burst
        {
            public float time;
            public MinMaxCurve count;

            public Burst(float time, short count)
            {
                this.time = time;
                this.count = count;
            }

            public Burst(float time, MinMaxCurve count)
            {
                this.time = time;
                this.count = count;
            }
        }

        public struct MinMaxCurve
        {
            public float constantMin;
            public float constantMax;

            public MinMaxCurve(float constant)
            {
                constantMin = constant;
                constantMax = constant;
            }

            public MinMaxCurve(float min, float max)
            {
                constantMin = min;
                constantMax = max;
            }

            public float constant
            {
                get => constantMax;
                set
                {
                    constantMin = value;
                    constantMax = value;
                }
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color colorMin;
            public Color colorMax;

            public MinMaxGradient(Color color)
            {
                colorMin = color;
                colorMax = color;
            }

            public MinMaxGradient(Color min, Color max)
            {
                colorMin = min;
                colorMax = max;
            }

            public Color color
            {
                get => colorMax;
                set
                {
                    colorMin = value;
                    colorMax = value;
                }
            }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }
    }
}
