/*
 * Adjusts fog density, cloud particle emission, live cloud particles and the skybox sun disk each
 * time Apply is called with the lower and upper cloud systems. Apply reads the current storm
 * influence and region once, then runs the doldrums, eye, magnetic mist, magnetic depth and gentle
 * snow steps in that order; Scale multiplies the existing emission rate, so steps that both apply
 * compound, while AtLeast only ever raises it. One half-second throttle is shared by every
 * live-cloud fade, one particle buffer by both particle routines, and lowFaded and sunDiskOff
 * remember what was changed so it can be restored once.
 */
using TFBGames;
using UnityEngine;

namespace BetterStorm
{
    // The effects the shared fog tint cannot reach: fog density, cloud
    // emission and live cloud particles per storm kind, and the skybox's
    // sun disk under the magnetic sky's cover.
    internal static class WeatherSkyModifiers
    {
        private const float CloudFadeSeconds = 10f;
        private const float CloudFadeInterval = 0.5f;
        /// <summary>
        /// Eye clearness by which the dissolve factor reaches 0: clearness 0 gives 1, 0.25 gives
        /// 0.5, and 0.5 or more gives 0, the shortest lifetime.
        /// </summary>
        private const float EyeCloudsGoneBy = 0.5f;
        // Eye cloud dissolve length, shorter than the ordinary fade.
        private const float EyeCloudFade = 3f;

        private static bool sunDiskOff;
        private static float nextCloudFade;
        /// <summary>
        /// Grown to the largest maxParticles seen and shared by both particle routines.
        /// </summary>
        private static ParticleSystem.Particle[] cloudBuffer;
        private const float FarFadeInterval = 0.25f;
        private static float nextFarFade;
        private static bool lowFaded;

        internal static void Apply(ParticleSystem lowerClouds, ParticleSystem upperClouds)
        {
            StormInfluence influenceValue;
            bool usable = StormInfluenceService.TryGetCurrent(out influenceValue);
            Region region = Weather.instance != null ? Weather.instance.currentRegion : null;
            if (usable && influenceValue.IsDoldrums)
            {
                RenderSettings.fogDensity *= DoldrumsRules.FogFactor(influenceValue.CenterDistance);
                float doldrumsCloud = DoldrumsRules.CloudFactor(influenceValue.CenterDistance);
                Scale(lowerClouds, doldrumsCloud);
                Scale(upperClouds, doldrumsCloud);
                // Live particles are only shortened while emission is cut, and at most once per
                // CloudFadeInterval.
                if (doldrumsCloud < 1f && Time.time >= nextCloudFade)
                {
                    nextCloudFade = Time.time + CloudFadeInterval;
                    FadeLiveClouds(lowerClouds, doldrumsCloud);
                    FadeLiveClouds(upperClouds, doldrumsCloud);
                }
            }

            if (usable && influenceValue.EyeClearness > 0f)
            {
                // Emission follows the overcast: clearness 0.3 leaves 70% of the rate.
                float overcast = 1f - influenceValue.EyeClearness;
                Scale(lowerClouds, overcast);
                Scale(upperClouds, overcast);
                // nextCloudFade is shared, so if an earlier step faded this frame, this one waits
                // for the next slot.
                if (Time.time >= nextCloudFade)
                {
                    nextCloudFade = Time.time + CloudFadeInterval;
                    // With a 20 s cloud lifetime, clearness 0.25 gives dissolve 0.5 and a lifetime
                    // cap of 11.5 s in FadeLiveClouds; from 0.5 on the cap is EyeCloudFade.
                    float dissolve = Mathf.InverseLerp(EyeCloudsGoneBy, 0f, influenceValue.EyeClearness);
                    FadeLiveClouds(lowerClouds, dissolve, EyeCloudFade);
                    FadeLiveClouds(upperClouds, dissolve, EyeCloudFade);
                }

                // Only the lower clouds are recolored, blending the region's storm cloud color
                // toward its clear one by clearness.
                if (lowerClouds != null && region != null && region.stormWeather != null && region.clearWeather != null)
                {
                    ParticleSystem.MainModule main = lowerClouds.main;
                    main.startColor = Color.Lerp(region.stormWeather.particles.cloudColor,
                        region.clearWeather.particles.cloudColor, influenceValue.EyeClearness);
                }
            }

            if (usable && influenceValue.IsMagneticMist)
            {
                // Unlike the doldrums step, the mist returns a new density computed from the
                // current one.
                RenderSettings.fogDensity = MagneticMistRules.MistFog(
                    RenderSettings.fogDensity, influenceValue.CenterDistance);
            }

            float m = MagneticSky.Depth;
            // Magnetic depth sets an emission floor derived from the region's clear and storm
            // cloud densities; upper clouds get twice that floor.
            if (m > 0f && region != null && region.clearWeather != null && region.stormWeather != null)
            {
                float target = MagneticMistRules.CoreCloudDensity(region.clearWeather.particles.cloudDensity,
                    region.stormWeather.particles.cloudDensity, m);
                AtLeast(lowerClouds, target);
                AtLeast(upperClouds, target * 2f);
            }

            // Zero outside gentle snow, so FadeFarLowClouds still runs a restoring pass after a
            // snowy stretch.
            float gentleSnow = usable && influenceValue.IsGentleSnow
                ? GentleSnowRules.Overcast(influenceValue.CenterDistance) : 0f;

            if (gentleSnow > 0f)
            {
                // Gentle snow halves the lower cloud emission at full overcast.
                float scale = Mathf.Lerp(1f, GentleSnowLightPatch.LowerClouds, gentleSnow);
                if (scale < 1f)
                {
                    Scale(lowerClouds, scale);
                    if (Time.time >= nextCloudFade)
                    {
                        nextCloudFade = Time.time + CloudFadeInterval;
                        FadeLiveClouds(lowerClouds, scale);
                    }
                }
            }

            // Called on every Apply even with no overcast, so particles faded earlier get their
            // alpha restored.
            FadeFarLowClouds(lowerClouds, gentleSnow);
            ApplySunDisk(MagneticSky.Cover);
        }

