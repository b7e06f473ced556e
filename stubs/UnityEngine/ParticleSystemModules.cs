// Stand-in for the Unity engine: ParticleSystem modules (structs writing through to their system),
// MinMaxCurve, MinMaxGradient and the particle enums. Defaults are those of a new Unity particle system.
namespace UnityEngine;

/// <summary>
/// Unity also names 0 as Constant. Here a curve built from one float keeps mode 0, which has no
/// name in this enum, and Evaluate reaches it through default.
/// </summary>
public enum ParticleSystemCurveMode
{
    Curve = 1,
    TwoCurves = 2,
    TwoConstants = 3
}

public enum ParticleSystemGradientMode
{
    Color = 0,
    Gradient = 1,
    TwoColors = 2,
    TwoGradients = 3,
    RandomColor = 4
}

/// <summary>
/// Only three of Unity's shape types exist here, and ShapeOffset ignores which one is chosen.
/// </summary>
public enum ParticleSystemShapeType
{
    Cone = 4,
    ConeVolume = 8,
    Circle = 10
}

public enum ParticleSystemSimulationSpace
{
    Local = 0,
    World = 1,
    Custom = 2
}

public sealed partial class ParticleSystem
{
    public struct MinMaxCurve
    {
        ParticleSystemCurveMode m_Mode;
        float m_CurveMultiplier;
        AnimationCurve m_CurveMin;
        AnimationCurve m_CurveMax;
        float m_ConstantMin;
        float m_ConstantMax;

        public MinMaxCurve(float constant) : this()
        {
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

        public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) : this()
        {
            m_Mode = ParticleSystemCurveMode.TwoCurves;
            m_CurveMultiplier = multiplier;
            m_CurveMin = min;
            m_CurveMax = max;
        }

        /// <summary>
        /// These properties are read-only, unlike Unity's MinMaxCurve, whose mode, constants and
        /// curves can each be set; changing one needs a new MinMaxCurve.
        /// </summary>
        public ParticleSystemCurveMode mode { get => m_Mode; }
        public float curveMultiplier { get => m_CurveMultiplier; }
        public AnimationCurve curve { get => m_CurveMax; }
        public AnimationCurve curveMin { get => m_CurveMin; }
        public AnimationCurve curveMax { get => m_CurveMax; }
        public float constant { get => m_ConstantMax; }
        public float constantMin { get => m_ConstantMin; }
        public float constantMax { get => m_ConstantMax; }

        public float Evaluate(float time, float lerpFactor)
        {
            switch (m_Mode)
            {
                case ParticleSystemCurveMode.TwoConstants:
                    return Mathf.Lerp(m_ConstantMin, m_ConstantMax, lerpFactor);
                case ParticleSystemCurveMode.Curve:
                    return m_CurveMultiplier * (m_CurveMax?.Evaluate(time) ?? 0f);
                case ParticleSystemCurveMode.TwoCurves:
                    return m_CurveMultiplier * Mathf.Lerp(m_CurveMin?.Evaluate(time) ?? 0f, m_CurveMax?.Evaluate(time) ?? 0f, lerpFactor);
                default:
                    return m_ConstantMax;
            }
        }

        public static implicit operator MinMaxCurve(float constant)
        {
            return new MinMaxCurve(constant);
        }
    }

    public struct MinMaxGradient
    {
        ParticleSystemGradientMode m_Mode;
        Gradient m_GradientMin;
        Gradient m_GradientMax;
        Color m_ColorMin;
        Color m_ColorMax;

        public MinMaxGradient(Color color) : this()
        {
            m_ColorMax = color;
        }

        public MinMaxGradient(Color min, Color max) : this()
        {
            m_Mode = ParticleSystemGradientMode.TwoColors;
            m_ColorMin = min;
            m_ColorMax = max;
        }

        public MinMaxGradient(Gradient gradient) : this()
        {
            m_Mode = ParticleSystemGradientMode.Gradient;
            m_GradientMax = gradient;
        }

        public MinMaxGradient(Gradient min, Gradient max) : this()
        {
            m_Mode = ParticleSystemGradientMode.TwoGradients;
            m_GradientMin = min;
            m_GradientMax = max;
        }

