using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BetterStorm
{
    /// <summary>
    /// Drives the storms' precipitation from the game's rain controller: inside a rain storm the
    /// storm rain replaces the game's rain for that frame; anywhere else the game's rain runs.
    /// </summary>
    [HarmonyPatch(typeof(Rain), "Update")]
    internal static class RainEffects
    {
        private static ParticleSystem splashSystem;
        private static int splashCapacity;

        [HarmonyPrefix]
        private static bool Prefix(Rain __instance)
        {
            // Outside play the game's rain is left to the game, and nothing is built again.
            if (!GameState.playing)
            {
                return true;
            }

            bool inside = StormInfluenceService.TryGetCurrent(out StormInfluence influence);
            GentleSnowVisuals.Apply(inside, influence, __instance.outerRain);
            SandstormDirt.Apply(inside, influence, __instance.outerRain);

            float peakRain = 0f;
            float baseRain = inside ? BaseRain(influence, out peakRain) : 0f;
            float strength = StormRainRules.GetVisualStrength(baseRain, peakRain);
            // Returning false skips the game's rain update, which would set its own rates again,
            // and its rain sound, which is set here from the kind's volume instead.
            if (StormRainRules.ShouldUseStormRain(inside, influence.Kind, baseRain) &&
                StormRainVisuals.ApplyWeather(influence.Kind, baseRain, strength, __instance.rain, __instance.outerRain, __instance.splash))
            {
                AudioSource sound = __instance.outerRain.GetComponent<AudioSource>();
                if (sound != null)
                {
                    sound.volume = StormRainRules.GetProfile(influence.Kind).RainVolume * strength;
                }
                return false;
            }

            StormRainVisuals.Deactivate();
            RestoreRainSettings();
            return true;
        }

        /// <summary>
        /// The Magnetic Mist brings its own eased rain. Other storms fall from the region's cloudy
        /// rain at the cloudy border through its rain set's rain to the storm set's at the centre.
        /// </summary>
        private static float BaseRain(StormInfluence influence, out float peakRain)
        {
            if (influence.IsMagneticMist)
            {
                peakRain = MagneticMistRules.RainPeak;
                return MagneticMistRain.Current;
            }

            WeatherStorms storms = WeatherStorms.instance;
            Region region = GameplayRegionResolver.GetCurrentRegion();
            if (storms == null || region == null || region.cloudyWeather == null || region.rainWeather == null || region.stormWeather == null)
            {
                peakRain = 0f;
                return 0f;
            }

            peakRain = region.stormWeather.rain;
            return StormRainRules.GetBaseRain(influence.RainNormalizedDistance, StormAccess.CloudyBorder(storms), StormAccess.RainBorder(storms),
                                              region.cloudyWeather.rain, region.rainWeather.rain, peakRain);
        }

        /// <summary>
        /// Splashes scale with the storm's drops against the game's own storm rain.
        /// </summary>
        internal static float GetEmissionMultiplier(StormKind kind)
        {
            return StormRainRules.GetProfile(kind).Emission / StormRainRules.GetProfile(StormKind.Vanilla).Emission;
        }

        /// <summary>
        /// Squalls splash the most, so the splash cap grows by their share and their splashes are
        /// not cut short. The game's cap is kept for RestoreRainSettings.
        /// </summary>
        internal static void ApplySplashSettings(ParticleSystem splash)
        {
            if (splash == null || splash == splashSystem)
            {
                return;
            }

            RestoreRainSettings();
            ParticleSystem.MainModule main = splash.main;
            splashSystem = splash;
            splashCapacity = main.maxParticles;
            main.maxParticles = Mathf.CeilToInt(splashCapacity * GetEmissionMultiplier(StormKind.Squall));
        }

        internal static void RestoreRainSettings()
        {
            if (splashSystem != null)
            {
                ParticleSystem.MainModule main = splashSystem.main;
                main.maxParticles = splashCapacity;
            }
            splashSystem = null;
        }
    }

    internal static class GentleSnowVisuals
    {
        private const float SnowRate = 800f;
        private const float SnowFall = 2f;

        private static readonly ClonedPrecipitation snow = new ClonedPrecipitation(
            "Better Storm Snow", new Color(1f, 1f, 1f, 0.8f), 0.08f, 0.16f, StormRainRules.SpawnHeight, SnowFall, SnowRate);

        /// <summary>
        /// Snow thickens toward the core, drifting with the wind as the rain does.
        /// </summary>
        internal static void Apply(bool inside, StormInfluence influence, ParticleSystem outerRain)
        {
            float lerp = inside && influence.IsGentleSnow ? GentleSnowRules.GetSnowEmissionLerp(influence.CenterDistance) : 0f;
            snow.Emit(outerRain, SnowRate * lerp, Wind.currentWind * StormRainRules.WindInfluence);
        }

        internal static void Shutdown()
        {
            snow.Destroy();
        }
    }

    internal static class SandstormDirt
    {
        private const float SandRate = 3000f;
        private const float SandHeight = 5f;
        private const float SandFall = 1f;

        private static readonly ClonedPrecipitation sand = new ClonedPrecipitation(
            "Better Storm Sand", new Color(SandstormVisuals.Sand.r, SandstormVisuals.Sand.g, SandstormVisuals.Sand.b, 0.5f),
            0.05f, 0.15f, SandHeight, SandFall, SandRate);

        /// <summary>
        /// Sand blows at the full wind, thicker the deeper the player is in the sandstorm.
        /// </summary>
        internal static void Apply(bool inside, StormInfluence influence, ParticleSystem outerRain)
        {
            float lerp = inside && influence.IsSandstorm ? influence.WeatherLerp : 0f;
            sand.Emit(outerRain, SandRate * lerp, Wind.currentWind);
        }

        internal static void Reset()
        {
            sand.Destroy();
        }
    }

    /// <summary>
    /// One storm kind's own precipitation: a clone of the game's outer rain, built on first use and
    /// kept above the camera, falling from its height over its lifetime.
    /// </summary>
    internal sealed class ClonedPrecipitation
    {
        private readonly string name;
        private readonly Color colour;
        private readonly float minimumSize;
        private readonly float maximumSize;
        private readonly float height;
        private readonly float fall;
        private readonly float peakRate;
        private ParticleSystem system;

        internal ClonedPrecipitation(string name, Color colour, float minimumSize, float maximumSize, float height, float fall, float peakRate)
        {
            this.name = name;
            this.colour = colour;
            this.minimumSize = minimumSize;
            this.maximumSize = maximumSize;
            this.height = height;
            this.fall = fall;
            this.peakRate = peakRate;
        }

        /// <summary>
        /// Nothing is built while the rate is zero, so a session without the storm never clones.
        /// </summary>
        internal void Emit(ParticleSystem source, float rate, Vector3 drift)
        {
            if (system == null && (rate <= 0f || source == null || !Build(source)))
            {
                return;
            }

            Camera camera = Camera.main;
            if (camera != null)
            {
                system.transform.position = camera.transform.position + Vector3.up * height;
            }
            ParticleSystem.VelocityOverLifetimeModule velocity = system.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;
            velocity.x = drift.x;
            velocity.y = -fall;
            velocity.z = drift.z;
            CustomPrecipitationParticles.SetEmissionRate(system, rate);
        }

        private bool Build(ParticleSystem source)
        {
            Transform parent = Refs.shiftingWorld != null ? Refs.shiftingWorld : source.transform.parent;
            GameObject clone = Object.Instantiate(source.gameObject, source.transform.position, Quaternion.identity, parent);
            clone.name = name;
            CustomPrecipitationParticles.DisableInheritedComponents(clone);
            system = clone.GetComponent<ParticleSystem>();
            if (system == null)
            {
                Object.Destroy(clone);
                return false;
            }

            // A flake lives as long as its fall from the emitter's height takes.
            float lifetime = height / fall;
            ParticleSystem.MainModule main = system.main;
            main.startLifetime = lifetime;
            main.startSize = new ParticleSystem.MinMaxCurve(minimumSize, maximumSize);
            main.startSpeed = 0f;
            main.gravityModifier = 0f;
            main.startColor = colour;
            main.maxParticles = Mathf.CeilToInt(peakRate * lifetime);
            CustomPrecipitationParticles.FollowWorldShifts(system);

            ParticleSystem.ShapeModule shape = system.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = StormRainRules.Radius;
            shape.radiusThickness = 1f;
            shape.arc = 360f;
            shape.rotation = new Vector3(90f, 0f, 0f);
            IndoorPrecipitationExclusion.Attach(system);

            ParticleSystem.EmissionModule emission = system.emission;
            emission.enabled = true;
            CustomPrecipitationParticles.SetEmissionRate(system, 0f);
            system.Clear(true);
            system.Play(true);
            return true;
        }

        internal void Destroy()
        {
            if (system != null)
            {
                Object.Destroy(system.gameObject);
            }
            system = null;
        }
    }

    /// <summary>
    /// Keeps cloned precipitation out of the boats: drops inside a boat's colliders are removed.
    /// </summary>
    internal static class IndoorPrecipitationExclusion
    {
        private const float BoatScanSeconds = 5f;

        private static readonly List<ParticleSystem> attached = new List<ParticleSystem>();
        private static readonly List<BoatRefs> boats = new List<BoatRefs>();
        private static readonly Dictionary<BoatRefs, Collider[]> interiors = new Dictionary<BoatRefs, Collider[]>();
        private static float nextBoatScan;
        private static ParticleSystem.Particle[] buffer;

        /// <summary>
        /// The boats in the scene, found again every five seconds.
        /// </summary>
        internal static IReadOnlyCollection<BoatRefs> Boats
        {
            get
            {
                if (Time.unscaledTime >= nextBoatScan)
                {
                    nextBoatScan = Time.unscaledTime + BoatScanSeconds;
                    boats.Clear();
                    interiors.Clear();
                    boats.AddRange(Object.FindObjectsOfType<BoatRefs>());
                }
                return boats;
            }
        }

        internal static void Attach(ParticleSystem particles)
        {
            if (particles != null && !attached.Contains(particles))
            {
                attached.Add(particles);
            }
        }

        internal static void Tick()
        {
            attached.RemoveAll(particles => particles == null);
            if (attached.Count == 0 || Boats.Count == 0)
            {
                return;
            }

            foreach (ParticleSystem particles in attached)
            {
                ParticleSystem.MainModule main = particles.main;
                if (particles.particleCount == 0)
                {
                    continue;
                }
                if (buffer == null || buffer.Length < main.maxParticles)
                {
                    buffer = new ParticleSystem.Particle[main.maxParticles];
                }

                int count = particles.GetParticles(buffer);
                // Custom-space positions are local to that space, so they are moved to world space
                // before the boats are asked.
                Transform space = main.simulationSpace == ParticleSystemSimulationSpace.Custom ? main.customSimulationSpace : null;
                int kept = 0;
                for (int i = 0; i < count; i++)
                {
                    Vector3 position = space != null ? space.TransformPoint(buffer[i].position) : buffer[i].position;
                    if (!Indoors(position))
                    {
                        buffer[kept++] = buffer[i];
                    }
                }
                if (kept < count)
                {
                    particles.SetParticles(buffer, kept);
                }
            }
        }

        private static bool Indoors(Vector3 position)
        {
            foreach (BoatRefs boat in boats)
            {
                if (boat == null)
                {
                    continue;
                }
                if (!interiors.TryGetValue(boat, out Collider[] colliders))
                {
                    colliders = boat.GetComponentsInChildren<Collider>(true);
                    interiors[boat] = colliders;
                }
                foreach (Collider collider in colliders)
                {
                    if (collider != null && collider.bounds.Contains(position))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        internal static void ResetCaches()
        {
            attached.Clear();
            boats.Clear();
            interiors.Clear();
            nextBoatScan = 0f;
        }
    }
}
