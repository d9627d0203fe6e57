// Stand-in for UnityEngine.ParticleSystem and the modules the game touches (main, emission):
// no particles are simulated; the system keeps its settings and a play clock, and answers
// isPlaying / isEmitting / IsAlive from it (emitting for duration unless looping, alive until the
// last particle's start lifetime has passed), on the scaled clock times simulationSpeed.
using System;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }

    public sealed partial class ParticleSystem : Component
    {
        [Serializable]
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax;
            public MinMaxCurve(float constant) { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; }
            public float constant { get => constantMax; set => constantMin = constantMax = value; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        [Serializable]
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color colorMin, colorMax;
            public MinMaxGradient(Color color) { mode = ParticleSystemGradientMode.Color; colorMin = colorMax = color; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        /// <summary>A view on the system's main settings (writes go to the system, as in Unity).</summary>
        public struct MainModule
        {
            readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }
            public MinMaxCurve startLifetime { get => ps.m_StartLifetime; set => ps.m_StartLifetime = value; }
            public MinMaxGradient startColor { get => ps.m_StartColor; set => ps.m_StartColor = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => ps.m_SimulationSpace; set => ps.m_SimulationSpace = value; }
        }

        /// <summary>A view on the system's emission settings.</summary>
        public struct EmissionModule
        {
            readonly ParticleSystem ps;
            internal EmissionModule(ParticleSystem ps) { this.ps = ps; }
            public MinMaxCurve rateOverTime { get => ps.m_RateOverTime; set => ps.m_RateOverTime = value; }
        }

        [SerializeField] float m_Duration = 5f;
        [SerializeField] bool m_Loop = true;
        [SerializeField] bool m_PlayOnAwake = true;
        [SerializeField] float m_SimulationSpeed = 1f;
        [SerializeField] MinMaxCurve m_StartLifetime = 5f;
        [SerializeField] MinMaxGradient m_StartColor = Color.white;
        [SerializeField] ParticleSystemSimulationSpace m_SimulationSpace;
        [SerializeField] MinMaxCurve m_RateOverTime = 10f;

        // the play clock: emitting from Play until stopped (or until duration unless looping);
        // the last particles live until aliveUntil
        [NonSerialized] bool playing, stoppedEmitting, on;
        [NonSerialized] float elapsed, lastClock, aliveUntil;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);

        void Advance()
        {
            float now = Time.time;
            if (playing) elapsed += (now - lastClock) * m_SimulationSpeed;
            lastClock = now;
            // The last particles' lifetime is taken as startLifetime.constantMax whatever the
            // curve mode; in Unity each particle gets its own lifetime drawn from startLifetime.
            if (playing && !stoppedEmitting && !m_Loop && elapsed >= m_Duration) { stoppedEmitting = true; aliveUntil = m_Duration + m_StartLifetime.constantMax; }
            if (playing && stoppedEmitting && elapsed >= aliveUntil) playing = false;
        }

        public bool isPlaying { get { Advance(); return playing; } }
        public bool isEmitting { get { Advance(); return playing && !stoppedEmitting; } }
        public bool IsAlive() => IsAlive(true);
        public bool IsAlive(bool withChildren)
        {
            Advance();
            // Alive here follows the clock alone: rateOverTime is never read and no particles are
            // counted, so a system emitting at rate zero still reports alive until aliveUntil,
            // whereas in Unity a stopped system is alive only while particles exist.
            if (playing) return true;
            if (withChildren) foreach (var c in Children()) if (c.IsAlive(false)) return true;
            return false;
        }

        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            Advance();
            if (!playing || stoppedEmitting) { playing = true; stoppedEmitting = false; elapsed = 0f; lastClock = Time.time; }
            if (withChildren) foreach (var c in Children()) c.Play(false);
        }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            Advance();
            if (playing)
            {
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) playing = false;
                else if (!stoppedEmitting) { stoppedEmitting = true; aliveUntil = elapsed + m_StartLifetime.constantMax; }
            }
            if (withChildren) foreach (var c in Children()) c.Stop(false, stopBehavior);
        }
        /// <summary>Removes the live particles: a system that was only finishing its particles ends.</summary>
        public void Clear() => Clear(true);
        public void Clear(bool withChildren)
        {
            Advance();
            if (playing && stoppedEmitting) playing = false;
            if (withChildren) foreach (var c in Children()) c.Clear(false);
        }

        ParticleSystem[] Children()
        {
            var list = new System.Collections.Generic.List<ParticleSystem>();
            foreach (Transform ch in transform) list.AddRange(ch.GetComponentsInChildren<ParticleSystem>(true));
            return list.ToArray();
        }

        internal override void OnHierarchyActivate()
        {
            if (on || go == null || !go.activeInHierarchy) return;
            on = true;
            if (m_PlayOnAwake) Play(false);
        }
        internal override void OnHierarchyDeactivate()
        {
            if (!on) return;
            on = false;
            playing = false;
        }
    }
}