        public ParticleSystemGradientMode mode { get => m_Mode; set => m_Mode = value; }
        /// <summary>
        /// Only mode can be set here; Unity's MinMaxGradient also lets its colours and gradients be
        /// set in place.
        /// </summary>
        public Gradient gradient { get => m_GradientMax; }
        public Gradient gradientMin { get => m_GradientMin; }
        public Gradient gradientMax { get => m_GradientMax; }
        public Color color { get => m_ColorMax; }
        public Color colorMin { get => m_ColorMin; }
        public Color colorMax { get => m_ColorMax; }

        public Color Evaluate(float time, float lerpFactor)
        {
            switch (m_Mode)
            {
                case ParticleSystemGradientMode.TwoColors:
                    return Color.Lerp(m_ColorMin, m_ColorMax, lerpFactor);
                case ParticleSystemGradientMode.Gradient:
                    return m_GradientMax?.Evaluate(time) ?? Color.white;
                case ParticleSystemGradientMode.TwoGradients:
                    return Color.Lerp(m_GradientMin?.Evaluate(time) ?? Color.white, m_GradientMax?.Evaluate(time) ?? Color.white, lerpFactor);
                case ParticleSystemGradientMode.RandomColor:
                    return m_GradientMax?.Evaluate(lerpFactor) ?? Color.white;
                default:
                    return m_ColorMax;
            }
        }

        public static implicit operator MinMaxGradient(Color color)
        {
            return new MinMaxGradient(color);
        }
    }

    internal sealed class MainData
    {
        public float duration = 5f;
        public bool loop = true;
        public MinMaxCurve startLifetime = 5f;
        public MinMaxCurve startSize = 1f;
        public MinMaxCurve startRotation;
        public MinMaxGradient startColor = Color.white;
        public ParticleSystemSimulationSpace simulationSpace;
        public Transform customSimulationSpace;
        public float simulationSpeed = 1f;
        public int maxParticles = 1000;
        public bool playOnAwake = true;
    }

    internal sealed class EmissionData
    {
        public bool enabled = true;
        public MinMaxCurve rateOverTime = 10f;
    }

    internal sealed class ShapeData
    {
        public bool enabled = true;
        public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
        public float angle = 25f;
        public float radius = 1f;
        public float radiusThickness = 1f;
        public float length = 5f;
        public float arc = 360f;
        public Vector3 position;
        public Vector3 rotation;
        public Vector3 scale = Vector3.one;
    }

    internal sealed class VelocityData
    {
        public bool enabled;
        public ParticleSystemSimulationSpace space;
        public MinMaxCurve x;
        public MinMaxCurve y;
        public MinMaxCurve z;
    }

    /// <summary>
    /// Size, rotation and colour over lifetime are stored only to be read back. Step and Birth
    /// never read them, so particles keep their start size and colour, whereas Unity applies these
    /// modules to each particle.
    /// </summary>
    internal sealed class SizeData
    {
        public bool enabled;
        public bool separateAxes;
        public MinMaxCurve x = 1f;
        public MinMaxCurve y = 1f;
        public MinMaxCurve z = 1f;
    }

    internal sealed class EnabledData
    {
        public bool enabled;
    }

    internal sealed class ColorData
    {
        public bool enabled;
        public MinMaxGradient color = new MinMaxGradient(new Gradient());
    }

    public struct MainModule
    {
        readonly MainData d;

        internal MainModule(MainData d)
        {
            this.d = d;
        }

        public MinMaxCurve startLifetime { get => d.startLifetime; set => d.startLifetime = value; }
        // Not simulated: start speed, 3D start size and gravity are taken and dropped.
        public MinMaxCurve startSpeed { set { } }
        public bool startSize3D { set { } }
        // As in Unity, startSize and startSizeX are one setting.
        public MinMaxCurve startSize { get => d.startSize; set => d.startSize = value; }
        public MinMaxCurve startSizeX { set => d.startSize = value; }
        public MinMaxCurve startSizeY { set { } }
        public MinMaxCurve startSizeZ { set { } }
        public MinMaxCurve startRotation { get => d.startRotation; set => d.startRotation = value; }
        public MinMaxGradient startColor { get => d.startColor; set => d.startColor = value; }
        public MinMaxCurve gravityModifier { set { } }
        public ParticleSystemSimulationSpace simulationSpace { get => d.simulationSpace; set => d.simulationSpace = value; }
        public Transform customSimulationSpace { get => d.customSimulationSpace; set => d.customSimulationSpace = value; }
        /// <summary>
        /// simulationSpeed and playOnAwake can only be set here; Unity's main module also reads
        /// them back.
        /// </summary>
        public float simulationSpeed { set => d.simulationSpeed = value; }
        public int maxParticles { get => d.maxParticles; set => d.maxParticles = Mathf.Max(0, value); }
        public bool playOnAwake { set => d.playOnAwake = value; }
    }

