/*
 * Fixed tuning for storm rain. StormRainProfile bundles the emission, streak, speed, size and
 * volume values for one storm kind, and StormRainRules holds the shared constants and the pure
 * functions that choose and scale rain. ShouldUseStormRain decides whether storm rain applies, and
 * GetProfile picks the tuning for a kind. GetBaseRain turns distance from the storm into a rain
 * amount, and GetVisualStrength maps that amount onto 0–1 of the peak. The profile constructor
 * derives its particle cap from its own emission, so the cap always tracks the rate.
 */
using System;

namespace BetterStorm;

internal readonly struct StormRainProfile
{
    internal readonly float Emission;
    internal readonly int MaximumParticles;
    internal readonly float StreakLength;
    internal readonly float SimulationSpeed;
    internal readonly float MinimumSize;
    internal readonly float MaximumSize;
    internal readonly float RainVolume;

    internal StormRainProfile(
        float emission,
        float streakLength,
        float simulationSpeed,
        float minimumSize,
        float maximumSize,
        float rainVolume)
    {
        Emission = emission;
        // The cap is computed from the emission rather than passed in; Vanilla's 7000 gives 22000.
        MaximumParticles = StormRainRules.CalculateParticleCapacity(emission);
        StreakLength = streakLength;
        SimulationSpeed = simulationSpeed;
        MinimumSize = minimumSize;
        MaximumSize = maximumSize;
        RainVolume = rainVolume;
    }
}

internal static class StormRainRules
{
    internal const float Radius = 120.0f;
    internal const float SpawnHeight = 50.0f;
    internal const float MinimumLifetime = 2.0f;
    internal const float MaximumLifetime = 2.6f;
    internal const float MinimumSize = 0.04f;
    internal const float MaximumSize = 0.1f;
    internal const float MinimumAlpha = 0.02f;
    internal const float MaximumAlpha = 0.12f;
    internal const float FallSpeed = 25.0f;
    internal const float WindInfluence = 0.6f;
    internal const float Gravity = 0.0f;
    internal const float MaximumScreenSize = 0.5f;
    internal const float Turbulence = 0.0f;
    internal const float TurbulenceFrequency = 0.22f;
    internal const float TurbulenceScrollSpeed = 0.2f;

    internal static int CalculateParticleCapacity(float emission)
    {
        // The number of particles alive at once is about the rate times the longest lifetime; 20%
        // headroom is added and the result rounded up to whole blocks of 2000. For example, 7000 ×
        // 2.6 × 1.2 = 21840 is 10.92 blocks, so 11 blocks and 22000 particles, and 1200 gives
        // 3744, so 4000. An emission of zero gives 0.
        var blocks = Math.Ceiling(emission * MaximumLifetime * 1.2d / 2000.0d);
        return (int)blocks * 2000;
    }

    internal static bool IsRainStorm(StormKind kind) =>
        kind is StormKind.Vanilla
             or StormKind.Squall
             or StormKind.Hurricane
             or StormKind.MagneticMist;

    internal static bool ShouldUseStormRain(
        bool insideStorm,
        StormKind kind,
        float baseRain)
    {
        // All three conditions must hold; a zero base rain, which GetBaseRain returns at or beyond
        // the cloudy border, turns storm rain off.
        return insideStorm && IsRainStorm(kind) && baseRain > 0.0f;
    }

    /// <summary>
    /// Covers exactly the four kinds IsRainStorm accepts, and any other kind throws; ApplyWeather
    /// checks IsRainStorm before calling this. Constructor arguments in order: emission, streak
    /// length, simulation speed, minimum size, maximum size, rain volume.
    /// </summary>
    internal static StormRainProfile GetProfile(StormKind kind)
    {
        return kind switch
        {
            StormKind.Vanilla => new StormRainProfile(
                7000.0f,
                6.0f,
                1.8f,
                0.08f,
                0.16f,
                0.35f),
            StormKind.Squall => new StormRainProfile(
                25000.0f,
                12.0f,
                3.0f,
                0.12f,
                0.24f,
                0.6f),
            StormKind.Hurricane => new StormRainProfile(
                14000.0f,
                8.0f,
                2.3f,
                0.08f,
                0.20f,
                0.5f),
            StormKind.MagneticMist => new StormRainProfile(
                1200.0f,
                6.0f,
                1.0f,
                0.06f,
                0.14f,
                0.0f),
            _ => throw new ArgumentOutOfRangeException(nameof(kind))
        };
    }

    internal static float GetBaseRain(
        float distance,
        float cloudyBorder,
        float rainBorder,
        float cloudyRain,
        float lightRain,
        float peakRain)
    {
        // No rain at or beyond the cloudy border, or when that border is zero or negative.
        if (distance >= cloudyBorder || cloudyBorder <= 0.0f)
            return 0.0f;

        // There are two linear bands: between the cloudy and rain borders the amount goes from
        // cloudyRain to lightRain, and inside the rain border it goes from lightRain up to
        // peakRain at distance 0. With borders 1000 and 500 and amounts 0, 0.2 and 1, distance 750
        // gives 0.1 and distance 250 gives 0.6. Max with 0 keeps negative inputs from producing
        // negative rain.
        if (distance > rainBorder)
        {
            return UnityEngine.Mathf.Max(
                0.0f,
                UnityEngine.Mathf.Lerp(
                    cloudyRain,
                    lightRain,
                    UnityEngine.Mathf.InverseLerp(
                        cloudyBorder,
                        rainBorder,
                        distance)));
        }

        return UnityEngine.Mathf.Max(
            0.0f,
            UnityEngine.Mathf.Lerp(
                lightRain,
                peakRain,
                UnityEngine.Mathf.InverseLerp(rainBorder, 0.0f, distance)));
    }

    internal static float GetVisualStrength(float baseRain, float peakRain)
    {
        // Written as !(peakRain > 0) so a zero, negative or NaN peak gives 0 instead of dividing.
        // A base of 0.6 against a peak of 1.2 gives 0.5, and a base above the peak clamps to 1.
        return !(peakRain > 0.0f)
                   ? 0.0f
                   : UnityEngine.Mathf.Clamp01(baseRain / peakRain);
    }
}
