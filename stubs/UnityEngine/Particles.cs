// Stand-in for Unity's particle system: keeps its module values; no particles are simulated.
namespace UnityEngine
{
    /// <summary>
    /// Module values are stored on the component itself; the module structs are views onto them,
    /// so <c>var main = ps.main; main.startColor = c;</c> changes the system, as in Unity.
    /// </summary>
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        [SerializeField] private float m_duration = 5f;
        [SerializeField] private bool m_loop = true;
        [SerializeField] private MinMaxCurve m_startLifetime = 5f;
        [SerializeField] private MinMaxCurve m_startSpeed = 5f;
        [SerializeField] private MinMaxCurve m_startSize = 1f;
        [SerializeField] private MinMaxGradient m_startColor = Color.white;
        [SerializeField] private ParticleSystemScalingMode m_scalingMode = ParticleSystemScalingMode.Local;
        [SerializeField] private ParticleSystemSimulationSpace m_simulationSpace = ParticleSystemSimulationSpace.Local;
        [SerializeField] private ParticleSystemStopAction m_stopAction = ParticleSystemStopAction.None;
        [SerializeField] private MinMaxCurve m_rateOverTime = 10f;
        [SerializeField] private MinMaxCurve m_rateOverDistance = 0f;
        [SerializeField] private bool m_shapeEnabled = true;
        [SerializeField] private ParticleSystemShapeType m_shapeType = ParticleSystemShapeType.Cone;
        [SerializeField] private float m_shapeRadius = 1f;
        [SerializeField] private Vector3 m_shapeScale = Vector3.one;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);

        /// <summary>
        /// Does nothing here, unlike Unity, which starts the system emitting and simulating
        /// particles.
        /// </summary>
        public void Play() { }

        public struct MainModule
        {
            private readonly ParticleSystem m_ps;

            internal MainModule(ParticleSystem ps)
            {
                m_ps = ps;
            }

            public float duration => m_ps.m_duration;
            public bool loop { get => m_ps.m_loop; set => m_ps.m_loop = value; }
            public MinMaxCurve startLifetime { get => m_ps.m_startLifetime; set => m_ps.m_startLifetime = value; }
            public MinMaxCurve startSpeed { get => m_ps.m_startSpeed; set => m_ps.m_startSpeed = value; }
            public MinMaxCurve startSize { get => m_ps.m_startSize; set => m_ps.m_startSize = value; }
            public float startSizeMultiplier { get => m_ps.m_startSize.Multiplier; set => m_ps.m_startSize.Multiplier = value; }
            public MinMaxGradient startColor { get => m_ps.m_startColor; set => m_ps.m_startColor = value; }
            public ParticleSystemScalingMode scalingMode { get => m_ps.m_scalingMode; set => m_ps.m_scalingMode = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => m_ps.m_simulationSpace; set => m_ps.m_simulationSpace = value; }
            public ParticleSystemStopAction stopAction { get => m_ps.m_stopAction; set => m_ps.m_stopAction = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem m_ps;

            internal EmissionModule(ParticleSystem ps)
            {
                m_ps = ps;
            }

            public MinMaxCurve rateOverTime { get => m_ps.m_rateOverTime; set => m_ps.m_rateOverTime = value; }
            public float rateOverTimeMultiplier { get => m_ps.m_rateOverTime.Multiplier; set => m_ps.m_rateOverTime.Multiplier = value; }
            public float rateOverDistanceMultiplier { get => m_ps.m_rateOverDistance.Multiplier; set => m_ps.m_rateOverDistance.Multiplier = value; }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem m_ps;

            internal ShapeModule(ParticleSystem ps)
            {
                m_ps = ps;
            }

            public bool enabled => m_ps.m_shapeEnabled;
            public ParticleSystemShapeType shapeType { get => m_ps.m_shapeType; set => m_ps.m_shapeType = value; }
            public float radius { get => m_ps.m_shapeRadius; set => m_ps.m_shapeRadius = value; }
            public Vector3 scale { get => m_ps.m_shapeScale; set => m_ps.m_shapeScale = value; }
        }

        /// <summary>A value given as one constant, two constants or a curve (curves keep only their multiplier).</summary>
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constant;
            public float constantMin;
            public float constantMax;
            public float curveMultiplier;

            public MinMaxCurve(float constant)
            {
                this = default;
                mode = ParticleSystemCurveMode.Constant;
                this.constant = constant;
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);

            /// <summary>What the modules' *Multiplier properties scale: the constant, the larger constant (the smaller follows) or the curve.</summary>
            internal float Multiplier
            {
                get => mode == ParticleSystemCurveMode.Constant ? constant
                    : mode == ParticleSystemCurveMode.TwoConstants ? constantMax : curveMultiplier;
                set
                {
                    if (mode == ParticleSystemCurveMode.Constant)
                    {
                        constant = value;
                    }
                    else if (mode == ParticleSystemCurveMode.TwoConstants)
                    {
                        constantMin = constantMax != 0f ? constantMin * value / constantMax : value;
                        constantMax = value;
                    }
                    else
                    {
                        curveMultiplier = value;
                    }
                }
            }
        }

        /// <summary>A colour given as one colour or two (gradients keep no data).</summary>
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color;
            public Color colorMin;
            public Color colorMax;

            public MinMaxGradient(Color color)
            {
                this = default;
                mode = ParticleSystemGradientMode.Color;
                this.color = color;
            }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode = ParticleSystemRenderMode.Billboard;
    }

    public enum ParticleSystemCurveMode
    {
        Constant,
        Curve,
        TwoCurves,
        TwoConstants
    }

    public enum ParticleSystemGradientMode
    {
        Color,
        /// <summary>
        /// TwoColors is 1 here but 2 in Unity, which places Gradient between Color and TwoColors.
        /// Casting an int to this enum therefore picks a different mode than it would in Unity.
        /// </summary>
        TwoColors
    }

    public enum ParticleSystemScalingMode
    {
        Hierarchy,
        Local
    }

    public enum ParticleSystemSimulationSpace
    {
        Local
    }

    public enum ParticleSystemStopAction
    {
        None
    }

    public enum ParticleSystemRenderMode
    {
        Billboard
    }

    public enum ParticleSystemShapeType
    {
        Sphere,
        SphereShell,
        Hemisphere,
        HemisphereShell,
        Cone,
        Box,
        /// <summary>
        /// The numbering differs from Unity from this member on. Unity places Mesh and ConeShell
        /// before ConeVolume, so ConeVolume is 8 there but 6 here, and casting an int to this enum
        /// gives a different shape.
        /// </summary>
        ConeVolume,
        ConeVolumeShell,
        BoxShell,
        BoxEdge,
        Donut
    }
}