    public struct EmissionModule
    {
        readonly EmissionData d;

        internal EmissionModule(EmissionData d)
        {
            this.d = d;
        }

        public bool enabled { get => d.enabled; set => d.enabled = value; }
        public MinMaxCurve rateOverTime { get => d.rateOverTime; set => d.rateOverTime = value; }
    }

    public struct ShapeModule
    {
        readonly ShapeData d;

        internal ShapeModule(ShapeData d)
        {
            this.d = d;
        }

        public bool enabled { set => d.enabled = value; }
        public ParticleSystemShapeType shapeType { get => d.shapeType; set => d.shapeType = value; }
        public float angle { get => d.angle; set => d.angle = value; }
        public float radius { get => d.radius; set => d.radius = value; }
        public float radiusThickness { get => d.radiusThickness; set => d.radiusThickness = value; }
        public float length { get => d.length; set => d.length = value; }
        public float arc { get => d.arc; set => d.arc = value; }
        public Vector3 position { get => d.position; set => d.position = value; }
        public Vector3 rotation { get => d.rotation; set => d.rotation = value; }
        public Vector3 scale { get => d.scale; set => d.scale = value; }
    }

    // Not simulated: the noise settings are taken and dropped.
    public struct NoiseModule
    {
        public bool enabled { set { } }
        public bool separateAxes { set { } }
        public MinMaxCurve strengthX { set { } }
        public MinMaxCurve strengthY { set { } }
        public MinMaxCurve strengthZ { set { } }
        public float frequency { set { } }
        public MinMaxCurve scrollSpeed { set { } }
        public bool damping { set { } }
    }

    public struct VelocityOverLifetimeModule
    {
        readonly VelocityData d;

        internal VelocityOverLifetimeModule(VelocityData d)
        {
            this.d = d;
        }

        /// <summary>
        /// These velocity settings are write-only here, where Unity's module lets each be read back
        /// too.
        /// </summary>
        public bool enabled { set => d.enabled = value; }
        public ParticleSystemSimulationSpace space { set => d.space = value; }
        public MinMaxCurve x { set => d.x = value; }
        public MinMaxCurve y { set => d.y = value; }
        public MinMaxCurve z { set => d.z = value; }
        // Not simulated: orbital and radial velocity are taken and dropped.
        public MinMaxCurve orbitalX { set { } }
        public MinMaxCurve orbitalY { set { } }
        public MinMaxCurve orbitalZ { set { } }
        public MinMaxCurve radial { set { } }
    }

    public struct SizeOverLifetimeModule
    {
        readonly SizeData d;

        internal SizeOverLifetimeModule(SizeData d)
        {
            this.d = d;
        }

        public bool enabled { get => d.enabled; set => d.enabled = value; }
        public bool separateAxes { get => d.separateAxes; set => d.separateAxes = value; }
        public MinMaxCurve x { get => d.x; set => d.x = value; }
        public MinMaxCurve y { get => d.y; set => d.y = value; }
        public MinMaxCurve z { get => d.z; set => d.z = value; }
    }

    // Not simulated: the setting is taken and dropped.
    public struct SizeBySpeedModule
    {
        public bool enabled { set { } }
    }

    public struct RotationOverLifetimeModule
    {
        readonly EnabledData d;

        internal RotationOverLifetimeModule(EnabledData d)
        {
            this.d = d;
        }

        public bool enabled { get => d.enabled; set => d.enabled = value; }
    }

    public struct ColorOverLifetimeModule
    {
        readonly ColorData d;

        internal ColorOverLifetimeModule(ColorData d)
        {
            this.d = d;
        }

        public bool enabled { get => d.enabled; set => d.enabled = value; }
        public MinMaxGradient color { get => d.color; set => d.color = value; }
    }
}