        // Fades lower cloud particles near the horizon (below 15 degrees
        // altitude fully, blending back by 30 degrees) by the overcast, and
        // restores them once the overcast is gone. Upper clouds are never
        // touched.
        private static void FadeFarLowClouds(ParticleSystem lowerClouds, float overcast)
        {
            bool faded = overcast > 0f;
            // Returns when nothing is faded now or before, or inside the quarter-second throttle.
            if (lowerClouds == null || (!faded && !lowFaded) || Time.time < nextFarFade)
            {
                return;
            }

            // The throttle is set before the camera check, so a missing camera also waits a full
            // interval.
            nextFarFade = Time.time + FarFadeInterval;
            Camera camera = Camera.main;
            if (camera == null)
            {
                return;
            }

            ParticleSystem.MainModule main = lowerClouds.main;
            if (cloudBuffer == null || cloudBuffer.Length < main.maxParticles)
            {
                cloudBuffer = new ParticleSystem.Particle[main.maxParticles];
            }

            int count = lowerClouds.GetParticles(cloudBuffer);
            // Local-space positions are moved into world space so the altitude is measured from
            // the camera.
            bool localSpace = main.simulationSpace == ParticleSystemSimulationSpace.Local;
            Transform tf = lowerClouds.transform;
            Vector3 eye = camera.transform.position;
            float startAlpha = main.startColor.color.a;
            float gentleFar = faded ? Mathf.Lerp(1f, GentleSnowLightPatch.LowFarAlpha, overcast) : 1f;
            for (int i = 0; i < count; i++)
            {
                Vector3 pos = localSpace ? tf.TransformPoint(cloudBuffer[i].position) : cloudBuffer[i].position;
                float dx = pos.x - eye.x;
                float dz = pos.z - eye.z;
                // Elevation angle in degrees above the camera's horizontal plane.
                float altitude = Mathf.Atan2(pos.y - eye.y, Mathf.Sqrt(dx * dx + dz * dz)) * Mathf.Rad2Deg;
                float gentle = Mathf.Lerp(gentleFar, 1f, Mathf.InverseLerp(GentleSnowLightPatch.LowFadeLow, GentleSnowLightPatch.LowFadeHigh, altitude));
                Color32 baked = cloudBuffer[i].startColor;
                // Alpha is rebuilt from the system's start alpha rather than the particle's own,
                // so repeated passes do not compound and a pass with zero overcast (gentle 1)
                // writes the start alpha back.
                baked.a = (byte)Mathf.RoundToInt(Mathf.Clamp01(startAlpha * gentle) * 255f);
                cloudBuffer[i].startColor = baked;
            }

            if (count > 0)
            {
                lowerClouds.SetParticles(cloudBuffer, count);
            }

            // Recorded only after a pass runs, so a throttled call cannot drop the restoring pass.
            lowFaded = faded;
        }

