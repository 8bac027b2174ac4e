// Stand-in for Unity's ParticleSystem (only the members the plugins use): settings kept in fields, modules are views.
namespace UnityEngine
{
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed partial class ParticleSystem : Component
    {
        private float m_duration = 5f;
        private bool m_loop = true;
        private bool m_playOnAwake = true;
        private MinMaxCurve m_startLifetime = 5f;
        private MinMaxCurve m_startSpeed = 5f;
        private MinMaxCurve m_startSize = 1f;
        private MinMaxGradient m_startColor = new MinMaxGradient(Color.white);
        private float m_gravityModifier;
        private ParticleSystemSimulationSpace m_simulationSpace;
        private int m_maxParticles = 1000;
        private bool m_emissionEnabled = true;
        private MinMaxCurve m_rateOverTime = 10f;
        private Burst[] m_bursts = new Burst[0];
        private bool m_shapeEnabled = true;
        private ParticleSystemShapeType m_shapeType = ParticleSystemShapeType.Cone;
        private float m_radius = 1f;
        private float m_radiusThickness = 1f;
        private Vector3 m_shapeScale = Vector3.one;
        private bool m_colorOverLifetimeEnabled;
        private MinMaxGradient m_colorOverLifetime = new MinMaxGradient(Color.white);
        /// <summary>
        /// Starts true even when playOnAwake is false, whereas in Unity such a system does not play
        /// until Play is called.
        /// </summary>
        private bool m_playing = true;

        public bool isPlaying
        {
            get { return m_playing; }
        }

        public MainModule main
        {
            get { return new MainModule(this); }
        }

        public EmissionModule emission
        {
            get { return new EmissionModule(this); }
        }

        public ShapeModule shape
        {
            get { return new ShapeModule(this); }
        }

        public ColorOverLifetimeModule colorOverLifetime
        {
            get { return new ColorOverLifetimeModule(this); }
        }

        public void Play()
        {
            Play(true);
        }

        public void Play(bool withChildren)
        {
            foreach (ParticleSystem ps in Systems(withChildren))
            {
                ps.m_playing = true;
            }
        }

        /// <summary>
        /// The stop behaviour is ignored: with no particles simulated here, StopEmitting and
        /// StopEmittingAndClear act the same, whereas Unity lets live particles finish their
        /// lifetime under StopEmitting.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem ps in Systems(withChildren))
            {
                ps.m_playing = false;
            }
        }

        private ParticleSystem[] Systems(bool withChildren)
        {
            return withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        }

        public partial struct MainModule
        {
            private readonly ParticleSystem m_ps;

            internal MainModule(ParticleSystem ps)
            {
                m_ps = ps;
            }

            public float duration { get { return m_ps.m_duration; } set { m_ps.m_duration = value; } }
            public bool loop { get { return m_ps.m_loop; } set { m_ps.m_loop = value; } }
            public bool playOnAwake { get { return m_ps.m_playOnAwake; } set { m_ps.m_playOnAwake = value; } }
            public MinMaxCurve startLifetime { get { return m_ps.m_startLifetime; } set { m_ps.m_startLifetime = value; } }
            public MinMaxCurve startSpeed { get { return m_ps.m_startSpeed; } set { m_ps.m_startSpeed = value; } }
            public MinMaxCurve startSize { get { return m_ps.m_startSize; } set { m_ps.m_startSize = value; } }
            public float startSizeMultiplier { get { return m_ps.m_startSize.curveMultiplier; } set { m_ps.m_startSize.curveMultiplier = value; } }
            public MinMaxGradient startColor { get { return m_ps.m_startColor; } set { m_ps.m_startColor = value; } }
            public float gravityModifier { get { return m_ps.m_gravityModifier; } set { m_ps.m_gravityModifier = value; } }
            public ParticleSystemSimulationSpace simulationSpace { get { return m_ps.m_simulationSpace; } set { m_ps.m_simulationSpace = value; } }
            public int maxParticles { get { return m_ps.m_maxParticles; } set { m_ps.m_maxParticles = value; } }
        }

        public partial struct EmissionModule
        {
            private readonly ParticleSystem m_ps;

            internal EmissionModule(ParticleSystem ps)
            {
                m_ps = ps;
            }

