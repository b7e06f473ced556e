/*
 * Takes over the game's lightning strike with a Harmony prefix. When the plugin instance exists,
 * the prefix always returns false, so the strike runs here in place of the original. It picks a
 * lightning profile from the owning storm controller or the vanilla default, resets the cooldown,
 * places the strike, schedules thunder and flashes the light. Thunder goes through
 * ThunderPoolRegistry, which keeps one ThunderEmitterPool per lightning object, created on first
 * use from an AudioSource found on that object. The registry can stop one storm's pools or dispose
 * of them all. GlobalLightningSettings then applies the light type, colour and shadow strength
 * that every flash shares.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace BetterStorm;

[HarmonyPatch(typeof(WanderingStormLightning), "LightningStrike")]
internal static class UniversalLightningPatch
{
    [HarmonyPrefix]
    private static bool Prefix(WanderingStormLightning __instance)
    {
        var plugin = BetterStormPlugin.Instance;
        // Without a plugin instance the original method runs unchanged.
        if (plugin == null)
            return true;

        var controller = __instance.GetComponentInParent<ModStormController>();
        if (controller != null)
        {
            // A storm that fails IsEnabled or has no lightning support skips the strike entirely,
            // the original method included.
            if (!plugin.IsEnabled(controller.Definition.Id) ||
                !controller.Definition.SupportsLightning)
            {
                return false;
            }
        }

        // Strikes with no ModStormController above them use the vanilla profile.
        var profile = controller != null
                          ? controller.Definition.Lightning
                          : StormCatalog.VanillaLightning;
        // The 0.01 floor guards against a zero or negative interval. The next strike waits a
        // random one to three intervals, so an interval of 5 gives 5–15.
        var interval = UnityEngine.Mathf.Max(0.01f, profile.Interval);
        StormAccess.LightningCooldown.Invoke(__instance) =
            UnityEngine.Random.Range(interval, interval * 3.0f);

        var eye = __instance.GetComponentInParent<StormEye>();
        // The eye's x scale converts the shape's world distances into local units; the tiny floor
        // prevents dividing by zero.
        var eyeScale = eye != null
                           ? UnityEngine.Mathf.Max(0.0001f, eye.transform.lossyScale.x)
                           : 1.0f;
        // With an eye, the offset comes from StormEyeShape.StrikeOffset using the storm edge and
        // outer strike radii in local units; otherwise it is a random point within SpawnRadius of
        // the centre.
        var offset = eye != null && eye.Shape != null && eye.Shape.HasEye
                         ? StormEyeShape.StrikeOffset(
                               UnityEngine.Random.value,
                               UnityEngine.Random.value,
                               eye.Shape.StormEdge / eyeScale,
                               eye.Shape.StrikeOuter / eyeScale)
                         : UnityEngine.Random.insideUnitCircle * profile.SpawnRadius;
        // The 2D offset maps to local x and z, with the profile's strike height on y.
        __instance.transform.localPosition = new UnityEngine.Vector3(
            offset.x,
            profile.StrikeHeight,
            offset.y);

        var position = __instance.transform.position;
        // With no observer there is no thunder and no flash; the strike is only repositioned.
        if (Refs.observerMirror == null)
            return false;

        var distance = UnityEngine.Vector3.Distance(
            position,
            Refs.observerMirror.transform.position);
        // Sound travels 340 units per second, less a 1.47 s head start, floored at zero: 1000
        // units away gives about 1.47 s, and anything within about 500 units plays at once.
        var thunderDelay = UnityEngine.Mathf.Max(0.0f, distance / 340.0f - 1.47f);
        if (distance <= profile.SchedulingDistance)
        {
            // Strikes beyond 1600 units use the far clips.
            var clips = distance > 1600.0f ? __instance.farThunders : __instance.closeThunders;
            if (clips != null && clips.Length > 0)
            {
                var clip = clips[UnityEngine.Random.Range(0, clips.Length)];
                ThunderPoolRegistry.Play(
                    __instance,
                    position,
                    clip,
                    thunderDelay,
                    profile.AudioSourceMaxDistance);
            }
        }

        // Falls back to components on the object itself when the cached references are empty.
        var light = StormAccess.LightningLight.Invoke(__instance);
        if (light == null)
            light = __instance.GetComponent<UnityEngine.Light>();
        var particles = StormAccess.LightningParticles.Invoke(__instance);
        if (particles == null)
            particles = __instance.GetComponent<UnityEngine.ParticleSystem>();
        if (light != null)
        {
            light.range = profile.LightRange;
            StormAccess.LightningIntensity.Invoke(__instance) = profile.LightIntensity;
            // The profile's range and intensity are applied first, then the shared settings.
            GlobalLightningSettings.ApplyToLight(light);
        }

        // Beyond VisualMaximum the light keeps its new settings but is not switched on and no
        // particles play.
        if (light != null && particles != null && distance <= profile.VisualMaximum)
        {
            light.enabled = true;
            light.intensity = profile.LightIntensity;
            StormAccess.LightningLightTimer.Invoke(__instance) = 0.0f;
            particles.Play();
        }

        // The original method never runs once the plugin exists.
        return false;
    }
}

internal static class ThunderPoolRegistry
{
    /// <summary>
    /// Keyed by lightning object; entries are never removed individually, and Shutdown clears them
    /// all.
    /// </summary>
    private static readonly Dictionary<WanderingStormLightning, ThunderEmitterPool> Pools =
        new();

    internal static void Play(
        WanderingStormLightning owner,
        UnityEngine.Vector3 fixedWorldPosition,
        UnityEngine.AudioClip clip,
        float delay,
        float maximumDistance)
    {
        if (owner == null || clip == null)
            return;

        // A missing or null entry builds a pool whose template is LightningAudio1, else
        // LightningAudio2, else the object's first AudioSource.
        if (!Pools.TryGetValue(owner, out var pool) || pool == null)
        {
            var existing = StormAccess.LightningAudio1.Invoke(owner);
            if (existing == null)
                existing = StormAccess.LightningAudio2.Invoke(owner);
            if (existing == null)
            {
                var sources = owner.GetComponents<UnityEngine.AudioSource>();
                if (sources.Length != 0)
                    existing = sources[0];
            }

            // With no template the thunder is dropped and no pool is stored, so the search repeats
            // on the next strike.
            if (existing == null)
                return;

            pool = new ThunderEmitterPool(owner, existing);
            Pools[owner] = pool;
        }

        pool.Play(fixedWorldPosition, clip, delay, maximumDistance);
    }

    /// <summary>
    /// Only stops playback; the pools and their sources stay for reuse.
    /// </summary>
    internal static void Reset(ModStormController? controller)
    {
        if (controller == null)
            return;

        foreach (var lightning in controller.GetComponentsInChildren<
                     WanderingStormLightning>(true))
        {
            if (Pools.TryGetValue(lightning, out var pool))
                pool.StopAll();
        }
    }

    internal static void Shutdown()
    {
        // Destroys every pooled emitter; a later Play call builds new pools from scratch.
        foreach (var pool in Pools.Values)
            pool?.Dispose();
        Pools.Clear();
    }
}

/// <summary>
/// A few thunder sources per lightning object, copied from its own source. Each thunder plays from
/// the fixed world point of its strike, so overlapping thunders use separate sources.
/// </summary>
internal sealed class ThunderEmitterPool
{
    /// <summary>
    /// At most four sources per lightning object; a fifth overlapping thunder cuts off one of them
    /// in rotation.
    /// </summary>
    private const int Size = 4;

    private readonly WanderingStormLightning owner;
    private readonly UnityEngine.AudioSource template;
    private readonly List<UnityEngine.AudioSource> sources = new();
    /// <summary>
    /// Index of the source most recently reused by rotation.
    /// </summary>
    private int next;

    internal ThunderEmitterPool(WanderingStormLightning owner, UnityEngine.AudioSource template)
    {
        this.owner = owner;
        this.template = template;
    }

    internal void Play(UnityEngine.Vector3 fixedWorldPosition, UnityEngine.AudioClip clip, float delay, float maximumDistance)
    {
        var source = Take();
        // The shifting world carries the point along when the world recentres.
        if (Refs.shiftingWorld != null && source.transform.parent != Refs.shiftingWorld)
            source.transform.SetParent(Refs.shiftingWorld, true);
        // Set after re-parenting, so the source sits exactly at the strike point whatever its new
        // parent.
        source.transform.position = fixedWorldPosition;
        source.clip = clip;
        // Fully 3D and fading linearly to silence at the profile's distance.
        source.spatialBlend = 1.0f;
        source.rolloffMode = UnityEngine.AudioRolloffMode.Linear;
        source.maxDistance = maximumDistance;
        // PlayDelayed starts this source's clip after the delay, which matches the sound's travel
        // time.
        source.PlayDelayed(delay);
    }

    /// <summary>
    /// A free source, a new one while the pool is short of its size, else the next one in turn.
    /// </summary>
    private UnityEngine.AudioSource Take()
    {
        // Unity's == treats destroyed sources as null, so they are removed before any reuse.
        sources.RemoveAll(source => source == null);
        foreach (var source in sources)
        {
            if (!source.isPlaying)
                return source;
        }

        // A new emitter has no parent until Play moves it under the shifting world.
        if (sources.Count < Size)
        {
            var emitter = new UnityEngine.GameObject("Better Storm thunder (" + (owner != null ? owner.name : "lightning") + ")");
            var source = emitter.AddComponent<UnityEngine.AudioSource>();
            source.playOnAwake = false;
            // Only level, pitch, priority, Doppler and minimum distance come from the template;
            // spatial blend, rolloff and maximum distance are set on each Play.
            if (template != null)
            {
                source.volume = template.volume;
                source.pitch = template.pitch;
                source.priority = template.priority;
                source.dopplerLevel = template.dopplerLevel;
                source.minDistance = template.minDistance;
            }
            sources.Add(source);
            return source;
        }

        // All four sources are busy, so the index advances cyclically (3 wraps to 0) and that
        // source is stopped for reuse; the count here is at least four, so the modulo never
        // divides by zero.
        next = (next + 1) % sources.Count;
        sources[next].Stop();
        return sources[next];
    }

    internal void StopAll()
    {
        foreach (var source in sources)
        {
            if (source != null)
                source.Stop();
        }
    }

    internal void Dispose()
    {
        foreach (var source in sources)
        {
            // Destroys the whole emitter object, not just its AudioSource.
            if (source != null)
                UnityEngine.Object.Destroy(source.gameObject);
        }
        sources.Clear();
    }
}

/// <summary>
/// What every lightning flash shares, after its profile's range and intensity are set.
/// </summary>
internal static class GlobalLightningSettings
{
    private static readonly UnityEngine.Color FlashColour = new(0.85f, 0.9f, 1.0f, 1.0f);

    internal static void ApplyToLight(UnityEngine.Light light)
    {
        // A point light spreads the profile's range equally in every direction.
        light.type = UnityEngine.LightType.Point;
        light.color = FlashColour;
        // A flash is too short for its shadows to read.
        light.shadowStrength = 0.0f;
    }
}