        // Shrinks the skybox's sun by the cover and switches the sun disk
        // off at full cover, back on once the cover drops.
        private static void ApplySunDisk(float m)
        {
            Material skybox = RenderSettings.skybox;
            if (skybox == null)
            {
                return;
            }

            if (m > 0f && skybox.HasProperty("_SunSize"))
            {
                // Sun size is multiplied by the visible share: cover 0.4 leaves 60% of the size
                // the material holds at that moment.
                skybox.SetFloat("_SunSize", skybox.GetFloat("_SunSize") * (1f - m));
            }

            // Near-full cover swaps to the no-disk keyword; sunDiskOff makes the switch back
            // happen once, when cover falls below 0.999.
            if (m >= 0.999f)
            {
                skybox.DisableKeyword("_SUNDISK_HIGH_QUALITY");
                skybox.DisableKeyword("_SUNDISK_SIMPLE");
                skybox.EnableKeyword("_SUNDISK_NONE");
                sunDiskOff = true;
            }
            else if (sunDiskOff)
            {
                skybox.DisableKeyword("_SUNDISK_NONE");
                skybox.EnableKeyword("_SUNDISK_HIGH_QUALITY");
                sunDiskOff = false;
            }
        }

        private static void Scale(ParticleSystem particles, float k)
        {
            if (particles == null)
            {
                return;
            }

            ParticleSystem.EmissionModule emission = particles.emission;
            // Multiplies the current constant rate, so several Scale calls in one Apply compound.
            emission.rateOverTime = emission.rateOverTime.constant * k;
        }

        // Ages live particles: each particle's remaining lifetime is folded
        // down to the target so clouds ease out instead of cutting.
        private static void FadeLiveClouds(ParticleSystem particles, float factor, float fadeSeconds = CloudFadeSeconds)
        {
            if (particles == null)
            {
                return;
            }

            if (particles.particleCount == 0)
            {
                return;
            }

            ParticleSystem.MainModule main = particles.main;
            // target caps remaining lifetime: factor 0 gives fadeSeconds, factor 1 the longest
            // start lifetime (at least fadeSeconds).
            float target = Mathf.Lerp(fadeSeconds, Mathf.Max(fadeSeconds, main.startLifetime.constantMax), factor);
            if (cloudBuffer == null || cloudBuffer.Length < main.maxParticles)
            {
                cloudBuffer = new ParticleSystem.Particle[main.maxParticles];
            }

            int count = particles.GetParticles(cloudBuffer);
            bool changed = false;
            for (int i = 0; i < count; i++)
            {
                float remaining = cloudBuffer[i].remainingLifetime;
                // Only particles with more life than the cap are shortened; none is lengthened.
                if (remaining > target)
                {
                    // Scaling start lifetime by the same ratio keeps each particle's progress:
                    // start 20, remaining 15 and cap 10 give start 13.3, still a quarter through.
                    cloudBuffer[i].startLifetime *= target / remaining;
                    cloudBuffer[i].remainingLifetime = target;
                    changed = true;
                }
            }

            if (changed)
            {
                // Written back only when some particle changed.
                particles.SetParticles(cloudBuffer, count);
            }
        }

        // Raises the emission rate to at least the given rate.
        private static void AtLeast(ParticleSystem particles, float rate)
        {
            if (particles == null)
            {
                return;
            }

            ParticleSystem.EmissionModule emission = particles.emission;
            // Only raises the rate; a higher current rate is kept.
            if (emission.rateOverTime.constant < rate)
            {
                emission.rateOverTime = rate;
            }
        }
    }
}
