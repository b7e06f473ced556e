// Stand-in for the Unity engine: ParticleSystem, its particles and a plain emission simulation.
// The module settings live in plain objects held in private fields, so Instantiate's field copy clones them.
using System.Collections.Generic;

namespace UnityEngine;

public sealed partial class ParticleSystem : Component
{
    static readonly List<ParticleSystem> all = new List<ParticleSystem>();

    MainData mainData = new MainData();
    EmissionData emissionData = new EmissionData();
    ShapeData shapeData = new ShapeData();
    VelocityData velocityData = new VelocityData();
    SizeData sizeData = new SizeData();
    EnabledData rotationData = new EnabledData();
    ColorData colorData = new ColorData();
    // Run-time state is not cloned: a copy starts empty, as in Unity.
    [System.NonSerialized] List<Particle> particles = new List<Particle>();
    [System.NonSerialized] bool playing;
    [System.NonSerialized] bool paused;
    [System.NonSerialized] float systemTime;
    [System.NonSerialized] float emitCarry;

    public ParticleSystem()
    {
        Register();
    }

    public struct Particle
    {
        public Vector3 position { get; set; }
        public Vector3 velocity { get; set; }
        public Color32 startColor { get; set; }
        public float startSize { get; set; }
        public float startLifetime { get; set; }
        public float remainingLifetime { get; set; }
        public uint randomSeed { get; set; }
    }

    public MainModule main => new MainModule(mainData);
    public EmissionModule emission => new EmissionModule(emissionData);
    public ShapeModule shape => new ShapeModule(shapeData);
    public NoiseModule noise => new NoiseModule();
    public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(velocityData);
    public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(sizeData);
    public SizeBySpeedModule sizeBySpeed => new SizeBySpeedModule();
    public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(rotationData);
    public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(colorData);

    public int particleCount => particles.Count;

    public void Play()
    {
        Play(true);
    }

    public void Play(bool withChildren)
    {
        foreach (var ps in Family(withChildren))
        {
            // A paused system resumes where it was; a stopped one starts a new cycle.
            if (!ps.playing && !ps.paused)
            {
                ps.systemTime = 0f;
                ps.emitCarry = 0f;
            }
            ps.playing = true;
            ps.paused = false;
        }
    }

    public void Stop()
    {
        Stop(true);
    }

    // Unity's default stop behaviour: emission ends, live particles run out their lifetime.
    public void Stop(bool withChildren)
    {
        foreach (var ps in Family(withChildren))
        {
            ps.playing = false;
            ps.paused = false;
        }
    }

    public void Clear(bool withChildren)
    {
        foreach (var ps in Family(withChildren))
        {
            ps.particles.Clear();
        }
    }

    // Fast-forwards, then leaves the system paused as Unity does. Births carry their own age,
    // so one step of any length is exact and fixedTimeStep changes nothing.
    public void Simulate(float t, bool withChildren, bool restart, bool fixedTimeStep)
    {
        foreach (var ps in Family(withChildren))
        {
            if (restart)
            {
                ps.particles.Clear();
                ps.systemTime = 0f;
                ps.emitCarry = 0f;
            }
            ps.Step(t, true);
            ps.playing = false;
            ps.paused = true;
        }
    }

    public int GetParticles(Particle[] particles)
    {
        int count = Mathf.Min(this.particles.Count, particles.Length);
        this.particles.CopyTo(0, particles, 0, count);
        return count;
    }

    public void SetParticles(Particle[] particles, int size)
    {
        this.particles.Clear();
        for (int i = 0; i < size && i < particles.Length; i++)
        {
            this.particles.Add(particles[i]);
        }
    }

    internal static void SimulateAll(float deltaTime)
    {
        all.RemoveAll(ps => ps == null);
        foreach (var ps in all.ToArray())
        {
            if (!ps.paused && (ps.playing || ps.particles.Count > 0) && ps.gameObject.activeInHierarchy)
            {
                ps.Step(deltaTime, ps.playing);
            }
        }
    }

    void OnEnable()
    {
        Register();
        if (mainData.playOnAwake)
        {
            Play(false);
        }
    }

    void Register()
    {
        if (!all.Contains(this))
        {
            all.Add(this);
        }
    }

    ParticleSystem[] Family(bool withChildren)
    {
        return withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
    }

    // Positions are kept in the simulation space's frame: null means world.
    Transform Frame => mainData.simulationSpace == ParticleSystemSimulationSpace.Local ? transform
        : mainData.simulationSpace == ParticleSystemSimulationSpace.Custom ? mainData.customSimulationSpace : null;

