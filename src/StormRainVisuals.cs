/*
 * Replaces the game's storm rain with a mod-owned copy of the outer rain particle system and
 * drives that copy. For rain storms, ApplyWeather builds or reuses the copy through
 * EnsureInitialized and applies the storm kind's profile. It then silences the two original rain
 * systems, sets the copy's emission from strength and the splash emission from intensity, and
 * marks the copy active. Tick keeps the copy's material matched to the source and, while active,
 * keeps it above the main camera with wind-driven velocity. Deactivate only stops emission, while
 * Shutdown also destroys the copy and forgets every cached reference; EnsureInitialized calls
 * Shutdown whenever a different source system is passed in.
 */
using System;

namespace BetterStorm;

internal static class StormRainVisuals
{
    private static readonly UnityEngine.Color RainColor =
        new(0.8455882f, 0.9552738f, 1.0f, 1.0f);
    /// <summary>
    /// The outer rain system the copy was cloned from; passing a different one to ApplyWeather
    /// triggers a rebuild.
    /// </summary>
    private static UnityEngine.ParticleSystem sourceOuterRain;
    private static UnityEngine.ParticleSystem customRain;
    /// <summary>
    /// The copy's renderer; sourceRenderer is the original's renderer, and RefreshMaterial mirrors
    /// its material onto this one.
    /// </summary>
    private static UnityEngine.ParticleSystemRenderer renderer;
    private static UnityEngine.ParticleSystemRenderer sourceRenderer;
    /// <summary>
    /// Set by ApplyWeather and cleared by Deactivate; Tick moves the rain only while this is set.
    /// </summary>
    private static bool active;

    internal static bool ApplyWeather(
        StormKind kind,
        float intensity,
        float strength,
        UnityEngine.ParticleSystem rain,
        UnityEngine.ParticleSystem outerRain,
        UnityEngine.ParticleSystem splash)
    {
        // Non-rain kinds return false here, before GetProfile, which would throw for them.
        if (!StormRainRules.IsRainStorm(kind) ||
            rain == null ||
            outerRain == null)
        {
            return false;
        }

        EnsureInitialized(outerRain);
        // EnsureInitialized leaves customRain null when the clone has no ParticleSystem.
        if (customRain == null)
            return false;

        var profile = StormRainRules.GetProfile(kind);
        var main = customRain.main;
        // The cap is never lowered below the live particle count, so the particles already alive
        // still fit; 20000 alive under the MagneticMist profile (cap 4000) keeps the cap at 20000.
        main.maxParticles = Math.Max(
            profile.MaximumParticles,
            customRain.particleCount);
        main.simulationSpeed = profile.SimulationSpeed;
        main.startSize = new UnityEngine.ParticleSystem.MinMaxCurve(
            profile.MinimumSize,
            profile.MaximumSize);
        if (renderer != null)
            renderer.lengthScale = profile.StreakLength;

        active = true;
        // The copy is placed and given velocity at once instead of waiting for the next Tick.
        UpdateMotion();
        CustomPrecipitationParticles.SetEmissionRate(rain, 0.0f);
        CustomPrecipitationParticles.SetEmissionRate(outerRain, 0.0f);
        // Emission scales with strength clamped to 0–1; Hurricane at strength 0.5 emits 7000 per
        // second.
        CustomPrecipitationParticles.SetEmissionRate(
            customRain,
            profile.Emission * UnityEngine.Mathf.Clamp01(strength));
        RainEffects.ApplySplashSettings(splash);
        // The splash rate follows intensity, not strength: 1000 per unit of intensity, times the
        // kind's multiplier.
        CustomPrecipitationParticles.SetEmissionRate(
            splash,
            intensity *
            1000.0f *
            RainEffects.GetEmissionMultiplier(kind));
        GameState.rainIntensity = intensity;
        return true;
    }