            public bool enabled { get { return m_ps.m_emissionEnabled; } set { m_ps.m_emissionEnabled = value; } }
            public MinMaxCurve rateOverTime { get { return m_ps.m_rateOverTime; } set { m_ps.m_rateOverTime = value; } }
            public float rateOverTimeMultiplier { get { return m_ps.m_rateOverTime.curveMultiplier; } set { m_ps.m_rateOverTime.curveMultiplier = value; } }

            public void SetBursts(Burst[] bursts)
            {
                m_ps.m_bursts = (Burst[])bursts.Clone();
            }
        }

        public partial struct ShapeModule
        {
            private readonly ParticleSystem m_ps;

            internal ShapeModule(ParticleSystem ps)
            {
                m_ps = ps;
            }

            public bool enabled { get { return m_ps.m_shapeEnabled; } set { m_ps.m_shapeEnabled = value; } }
            public ParticleSystemShapeType shapeType { get { return m_ps.m_shapeType; } set { m_ps.m_shapeType = value; } }
            public float radius { get { return m_ps.m_radius; } set { m_ps.m_radius = value; } }
            public float radiusThickness { get { return m_ps.m_radiusThickness; } set { m_ps.m_radiusThickness = value; } }
            public Vector3 scale { get { return m_ps.m_shapeScale; } set { m_ps.m_shapeScale = value; } }
        }

        public partial struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem m_ps;

            internal ColorOverLifetimeModule(ParticleSystem ps)
            {
                m_ps = ps;
            }

            public bool enabled { get { return m_ps.m_colorOverLifetimeEnabled; } set { m_ps.m_colorOverLifetimeEnabled = value; } }
            public MinMaxGradient color { get { return m_ps.m_colorOverLifetime; } set { m_ps.m_colorOverLifetime = value; } }
        }

        // A constant or a random value between two constants; the multiplier scales both.
        public partial struct MinMaxCurve
        {
            /// <summary>
            /// Only constants are kept, with no mode field, unlike Unity's MinMaxCurve, which also
            /// has a mode and can hold one or two AnimationCurves.
            /// </summary>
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
                get { return constantMax; }
                set { constantMin = value; constantMax = value; }
            }

            public float curveMultiplier
            {
                get { return constantMax; }
                set
                {
                    constantMin = constantMax != 0f ? constantMin * value / constantMax : value;
                    constantMax = value;
                }
            }

            public static implicit operator MinMaxCurve(float constant)
            {
                return new MinMaxCurve(constant);
            }
        }

        public partial struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color colorMin;
            public Color colorMax;
            public Gradient gradientMin;
            public Gradient gradientMax;

            public MinMaxGradient(Color color)
            {
                this = default;
                mode = ParticleSystemGradientMode.Color;
                colorMax = color;
            }

            public MinMaxGradient(Color min, Color max)
            {
                this = default;
                mode = ParticleSystemGradientMode.TwoColors;
                colorMin = min;
                colorMax = max;
            }

            public MinMaxGradient(Gradient gradient)
            {
                this = default;
                mode = ParticleSystemGradientMode.Gradient;
                gradientMax = gradient;
            }

            public MinMaxGradient(Gradient min, Gradient max)
            {
                this = default;
                mode = ParticleSystemGradientMode.TwoGradients;
                gradientMin = min;
                gradientMax = max;
            }

            public Color color
            {
                get { return colorMax; }
                set { colorMax = value; }
            }

            public Gradient gradient
            {
                get { return gradientMax; }
                set { gradientMax = value; }
            }

            public static implicit operator MinMaxGradient(Color color)
            {
                return new MinMaxGradient(color);
            }

            public static implicit operator MinMaxGradient(Gradient gradient)
            {
                return new MinMaxGradient(gradient);
            }
        }

        public partial struct Burst
        {
            /// <summary>
            /// Only a time and a fixed count are kept, whereas Unity's Burst also has a cycle
            /// count, a repeat interval and a probability, and its count is a MinMaxCurve.
            /// </summary>
            public float time;
            public short count;

            public Burst(float time, short count)
            {
                this.time = time;
                this.count = count;
            }
        }
    }
}