    void Step(float dt, bool emit)
    {
        dt *= mainData.simulationSpeed;
        if (dt <= 0f)
        {
            return;
        }

        Transform frame = Frame;
        Quaternion frameRotation = frame == null ? Quaternion.identity : frame.rotation;
        Quaternion velocityRotation = velocityData.space == ParticleSystemSimulationSpace.World ? Quaternion.identity : transform.rotation;
        Quaternion toFrame = Quaternion.Inverse(frameRotation) * velocityRotation;

        int alive = 0;
        for (int i = 0; i < particles.Count; i++)
        {
            Particle p = particles[i];
            p.remainingLifetime -= dt;
            if (p.remainingLifetime <= 0f)
            {
                continue;
            }
            if (velocityData.enabled)
            {
                p.velocity = toFrame * VelocityOf(p);
            }
            p.position += p.velocity * dt;
            particles[alive++] = p;
        }
        particles.RemoveRange(alive, particles.Count - alive);

        float before = systemTime;
        systemTime += dt;
        // The rate is read once, at time 0 and with the top of its range, so a curve's later keys
        // and the lower constant of a range never take effect; Unity reads the rate curve across
        // each cycle.
        float rate = emissionData.rateOverTime.Evaluate(0f, 1f);
        if (!emit || !emissionData.enabled || rate <= 0f)
        {
            FinishCycle();
            return;
        }

        // A one-shot system emits only until its duration is over.
        float emitTime = mainData.loop ? dt : Mathf.Clamp(mainData.duration - before, 0f, dt);
        float carried = emitCarry;
        emitCarry += rate * emitTime;
        int births = (int)emitCarry;
        emitCarry -= births;
        for (int k = 1; k <= births; k++)
        {
            // The k-th birth happened when the carried count reached k; it has aged since.
            float age = dt - (k - carried) / rate;
            if (particles.Count < mainData.maxParticles)
            {
                Birth(age, frame, toFrame);
            }
        }
        FinishCycle();
    }

    void FinishCycle()
    {
        if (playing && !mainData.loop && systemTime >= mainData.duration && particles.Count == 0)
        {
            playing = false;
        }
    }

    void Birth(float age, Transform frame, Quaternion toFrame)
    {
        float life = mainData.startLifetime.Evaluate(0f, Random.value);
        if (life <= age)
        {
            return;
        }

        Vector3 world = transform.position + ShapeOffset();
        var p = new Particle
        {
            randomSeed = (uint)Random.Range(0, int.MaxValue),
            startLifetime = life,
            remainingLifetime = life - age,
            startSize = mainData.startSize.Evaluate(0f, Random.value),
            startColor = mainData.startColor.Evaluate(Random.value, Random.value),
            position = frame == null ? world : frame.InverseTransformPoint(world)
        };
        // Velocity comes only from velocity over lifetime, so with that module off a particle
        // never moves; in Unity its start speed carries it away from the shape.
        if (velocityData.enabled)
        {
            p.velocity = toFrame * VelocityOf(p);
        }
        p.position += p.velocity * age;
        particles.Add(p);
    }

    // A point of the shape's ring (radius, radiusThickness, arc) in the horizontal plane.
    Vector3 ShapeOffset()
    {
        // shapeType, angle, length, rotation and scale are not read, and the transform's rotation
        // and scale are not applied, so every shape emits from this flat ring; in Unity they set
        // where and in which direction particles leave.
        if (!shapeData.enabled)
        {
            return Vector3.zero;
        }
        float inner = 1f - Mathf.Clamp01(shapeData.radiusThickness);
        float r = shapeData.radius * Mathf.Sqrt(Random.Range(inner * inner, 1f));
        float a = Random.Range(0f, shapeData.arc) * Mathf.Deg2Rad;
        return shapeData.position + new Vector3(r * Mathf.Cos(a), 0f, r * Mathf.Sin(a));
    }

    // Velocity over lifetime in its own space, read at the particle's age with its own random share.
    Vector3 VelocityOf(Particle p)
    {
        float t = 1f - p.remainingLifetime / Mathf.Max(p.startLifetime, 1e-6f);
        float k = (p.randomSeed & 0xFFFF) / 65535f;
        return new Vector3(velocityData.x.Evaluate(t, k), velocityData.y.Evaluate(t, k), velocityData.z.Evaluate(t, k));
    }
}
