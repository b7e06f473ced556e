/*
 * Builds reflection accessors, once and in static initialisers, for private fields of the game's
 * Wind, WeatherStorms, WanderingStorm, RegionBlender and WanderingStormLightning classes, looked
 * up by field name. Each FieldRef takes an instance and returns a reference to that instance's
 * field. Callers can therefore read it or assign to it directly, for example
 * StormAccess.Radius(storm) = 500f, with no boxing and no GetValue/SetValue calls.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BetterStorm
{
    /// <summary>
    /// The game's private fields the plugin reads and writes, resolved once by name.
    /// </summary>
    internal static class StormAccess
    {
        internal static readonly AccessTools.FieldRef<Wind, float> WindTimer = AccessTools.FieldRefAccess<Wind, float>("windTimer");
        internal static readonly AccessTools.FieldRef<Wind, float> GustTimer = AccessTools.FieldRefAccess<Wind, float>("gustTimer");

        internal static readonly AccessTools.FieldRef<WeatherStorms, WeatherSet> BlendedSet = AccessTools.FieldRefAccess<WeatherStorms, WeatherSet>("blendedSet");
        /// <summary>
        /// Returns a reference to the game's own array, not a copy, so writing an element through
        /// it changes the storms that WeatherStorms holds.
        /// </summary>
        internal static readonly AccessTools.FieldRef<WeatherStorms, WanderingStorm[]> Storms = AccessTools.FieldRefAccess<WeatherStorms, WanderingStorm[]>("storms");
        internal static readonly AccessTools.FieldRef<WeatherStorms, Transform> Player = AccessTools.FieldRefAccess<WeatherStorms, Transform>("player");
        /// <summary>
        /// Assigning through this reference changes which storm the WeatherStorms instance holds in
        /// its currentStorm field.
        /// </summary>
        internal static readonly AccessTools.FieldRef<WeatherStorms, WanderingStorm> CurrentStorm = AccessTools.FieldRefAccess<WeatherStorms, WanderingStorm>("currentStorm");
        internal static readonly AccessTools.FieldRef<WeatherStorms, float> CloudyBorder = AccessTools.FieldRefAccess<WeatherStorms, float>("cloudyBorder");
        internal static readonly AccessTools.FieldRef<WeatherStorms, float> RainBorder = AccessTools.FieldRefAccess<WeatherStorms, float>("rainBorder");
        internal static readonly AccessTools.FieldRef<WeatherStorms, float> CurrentStormRange = AccessTools.FieldRefAccess<WeatherStorms, float>("currentStormRange");

        internal static readonly AccessTools.FieldRef<WanderingStorm, ParticleSystem> BottomParticles = AccessTools.FieldRefAccess<WanderingStorm, ParticleSystem>("bottomParticles");
        internal static readonly AccessTools.FieldRef<WanderingStorm, float> ParticleDistance = AccessTools.FieldRefAccess<WanderingStorm, float>("particleDistance");
        internal static readonly AccessTools.FieldRef<WanderingStorm, float> Radius = AccessTools.FieldRefAccess<WanderingStorm, float>("radius");

        /// <summary>
        /// Kept as a FieldInfo rather than a typed FieldRef, so callers go through GetValue and
        /// SetValue with the value boxed as object.
        /// </summary>
        internal static readonly FieldInfo RegionBlenderTargetRegion = AccessTools.Field(typeof(RegionBlender), "targetRegion");

        internal static readonly AccessTools.FieldRef<WanderingStormLightning, float> LightningCooldown = AccessTools.FieldRefAccess<WanderingStormLightning, float>("cooldown");
        internal static readonly AccessTools.FieldRef<WanderingStormLightning, Light> LightningLight = AccessTools.FieldRefAccess<WanderingStormLightning, Light>("lightningLight");
        internal static readonly AccessTools.FieldRef<WanderingStormLightning, ParticleSystem> LightningParticles = AccessTools.FieldRefAccess<WanderingStormLightning, ParticleSystem>("lightningParticles");
        internal static readonly AccessTools.FieldRef<WanderingStormLightning, float> LightningIntensity = AccessTools.FieldRefAccess<WanderingStormLightning, float>("intensity");
        internal static readonly AccessTools.FieldRef<WanderingStormLightning, float> LightningLightTimer = AccessTools.FieldRefAccess<WanderingStormLightning, float>("lightTimer");
        internal static readonly AccessTools.FieldRef<WanderingStormLightning, AudioSource> LightningAudio1 = AccessTools.FieldRefAccess<WanderingStormLightning, AudioSource>("audio1");
        internal static readonly AccessTools.FieldRef<WanderingStormLightning, AudioSource> LightningAudio2 = AccessTools.FieldRefAccess<WanderingStormLightning, AudioSource>("audio2");
    }
}
