// Stand-in for the Unity engine: ParticleSystem modules (structs writing through to their system),
// MinMaxCurve, MinMaxGradient and the particle enums. Defaults are those of a new Unity particle system.
namespace UnityEngine;

public enum ParticleSystemCurveMode
{
    Constant = 0,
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

public enum ParticleSystemShapeType
{
    Sphere = 0,
    Hemisphere = 2,
    Cone = 4,
    Box = 5,
    ConeVolume = 8,
    Circle = 10,
    SingleSidedEdge = 12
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

        public ParticleSystemCurveMode mode { get => m_Mode; set => m_Mode = value; }
        public float curveMultiplier { get => m_CurveMultiplier; set => m_CurveMultiplier = value; }
        public AnimationCurve curve { get => m_CurveMax; set => m_CurveMax = value; }
        public AnimationCurve curveMin { get => m_CurveMin; set => m_CurveMin = value; }
        public AnimationCurve curveMax { get => m_CurveMax; set => m_CurveMax = value; }
        public float constant { get => m_ConstantMax; set => m_ConstantMax = value; }
        public float constantMin { get => m_ConstantMin; set => m_ConstantMin = value; }
        public float constantMax { get => m_ConstantMax; set => m_ConstantMax = value; }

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
        public Gradient gradient { get => m_GradientMax; set => m_GradientMax = value; }
        public Gradient gradientMin { get => m_GradientMin; set => m_GradientMin = value; }
        public Gradient gradientMax { get => m_GradientMax; set => m_GradientMax = value; }
        public Color color { get => m_ColorMax; set => m_ColorMax = value; }
        public Color colorMin { get => m_ColorMin; set => m_ColorMin = value; }
        public Color colorMax { get => m_ColorMax; set => m_ColorMax = value; }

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
        public MinMaxCurve startSpeed = 5f;
        public bool startSize3D;
        public MinMaxCurve startSize = 1f;
        public MinMaxCurve startSizeY = 1f;
        public MinMaxCurve startSizeZ = 1f;
        public MinMaxCurve startRotation;
        public MinMaxGradient startColor = Color.white;
        public MinMaxCurve gravityModifier;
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

    internal sealed class NoiseData
    {
        public bool enabled;
        public bool separateAxes;
        public MinMaxCurve strengthX = 1f;
        public MinMaxCurve strengthY = 1f;
        public MinMaxCurve strengthZ = 1f;
        public float frequency = 0.5f;
        public MinMaxCurve scrollSpeed;
        public bool damping = true;
    }

    internal sealed class VelocityData
    {
        public bool enabled;
        public ParticleSystemSimulationSpace space;
        public MinMaxCurve x;
        public MinMaxCurve y;
        public MinMaxCurve z;
        public MinMaxCurve orbitalX;
        public MinMaxCurve orbitalY;
        public MinMaxCurve orbitalZ;
        public MinMaxCurve radial;
    }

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

        public float duration { get => d.duration; set => d.duration = value; }
        public bool loop { get => d.loop; set => d.loop = value; }
        public MinMaxCurve startLifetime { get => d.startLifetime; set => d.startLifetime = value; }
        public MinMaxCurve startSpeed { get => d.startSpeed; set => d.startSpeed = value; }
        public bool startSize3D { get => d.startSize3D; set => d.startSize3D = value; }
        // As in Unity, startSize and startSizeX are one setting.
        public MinMaxCurve startSize { get => d.startSize; set => d.startSize = value; }
        public MinMaxCurve startSizeX { get => d.startSize; set => d.startSize = value; }
        public MinMaxCurve startSizeY { get => d.startSizeY; set => d.startSizeY = value; }
        public MinMaxCurve startSizeZ { get => d.startSizeZ; set => d.startSizeZ = value; }
        public MinMaxCurve startRotation { get => d.startRotation; set => d.startRotation = value; }
        public MinMaxGradient startColor { get => d.startColor; set => d.startColor = value; }
        public MinMaxCurve gravityModifier { get => d.gravityModifier; set => d.gravityModifier = value; }
        public ParticleSystemSimulationSpace simulationSpace { get => d.simulationSpace; set => d.simulationSpace = value; }
        public Transform customSimulationSpace { get => d.customSimulationSpace; set => d.customSimulationSpace = value; }
        public float simulationSpeed { get => d.simulationSpeed; set => d.simulationSpeed = value; }
        public int maxParticles { get => d.maxParticles; set => d.maxParticles = Mathf.Max(0, value); }
        public bool playOnAwake { get => d.playOnAwake; set => d.playOnAwake = value; }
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

        public bool enabled { get => d.enabled; set => d.enabled = value; }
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

    public struct NoiseModule
    {
        readonly NoiseData d;

        internal NoiseModule(NoiseData d)
        {
            this.d = d;
        }

        public bool enabled { get => d.enabled; set => d.enabled = value; }
        public bool separateAxes { get => d.separateAxes; set => d.separateAxes = value; }
        public MinMaxCurve strengthX { get => d.strengthX; set => d.strengthX = value; }
        public MinMaxCurve strengthY { get => d.strengthY; set => d.strengthY = value; }
        public MinMaxCurve strengthZ { get => d.strengthZ; set => d.strengthZ = value; }
        public float frequency { get => d.frequency; set => d.frequency = value; }
        public MinMaxCurve scrollSpeed { get => d.scrollSpeed; set => d.scrollSpeed = value; }
        public bool damping { get => d.damping; set => d.damping = value; }
    }

    public struct VelocityOverLifetimeModule
    {
        readonly VelocityData d;

        internal VelocityOverLifetimeModule(VelocityData d)
        {
            this.d = d;
        }

        public bool enabled { get => d.enabled; set => d.enabled = value; }
        public ParticleSystemSimulationSpace space { get => d.space; set => d.space = value; }
        public MinMaxCurve x { get => d.x; set => d.x = value; }
        public MinMaxCurve y { get => d.y; set => d.y = value; }
        public MinMaxCurve z { get => d.z; set => d.z = value; }
        public MinMaxCurve orbitalX { get => d.orbitalX; set => d.orbitalX = value; }
        public MinMaxCurve orbitalY { get => d.orbitalY; set => d.orbitalY = value; }
        public MinMaxCurve orbitalZ { get => d.orbitalZ; set => d.orbitalZ = value; }
        public MinMaxCurve radial { get => d.radial; set => d.radial = value; }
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

    public struct SizeBySpeedModule
    {
        readonly EnabledData d;

        internal SizeBySpeedModule(EnabledData d)
        {
            this.d = d;
        }

        public bool enabled { get => d.enabled; set => d.enabled = value; }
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