    internal static void Tick()
    {
        // Nothing to do until ApplyWeather has built a copy.
        if (customRain == null)
            return;

        RefreshMaterial();
        if (active)
            UpdateMotion();
    }

    internal static void Deactivate()
    {
        // SetEmissionRate does nothing for a null customRain, so this may run before any copy
        // exists; particles already emitted keep falling until their lifetime ends.
        CustomPrecipitationParticles.SetEmissionRate(customRain, 0.0f);
        active = false;
    }

    internal static void Shutdown()
    {
        Deactivate();
        // Cleared first so the particles vanish at once, because Destroy takes effect only at the
        // end of the frame.
        CustomPrecipitationParticles.Clear(customRain);
        if (customRain != null)
            UnityEngine.Object.Destroy(customRain.gameObject);
        sourceOuterRain = null;
        customRain = null;
        renderer = null;
        sourceRenderer = null;
    }

    private static void EnsureInitialized(UnityEngine.ParticleSystem source)
    {
        // The copy goes under the shifting world when there is one, so it moves with it; otherwise
        // it sits beside the source.
        var parent = Refs.shiftingWorld != null
                         ? Refs.shiftingWorld
                         : source.transform.parent;
        // With the same source and a live copy, the copy is only re-parented (keeping its world
        // position), and its simulation space and material are refreshed.
        if (customRain != null && sourceOuterRain == source)
        {
            if (customRain.transform.parent != parent)
                customRain.transform.SetParent(parent, true);

            CustomPrecipitationParticles.FollowWorldShifts(customRain);
            RefreshMaterial();
            return;
        }

        // Any other case, including a new source, tears down the old copy first.
        Shutdown();
        sourceOuterRain = source;

        var clone = UnityEngine.Object.Instantiate(
            source.gameObject,
            source.transform.position,
            UnityEngine.Quaternion.identity,
            parent);
        clone.name = "Better Storm Rain";
        clone.transform.localScale = UnityEngine.Vector3.one;
        // The clone carries the source's scripts and audio; they are switched off so only this
        // code drives it.
        CustomPrecipitationParticles.DisableInheritedComponents(clone);

        customRain = clone.GetComponent<UnityEngine.ParticleSystem>();
        if (customRain == null)
        {
            UnityEngine.Object.Destroy(clone);
            return;
        }

        renderer = clone.GetComponent<UnityEngine.ParticleSystemRenderer>();
        sourceRenderer =
            source.GetComponent<UnityEngine.ParticleSystemRenderer>();
        RefreshMaterial();

        var main = customRain.main;
        // At simulation speed 1, falling 25 units per second for 2–2.6 s covers 50–65 units, about
        // the 50-unit drop from spawn height down to camera level.
        main.startLifetime = new UnityEngine.ParticleSystem.MinMaxCurve(
            StormRainRules.MinimumLifetime,
            StormRainRules.MaximumLifetime);
        main.startSize3D = false;
        main.startSize = new UnityEngine.ParticleSystem.MinMaxCurve(
            StormRainRules.MinimumSize,
            StormRainRules.MaximumSize);

        var sizeOverLifetime = customRain.sizeOverLifetime;
        sizeOverLifetime.enabled = false;
        var sizeBySpeed = customRain.sizeBySpeed;
        sizeBySpeed.enabled = false;

        // Zero start speed and zero gravity leave all motion to velocityOverLifetime, which
        // UpdateMotion sets.
        main.startSpeed = new UnityEngine.ParticleSystem.MinMaxCurve(0.0f);
        main.gravityModifier = new UnityEngine.ParticleSystem.MinMaxCurve(
            StormRainRules.Gravity);
        // Each drop gets an alpha between 0.02 and 0.12, so the sheet of rain is faint and uneven.
        var minimumColor = RainColor;
        var maximumColor = RainColor;
        minimumColor.a = StormRainRules.MinimumAlpha;
        maximumColor.a = StormRainRules.MaximumAlpha;
        main.startColor = new UnityEngine.ParticleSystem.MinMaxGradient(
            minimumColor,
            maximumColor);
        CustomPrecipitationParticles.FollowWorldShifts(customRain);

        var shape = customRain.shape;
        shape.enabled = true;
        shape.shapeType =
            UnityEngine.ParticleSystemShapeType.Circle;
        shape.radius = StormRainRules.Radius;
        shape.radiusThickness = 1.0f;
        shape.arc = 360.0f;
        shape.scale = UnityEngine.Vector3.one;
        shape.position = UnityEngine.Vector3.zero;
        // The clone has identity rotation, so this 90° x rotation alone lays the Circle flat as a
        // horizontal disc of radius 120.
        shape.rotation = new UnityEngine.Vector3(90.0f, 0.0f, 0.0f);

        var noise = customRain.noise;
        noise.enabled = false;
        noise.separateAxes = true;
        noise.strengthX = new UnityEngine.ParticleSystem.MinMaxCurve(
            StormRainRules.Turbulence);
        noise.strengthY = new UnityEngine.ParticleSystem.MinMaxCurve(
            StormRainRules.Turbulence);
        noise.strengthZ = new UnityEngine.ParticleSystem.MinMaxCurve(
            StormRainRules.Turbulence);
        noise.frequency = StormRainRules.TurbulenceFrequency;
        noise.scrollSpeed = new UnityEngine.ParticleSystem.MinMaxCurve(
            StormRainRules.TurbulenceScrollSpeed);
        noise.damping = true;

        if (renderer != null)
        {
            // Stretch mode draws streaks. Their length comes from the profile's lengthScale,
            // because zero velocity and camera-velocity scales stop speed from adding to it.
            renderer.renderMode =
                UnityEngine.ParticleSystemRenderMode.Stretch;
            renderer.cameraVelocityScale = 0.0f;
            renderer.velocityScale = 0.0f;
            // A fraction of the viewport, so no drop draws larger than half the screen.
            renderer.maxParticleSize = StormRainRules.MaximumScreenSize;
        }
        IndoorPrecipitationExclusion.Attach(customRain);

        var emission = customRain.emission;
        emission.enabled = true;
        // Starts emitting nothing, and Clear removes any particles copied from the source;
        // ApplyWeather sets the real rate right after.
        CustomPrecipitationParticles.SetEmissionRate(customRain, 0.0f);
        customRain.Clear(true);
        customRain.Play(true);
    }

