// Stand-in for UnityEngine: particle systems and their modules, gradients, line renderers
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemGradientMode
    {
        Color,
        Gradient,
        TwoColors,
        TwoGradients,
        RandomColor
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear,
        StopEmitting
    }

    public enum ParticleSystemSimulationSpace
    {
        Local,
        World,
        Custom
    }

    public enum ParticleSystemScalingMode
    {
        Hierarchy,
        Local,
        Shape
    }

    public enum ParticleSystemShapeType
    {
        Sphere,
        Hemisphere,
        Cone,
        Box,
        Mesh,
        Circle,
        Edge
    }

    public enum ParticleSystemAnimationType
    {
        WholeSheet,
        SingleRow
    }

    public enum ParticleSystemAnimationTimeMode
    {
        Lifetime,
        Speed,
        FPS
    }

    public enum ParticleSystemRenderMode
    {
        Billboard,
        Stretch,
        HorizontalBillboard,
        VerticalBillboard,
        Mesh,
        None
    }

    public enum LineAlignment
    {
        View,
        TransformZ
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    public class Gradient
    {
        private GradientColorKey[] m_colorKeys =
        {
            new GradientColorKey(new Color(1f, 1f, 1f, 1f), 0f), new GradientColorKey(new Color(1f, 1f, 1f, 1f), 1f)
        };
        private GradientAlphaKey[] m_alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientColorKey[] colorKeys
        {
            get => (GradientColorKey[])m_colorKeys.Clone();
            set => SetKeys(value, m_alphaKeys);
        }

        public GradientAlphaKey[] alphaKeys
        {
            get => (GradientAlphaKey[])m_alphaKeys.Clone();
            set => SetKeys(m_colorKeys, value);
        }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            m_colorKeys = (GradientColorKey[])colorKeys.Clone();
            m_alphaKeys = (GradientAlphaKey[])alphaKeys.Clone();
            Array.Sort(m_colorKeys, (a, b) => a.time.CompareTo(b.time));
            Array.Sort(m_alphaKeys, (a, b) => a.time.CompareTo(b.time));
        }

        // Linear blend between neighbouring keys; held flat outside the first and last key.
        public Color Evaluate(float time)
        {
            Color c = new Color(1f, 1f, 1f, 1f);
            if (m_colorKeys.Length > 0)
            {
                int i = 0;
                while (i < m_colorKeys.Length - 1 && m_colorKeys[i + 1].time <= time)
                {
                    i++;
                }
                if (i == m_colorKeys.Length - 1 || time <= m_colorKeys[i].time)
                {
                    c = m_colorKeys[i].color;
                }
                else
                {
                    GradientColorKey a = m_colorKeys[i], b = m_colorKeys[i + 1];
                    c = Color.Lerp(a.color, b.color, (time - a.time) / (b.time - a.time));
                }
            }
            float alpha = 1f;
            if (m_alphaKeys.Length > 0)
            {
                int i = 0;
                while (i < m_alphaKeys.Length - 1 && m_alphaKeys[i + 1].time <= time)
                {
                    i++;
                }
                if (i == m_alphaKeys.Length - 1 || time <= m_alphaKeys[i].time)
                {
                    alpha = m_alphaKeys[i].alpha;
                }
                else
                {
                    GradientAlphaKey a = m_alphaKeys[i], b = m_alphaKeys[i + 1];
                    alpha = a.alpha + (b.alpha - a.alpha) * (time - a.time) / (b.time - a.time);
                }
            }
            return new Color(c.r, c.g, c.b, alpha);
        }
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            private float m_min;
            private float m_max;

            public MinMaxCurve(float constant)
            {
                m_min = constant;
                m_max = constant;
            }

            public MinMaxCurve(float min, float max)
            {
                m_min = min;
                m_max = max;
            }

            public float constant
            {
                get => m_max;
                set
                {
                    m_min = value;
                    m_max = value;
                }
            }

            public float constantMin
            {
                get => m_min;
                set => m_min = value;
            }

            public float constantMax
            {
                get => m_max;
                set => m_max = value;
            }

            public static implicit operator MinMaxCurve(float constant)
            {
                return new MinMaxCurve(constant);
            }
        }

        public struct MinMaxGradient
        {
            private ParticleSystemGradientMode m_mode;
            private Color m_colorMin;
            private Color m_colorMax;
            private Gradient m_gradient;

            public MinMaxGradient(Color color)
            {
                m_mode = ParticleSystemGradientMode.Color;
                m_colorMin = color;
                m_colorMax = color;
                m_gradient = null;
            }

            public MinMaxGradient(Color min, Color max)
            {
                m_mode = ParticleSystemGradientMode.TwoColors;
                m_colorMin = min;
                m_colorMax = max;
                m_gradient = null;
            }

            public MinMaxGradient(Gradient gradient)
            {
                m_mode = ParticleSystemGradientMode.Gradient;
                m_colorMin = default(Color);
                m_colorMax = default(Color);
                m_gradient = gradient;
            }

            public ParticleSystemGradientMode mode
            {
                get => m_mode;
                set => m_mode = value;
            }

            public Color color
            {
                get => m_colorMax;
                set
                {
                    m_colorMin = value;
                    m_colorMax = value;
                }
            }

            public Color colorMin
            {
                get => m_colorMin;
                set => m_colorMin = value;
            }

            public Color colorMax
            {
                get => m_colorMax;
                set => m_colorMax = value;
            }

            public Gradient gradient
            {
                get => m_gradient;
                set => m_gradient = value;
            }

            public static implicit operator MinMaxGradient(Color color)
            {
                return new MinMaxGradient(color);
            }
        }

        // Module handles: copies of the struct all write through to the owning system.
        public struct MainModule
        {
            private readonly ParticleSystem m_ps;

            internal MainModule(ParticleSystem ps)
            {
                m_ps = ps;
            }

            public bool loop { get => m_ps.m_loop; set => m_ps.m_loop = value; }
            public bool playOnAwake { get => m_ps.m_playOnAwake; set => m_ps.m_playOnAwake = value; }
            public MinMaxCurve startLifetime { get => m_ps.m_startLifetime; set => m_ps.m_startLifetime = value; }
            public MinMaxCurve startSize { get => m_ps.m_startSize; set => m_ps.m_startSize = value; }
            public MinMaxCurve startSpeed { get => m_ps.m_startSpeed; set => m_ps.m_startSpeed = value; }
            public MinMaxCurve startRotation { get => m_ps.m_startRotation; set => m_ps.m_startRotation = value; }
            public MinMaxCurve gravityModifier { get => m_ps.m_gravityModifier; set => m_ps.m_gravityModifier = value; }
            public MinMaxGradient startColor { get => m_ps.m_startColor; set => m_ps.m_startColor = value; }
            public int maxParticles { get => m_ps.m_maxParticles; set => m_ps.m_maxParticles = Math.Max(0, value); }
            public ParticleSystemSimulationSpace simulationSpace { get => m_ps.m_simulationSpace; set => m_ps.m_simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => m_ps.m_scalingMode; set => m_ps.m_scalingMode = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem m_ps;

            internal EmissionModule(ParticleSystem ps)
            {
                m_ps = ps;
            }

            public bool enabled { get => m_ps.m_emissionEnabled; set => m_ps.m_emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => m_ps.m_rateOverTime; set => m_ps.m_rateOverTime = value; }
            public MinMaxCurve rateOverDistance { get => m_ps.m_rateOverDistance; set => m_ps.m_rateOverDistance = value; }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem m_ps;

            internal ShapeModule(ParticleSystem ps)
            {
                m_ps = ps;
            }

            public bool enabled { get => m_ps.m_shapeEnabled; set => m_ps.m_shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => m_ps.m_shapeType; set => m_ps.m_shapeType = value; }
            public Vector3 scale { get => m_ps.m_shapeScale; set => m_ps.m_shapeScale = value; }
            public Vector3 rotation { get => m_ps.m_shapeRotation; set => m_ps.m_shapeRotation = value; }
            public float radius { get => m_ps.m_shapeRadius; set => m_ps.m_shapeRadius = value; }
            public float radiusThickness { get => m_ps.m_shapeRadiusThickness; set => m_ps.m_shapeRadiusThickness = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem m_ps;

            internal ColorOverLifetimeModule(ParticleSystem ps)
            {
                m_ps = ps;
            }

            public bool enabled { get => m_ps.m_colorOverLifetimeEnabled; set => m_ps.m_colorOverLifetimeEnabled = value; }
            public MinMaxGradient color { get => m_ps.m_colorOverLifetime; set => m_ps.m_colorOverLifetime = value; }
        }

        public struct TextureSheetAnimationModule
        {
            private readonly ParticleSystem m_ps;

            internal TextureSheetAnimationModule(ParticleSystem ps)
            {
                m_ps = ps;
            }

            public bool enabled { get => m_ps.m_tsaEnabled; set => m_ps.m_tsaEnabled = value; }
            public int numTilesX { get => m_ps.m_tsaTilesX; set => m_ps.m_tsaTilesX = value; }
            public int numTilesY { get => m_ps.m_tsaTilesY; set => m_ps.m_tsaTilesY = value; }
            public ParticleSystemAnimationType animation { get => m_ps.m_tsaAnimation; set => m_ps.m_tsaAnimation = value; }
            public ParticleSystemAnimationTimeMode timeMode { get => m_ps.m_tsaTimeMode; set => m_ps.m_tsaTimeMode = value; }
            public MinMaxCurve startFrame { get => m_ps.m_tsaStartFrame; set => m_ps.m_tsaStartFrame = value; }
            public MinMaxCurve frameOverTime { get => m_ps.m_tsaFrameOverTime; set => m_ps.m_tsaFrameOverTime = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly ParticleSystem m_ps;

            internal VelocityOverLifetimeModule(ParticleSystem ps)
            {
                m_ps = ps;
            }

            public bool enabled { get => m_ps.m_volEnabled; set => m_ps.m_volEnabled = value; }
            public ParticleSystemSimulationSpace space { get => m_ps.m_volSpace; set => m_ps.m_volSpace = value; }
            public MinMaxCurve x { get => m_ps.m_volX; set => m_ps.m_volX = value; }
            public MinMaxCurve y { get => m_ps.m_volY; set => m_ps.m_volY = value; }
            public MinMaxCurve z { get => m_ps.m_volZ; set => m_ps.m_volZ = value; }
        }

        internal bool m_loop = true;
        internal bool m_playOnAwake = true;
        internal MinMaxCurve m_startLifetime = 5f;
        internal MinMaxCurve m_startSize = 1f;
        internal MinMaxCurve m_startSpeed = 5f;
        internal MinMaxCurve m_startRotation = 0f;
        internal MinMaxCurve m_gravityModifier = 0f;
        internal MinMaxGradient m_startColor = new Color(1f, 1f, 1f, 1f);
        internal int m_maxParticles = 1000;
        internal ParticleSystemSimulationSpace m_simulationSpace = ParticleSystemSimulationSpace.Local;
        internal ParticleSystemScalingMode m_scalingMode = ParticleSystemScalingMode.Local;

        internal bool m_emissionEnabled = true;
        internal MinMaxCurve m_rateOverTime = 10f;
        internal MinMaxCurve m_rateOverDistance = 0f;

        internal bool m_shapeEnabled = true;
        internal ParticleSystemShapeType m_shapeType = ParticleSystemShapeType.Cone;
        internal Vector3 m_shapeScale = new Vector3(1f, 1f, 1f);
        internal Vector3 m_shapeRotation = Vector3.zero;
        internal float m_shapeRadius = 1f;
        internal float m_shapeRadiusThickness = 1f;

        internal bool m_colorOverLifetimeEnabled;
        internal MinMaxGradient m_colorOverLifetime = new Color(1f, 1f, 1f, 1f);

        internal bool m_tsaEnabled;
        internal int m_tsaTilesX = 1;
        internal int m_tsaTilesY = 1;
        internal ParticleSystemAnimationType m_tsaAnimation = ParticleSystemAnimationType.WholeSheet;
        internal ParticleSystemAnimationTimeMode m_tsaTimeMode = ParticleSystemAnimationTimeMode.Lifetime;
        internal MinMaxCurve m_tsaStartFrame = 0f;
        internal MinMaxCurve m_tsaFrameOverTime = 0f;

        internal bool m_volEnabled;
        internal ParticleSystemSimulationSpace m_volSpace = ParticleSystemSimulationSpace.Local;
        internal MinMaxCurve m_volX = 0f;
        internal MinMaxCurve m_volY = 0f;
        internal MinMaxCurve m_volZ = 0f;

        // null until Play or Stop is called: until then a playOnAwake system on an active object plays.
        private bool? m_playing;
        private int m_particleCount;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);

        public bool isPlaying => m_playing ?? (m_playOnAwake && gameObject != null && gameObject.activeInHierarchy);

        public bool isStopped => !isPlaying && m_particleCount == 0;

        public int particleCount => m_particleCount;

        public void Play(bool withChildren)
        {
            foreach (ParticleSystem ps in Systems(withChildren))
            {
                ps.m_playing = true;
            }
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem ps in Systems(withChildren))
            {
                ps.m_playing = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
                {
                    ps.m_particleCount = 0;
                }
            }
        }

        public void Clear(bool withChildren)
        {
            foreach (ParticleSystem ps in Systems(withChildren))
            {
                ps.m_particleCount = 0;
            }
        }

        // Emits at once regardless of the emission module, up to maxParticles alive.
        public void Emit(int count)
        {
            m_particleCount = Math.Min(m_maxParticles, m_particleCount + Math.Max(0, count));
        }

        private List<ParticleSystem> Systems(bool withChildren)
        {
            List<ParticleSystem> list = new List<ParticleSystem> { this };
            if (withChildren)
            {
                foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>(true))
                {
                    if (!list.Contains(ps))
                    {
                        list.Add(ps);
                    }
                }
            }
            return list;
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] m_positions = new Vector3[0];

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = new Color(1f, 1f, 1f, 1f);
        public Color endColor { get; set; } = new Color(1f, 1f, 1f, 1f);
        public LineAlignment alignment { get; set; } = LineAlignment.View;

        public int positionCount
        {
            get => m_positions.Length;
            set => Array.Resize(ref m_positions, Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position)
        {
            m_positions[index] = position;
        }

        public Vector3 GetPosition(int index)
        {
            return m_positions[index];
        }

        // Copies as many points as both the array and positionCount allow.
        public void SetPositions(Vector3[] positions)
        {
            Array.Copy(positions, m_positions, Math.Min(positions.Length, m_positions.Length));
        }
    }
}
