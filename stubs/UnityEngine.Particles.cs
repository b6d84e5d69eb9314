// Stand-in for Unity's particle system module: ParticleSystem with its modules (structs that write
// through to the system, as in Unity), MinMaxCurve, MinMaxGradient, Burst, EmitParams, the
// ParticleSystemRenderer and the enums. A plain stand-in written for this project: nothing is
// simulated or drawn; the system keeps its settings and a count of living particles (each dies
// after its start lifetime).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemShapeType
    {
        Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, ConeVolume = 7, Circle = 10, SingleSidedEdge = 12,
        MeshRenderer = 13, SkinnedMeshRenderer = 14, BoxShell = 15, BoxEdge = 16, Donut = 17, Rectangle = 18, Sprite = 19, SpriteRenderer = 20
    }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemSortMode { None = 0, Distance = 1, OldestInFront = 2, YoungestInFront = 3, Depth = 4 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        // Settings of each module, kept on the system (copied by Instantiate).
        [Serializable]
        internal sealed class MainData
        {
            public float duration = 5f;
            public bool loop = true, playOnAwake = true;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation = 0f, gravityModifier = 0f;
            public MinMaxGradient startColor = Color.white;
            public ParticleSystemSimulationSpace simulationSpace;
            public int maxParticles = 1000;
        }

        [Serializable]
        internal sealed class EmissionData
        {
            public bool enabled = true;
            public MinMaxCurve rateOverTime = 10f;
        }

        [Serializable]
        internal sealed class ShapeData
        {
            public bool enabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float radius = 1f;
            public Vector3 rotation;
        }

        [Serializable]
        internal sealed class LimitVelocityData
        {
            public bool enabled;
            public MinMaxCurve limit = 1f, drag = 0f;
            public float dampen = 1f;
            public bool multiplyDragByParticleSize = true, multiplyDragByParticleVelocity = true;
        }

        [Serializable]
        internal sealed class SizeData
        {
            public bool enabled;
            public MinMaxCurve size = 1f;
        }

        [Serializable]
        internal sealed class ColorData
        {
            public bool enabled;
            public MinMaxGradient color = Color.white;
        }

        internal MainData m_Main = new MainData();
        internal EmissionData m_Emission = new EmissionData();
        internal ShapeData m_Shape = new ShapeData();
        internal LimitVelocityData m_LimitVelocity = new LimitVelocityData();
        internal SizeData m_Size = new SizeData();
        internal ColorData m_Color = new ColorData();

        // Runtime state: not copied by Instantiate.
        struct Live { public float birth, life; }
        readonly List<Live> particles = new List<Live>();
        /// <summary>
        /// A seed of 1 gives every system the same sequence of random start lifetimes, whereas
        /// Unity seeds each system differently by default.
        /// </summary>
        readonly System.Random random = new System.Random(1);
        [NonSerialized] bool playing, paused;
        [NonSerialized] float playStart, pausedAt, advance;

        public MainModule main { get { return new MainModule(this); } }
        public EmissionModule emission { get { return new EmissionModule(this); } }
        public ShapeModule shape { get { return new ShapeModule(this); } }
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime { get { return new LimitVelocityOverLifetimeModule(this); } }
        public SizeOverLifetimeModule sizeOverLifetime { get { return new SizeOverLifetimeModule(this); } }
        public ColorOverLifetimeModule colorOverLifetime { get { return new ColorOverLifetimeModule(this); } }

        // The particles' clock: Time.time, held while paused and moved on by Simulate.
        float Now { get { return (paused ? pausedAt : Time.time) + advance; } }

        void Awake()
        {
            if (m_Main.playOnAwake) Play(false);
        }

        void Prune()
        {
            float now = Now;
            particles.RemoveAll(p => now - p.birth >= p.life);
        }

        IEnumerable<ParticleSystem> Systems(bool withChildren)
        {
            if (!withChildren) return new[] { this };
            return GetComponentsInChildren<ParticleSystem>(true);
        }
        /// <summary>
        /// Playing emits nothing in this stub: living particles come only from Emit, whereas Unity
        /// spawns them at the emission rate while playing. Duration and loop are never checked
        /// here, so a system that is not looping stays playing until Stop.
        /// </summary>
        public void Play(bool withChildren)
        {
            foreach (ParticleSystem ps in Systems(withChildren))
            {
                if (ps.paused)
                {
                    ps.advance -= Time.time - ps.pausedAt;
                    ps.paused = false;
                }
                if (!ps.playing) ps.playStart = ps.Now;
                ps.playing = true;
            }
        }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem ps in Systems(withChildren))
            {
                if (ps.paused)
                {
                    ps.advance -= Time.time - ps.pausedAt;
                    ps.paused = false;
                }
                ps.playing = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps.particles.Clear();
            }
        }

        public void Emit(int count)
        {
            for (int i = 0; i < count; i++)
                Add(m_Main.startLifetime.Evaluate(0f, (float)random.NextDouble()));
        }

        /// <summary>
        /// Only startLifetime is read from the overrides in this stub; the other set values change
        /// nothing here, whereas Unity applies each one to the emitted particles.
        /// </summary>
        public void Emit(EmitParams emitParams, int count)
        {
            for (int i = 0; i < count; i++)
                Add(emitParams.m_StartLifetimeSet ? emitParams.m_StartLifetime : m_Main.startLifetime.Evaluate(0f, (float)random.NextDouble()));
        }

        void Add(float life)
        {
            Prune();
            if (particles.Count >= m_Main.maxParticles) return;
            particles.Add(new Live { birth = Now, life = life });
        }

        // ---------------------------------------------------------------- modules

        public struct MainModule
        {
            readonly ParticleSystem m_ParticleSystem;
            internal MainModule(ParticleSystem ps) { m_ParticleSystem = ps; }
            MainData D { get { return m_ParticleSystem.m_Main; } }

            public float duration { get { return D.duration; } set { D.duration = value; } }
            public bool loop { get { return D.loop; } set { D.loop = value; } }
            public bool playOnAwake { get { return D.playOnAwake; } set { D.playOnAwake = value; } }
            public MinMaxCurve startLifetime { get { return D.startLifetime; } set { D.startLifetime = value; } }
            public MinMaxCurve startSpeed { get { return D.startSpeed; } set { D.startSpeed = value; } }
            public MinMaxCurve startSize { get { return D.startSize; } set { D.startSize = value; } }
            public MinMaxCurve startRotation { get { return D.startRotation; } set { D.startRotation = value; } }
            public MinMaxGradient startColor { get { return D.startColor; } set { D.startColor = value; } }
            public MinMaxCurve gravityModifier { get { return D.gravityModifier; } set { D.gravityModifier = value; } }
            public ParticleSystemSimulationSpace simulationSpace { get { return D.simulationSpace; } set { D.simulationSpace = value; } }
            public int maxParticles { get { return D.maxParticles; } set { D.maxParticles = Math.Max(0, value); } }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem m_ParticleSystem;
            internal EmissionModule(ParticleSystem ps) { m_ParticleSystem = ps; }
            EmissionData D { get { return m_ParticleSystem.m_Emission; } }

            public bool enabled { get { return D.enabled; } set { D.enabled = value; } }
            public MinMaxCurve rateOverTime { get { return D.rateOverTime; } set { D.rateOverTime = value; } }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem m_ParticleSystem;
            internal ShapeModule(ParticleSystem ps) { m_ParticleSystem = ps; }
            ShapeData D { get { return m_ParticleSystem.m_Shape; } }

            public bool enabled { get { return D.enabled; } set { D.enabled = value; } }
            public ParticleSystemShapeType shapeType { get { return D.shapeType; } set { D.shapeType = value; } }
            public float radius { get { return D.radius; } set { D.radius = value; } }
            public Vector3 rotation { get { return D.rotation; } set { D.rotation = value; } }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            readonly ParticleSystem m_ParticleSystem;
            internal LimitVelocityOverLifetimeModule(ParticleSystem ps) { m_ParticleSystem = ps; }
            LimitVelocityData D { get { return m_ParticleSystem.m_LimitVelocity; } }

            public bool enabled { get { return D.enabled; } set { D.enabled = value; } }
            public MinMaxCurve limit { get { return D.limit; } set { D.limit = value; } }
            public float dampen { get { return D.dampen; } set { D.dampen = value; } }
            public MinMaxCurve drag { get { return D.drag; } set { D.drag = value; } }
            public bool multiplyDragByParticleSize { get { return D.multiplyDragByParticleSize; } set { D.multiplyDragByParticleSize = value; } }
            public bool multiplyDragByParticleVelocity { get { return D.multiplyDragByParticleVelocity; } set { D.multiplyDragByParticleVelocity = value; } }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem m_ParticleSystem;
            internal SizeOverLifetimeModule(ParticleSystem ps) { m_ParticleSystem = ps; }
            SizeData D { get { return m_ParticleSystem.m_Size; } }

            public bool enabled { get { return D.enabled; } set { D.enabled = value; } }
            public MinMaxCurve size { get { return D.size; } set { D.size = value; } }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem m_ParticleSystem;
            internal ColorOverLifetimeModule(ParticleSystem ps) { m_ParticleSystem = ps; }
            ColorData D { get { return m_ParticleSystem.m_Color; } }

            public bool enabled { get { return D.enabled; } set { D.enabled = value; } }
            public MinMaxGradient color { get { return D.color; } set { D.color = value; } }
        }

        // ---------------------------------------------------------------- value types

        [Serializable]
        public struct MinMaxCurve
        {
            [SerializeField] ParticleSystemCurveMode m_Mode;
            [SerializeField] float m_CurveMultiplier, m_ConstantMin, m_ConstantMax;
            [SerializeField] AnimationCurve m_CurveMin, m_CurveMax;

            public MinMaxCurve(float constant) : this()
            {
                m_Mode = ParticleSystemCurveMode.Constant;
                m_ConstantMax = constant;
            }
            public MinMaxCurve(float min, float max) : this()
            {
                m_Mode = ParticleSystemCurveMode.TwoConstants;
                m_ConstantMin = min;
                m_ConstantMax = max;
            }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this()
            {
                m_Mode = ParticleSystemCurveMode.Curve;
                m_CurveMultiplier = multiplier;
                m_CurveMax = curve;
            }
            public float Evaluate(float time, float lerpFactor)
            {
                switch (m_Mode)
                {
                    case ParticleSystemCurveMode.TwoConstants: return Mathf.Lerp(m_ConstantMin, m_ConstantMax, lerpFactor);
                    case ParticleSystemCurveMode.Curve: return (m_CurveMax != null ? m_CurveMax.Evaluate(time) : 0f) * m_CurveMultiplier;
                    case ParticleSystemCurveMode.TwoCurves:
                        float a = m_CurveMin != null ? m_CurveMin.Evaluate(time) : 0f;
                        float b = m_CurveMax != null ? m_CurveMax.Evaluate(time) : 0f;
                        return Mathf.Lerp(a, b, lerpFactor) * m_CurveMultiplier;
                    default: return m_ConstantMax;
                }
            }

            public static implicit operator MinMaxCurve(float constant) { return new MinMaxCurve(constant); }
        }

        [Serializable]
        public struct MinMaxGradient
        {
            [SerializeField] ParticleSystemGradientMode m_Mode;
            [SerializeField] Gradient m_GradientMax;
            [SerializeField] Color m_ColorMax;

            public MinMaxGradient(Color color) : this()
            {
                m_Mode = ParticleSystemGradientMode.Color;
                m_ColorMax = color;
            }
            public MinMaxGradient(Gradient gradient) : this()
            {
                m_Mode = ParticleSystemGradientMode.Gradient;
                m_GradientMax = gradient;
            }

            public static implicit operator MinMaxGradient(Color color) { return new MinMaxGradient(color); }
            public static implicit operator MinMaxGradient(Gradient gradient) { return new MinMaxGradient(gradient); }
        }

        /// <summary>Per-emit overrides: each property set here replaces the system's start value.</summary>
        public struct EmitParams
        {
            Vector3 m_Position, m_Velocity;
            float m_StartSize, m_Rotation, m_AngularVelocity;
            internal float m_StartLifetime;
            Color32 m_StartColor;
            internal bool m_PositionSet, m_VelocitySet, m_StartSizeSet, m_StartLifetimeSet, m_StartColorSet, m_RotationSet, m_AngularVelocitySet;

            public Vector3 position { get { return m_Position; } set { m_Position = value; m_PositionSet = true; } }
            public Vector3 velocity { get { return m_Velocity; } set { m_Velocity = value; m_VelocitySet = true; } }
            public float startSize { get { return m_StartSize; } set { m_StartSize = value; m_StartSizeSet = true; } }
            public float startLifetime { get { return m_StartLifetime; } set { m_StartLifetime = value; m_StartLifetimeSet = true; } }
            public Color32 startColor { get { return m_StartColor; } set { m_StartColor = value; m_StartColorSet = true; } }
            public float rotation { get { return m_Rotation; } set { m_Rotation = value; m_RotationSet = true; } }
            public float angularVelocity { get { return m_AngularVelocity; } set { m_AngularVelocity = value; m_AngularVelocitySet = true; } }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemSortMode sortMode { get; set; }
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
    }
}