    private static void UpdateMotion()
    {
        // Re-centred on the camera every Tick so the disc follows the view; with no main camera
        // the copy keeps its last position.
        var camera = UnityEngine.Camera.main;
        if (camera != null)
        {
            customRain.transform.position =
                camera.transform.position +
                UnityEngine.Vector3.up * StormRainRules.SpawnHeight;
        }

        // Wind moves the drops sideways at 0.6 of its strength; the y velocity stays fixed at -25,
        // so wind never changes how fast drops fall.
        var directionalWind =
            Wind.currentWind * StormRainRules.WindInfluence;
        var velocity = customRain.velocityOverLifetime;
        velocity.enabled = true;
        // World space makes these axes world axes, whatever the copy's orientation.
        velocity.space = UnityEngine.ParticleSystemSimulationSpace.World;
        velocity.x = new UnityEngine.ParticleSystem.MinMaxCurve(
            directionalWind.x);
        velocity.y = new UnityEngine.ParticleSystem.MinMaxCurve(
            -StormRainRules.FallSpeed);
        velocity.z = new UnityEngine.ParticleSystem.MinMaxCurve(
            directionalWind.z);
    }

    private static void RefreshMaterial()
    {
        if (renderer == null || sourceRenderer == null)
            return;

        var material = sourceRenderer.sharedMaterial;
        // Assigned only when it differs, so the copy follows the source if the source's material
        // changes.
        if (material != null && renderer.sharedMaterial != material)
            renderer.sharedMaterial = material;
    }
}
