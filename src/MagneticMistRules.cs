using UnityEngine;

namespace BetterStorm
{
    /// <summary>Pure Magnetic Mist formulas.</summary>
    internal static class MagneticMistRules
    {
        internal const float CoreRadius = 3500f;
        internal const float OuterEdge = 7000f;
        internal const float SightMargin = 6000f;
        internal const float CloudDistance = 13000f;
        internal const float BankWallInner = 3300f;
        internal const float BankWallOuter = 3850f;
        internal const int BankWallPuffs = 900;
        internal const float BankTopRadius = 3350f;
        internal const int BankTopPuffs = 500;
        internal const float WanderSpeed = 20f;
        internal const float FollowSpeed = 10.288066f;
        internal const int DefaultFollowHours = 48;
        internal const double CooldownHours = 168d; // one in-game week (168 in-game hours = 7 in-game days)
        internal const float RainPeak = 3f;
        internal const float RainStartNormalized = 0.66f;
        internal const float RainFullNormalized = 0.33f;
        internal const float MaxWanderDegrees = 150f;
        internal const float SpinDegreesPerSecond = 120f;
        internal const float SpinBlendDistance = 200f;
        internal const float HourHandSpinShare = 0.5f;
        internal const float CoreCloudMultiplier = 2f;
        internal const float FogStart = 7000f;
        internal static readonly int[] FollowHourOptions = new[] { 12, 24, 48, 72 };
        internal const float MistFogPeak = 0.25f;
        internal const double PushPauseHours = 6d;
        internal const float TotemActingThreshold = 1f;
        internal const float OpenOceanDistance = 9000f;
        internal const float OpenOceanOnMargin = 250f;
        internal const float BandFog = 0.08f;
        internal const float BandFogAt = 4500f;

        /// <summary>Compass strength 0..1 from horizontal distance to the eyewall center.</summary>
        internal static float Strength(float distance)
        {
            // 0 at 7000 or more, 1 at 3500 or less, linear between. For example, 5250 gives 0.5.
            return Mathf.InverseLerp(OuterEdge, CoreRadius, distance);
        }

        /// <summary>Stock Fog; keeps whichever larger value the weather system set this frame.</summary>
        internal static float MistFog(float current, float distance)
        {
            // The band fog never goes below what the weather already set (current). Example with
            // current 0: 0.04 at 5750, 0.08 at 4500, 0.165 at 4175, and 0.25 from 3850 inward.
            float domeFloor = Mathf.Max(current, BandFog);
            float nearCapPeak = Mathf.Max(current, MistFogPeak);
            // From 7000 outward, InverseLerp gives 0, so the result is current. The second leg
            // clamps at BankWallOuter, so inside the wall the fog holds at the near cap.
            float towardNearCap = distance >= BandFogAt
                ? Mathf.Lerp(current, domeFloor, Mathf.InverseLerp(FogStart, BandFogAt, distance))
                : Mathf.Lerp(domeFloor, nearCapPeak, Mathf.InverseLerp(BandFogAt, BankWallOuter, distance));
            // The final Max keeps a denser stock fog from being thinned.
            return Mathf.Max(current, towardNearCap);
        }

        /// <summary>Index for the mist's fog blend (MistFog / MistFogPeak); 0 outside, 1 at the near cap.</summary>
        internal static float FogFactor(float distance)
        {
            // With current 0 this is 0 beyond 7000, 0.32 at 4500 and 1 inside 3850.
            return MistFog(0f, distance) / MistFogPeak;
        }

        /// <summary>True while the totem's push is still in its six in-game hours.</summary>
        internal static bool IsPaused(double now, double pauseUntil)
        {
            return now < pauseUntil;
        }

        /// <summary>True while the part of the departure course still heading back toward the eye stays outside it.</summary>
        internal static bool MustKeepLeaving(Vector3 away, Vector3 wind)
        {
            // Horizontal only. `away` is the core's offset from the player.
            away.y = 0f;
            wind.y = 0f;
            if (away.magnitude < OuterEdge)
            {
                return true;
            }
            // With no wind there is no downwind drift to carry the core back, so leaving ends
            // here.
            if (wind.sqrMagnitude < 1e-6f)
            {
                return false;
            }

            Vector3 windDir = wind.normalized;
            float windwardDistance = Vector3.Dot(away, windDir);
            // The core is already downwind of the player, so drifting with the wind only widens
            // the gap.
            if (windwardDistance >= 0f)
            {
                return false;
            }
            // The core is upwind, and wind drift will sweep it past the player. It keeps leaving
            // until its sideways offset clears OuterEdge.
            Vector3 lateral = away - windwardDistance * windDir;
            return lateral.magnitude < OuterEdge;
        }

        /// <summary>Course out of the eye: wind direction, banking back only on the part not yet made good to windward.</summary>
        internal static Vector3 LeaveDirection(Vector3 away, Vector3 wind)
        {
            away.y = 0f;
            wind.y = 0f;
            if (wind.sqrMagnitude < 1e-6f)
            {
                // With no wind, the core moves straight away from the player. With no offset
                // either, it falls back to forward.
                return away.sqrMagnitude > 0.0001f ? away.normalized : Vector3.forward;
            }
            Vector3 windDir = wind.normalized;
            if (away.sqrMagnitude < 0.0001f)
            {
                // The core sits on the player, so plain downwind is the only usable heading.
                return windDir;
            }

            float windwardDistance = Vector3.Dot(away, windDir);
            if (windwardDistance >= 0f)
            {
                return away.normalized;
            }
            // When upwind, the core moves only sideways across the wind. If it is dead upwind, it
            // uses the wind rotated 90 degrees.
            Vector3 lateral = away - windwardDistance * windDir;
            return lateral.sqrMagnitude > 0.0001f
                ? lateral.normalized
                : new Vector3(-windDir.z, 0f, windDir.x);
        }

        /// <summary>Stock Doldrums open-ocean test with hysteresis for the land-distance occlusion.</summary>
        internal static bool IsOpenOcean(bool wasOpen, float distanceToLand)
        {
            // Hysteresis: open water starts at 9250 but only ends below 9000, so readings near the
            // limit don't flicker.
            return distanceToLand >= OpenOceanDistance + (wasOpen ? 0f : OpenOceanOnMargin);
        }

        internal static float DriftSpeed(bool leaving, float distance)
        {
            // The slower follow speed applies only near the player and not while leaving.
            return !leaving && distance < OuterEdge ? FollowSpeed : WanderSpeed;
        }

        internal static float SpinBlend(float distance)
        {
            // Spin is 0 at 3700 or more and 1 at the 3500 core radius.
            return Mathf.InverseLerp(CoreRadius + SpinBlendDistance, CoreRadius, distance);
        }

        internal static float WanderAmplitude(float m)
        {
            // Full strength gives up to ±150 degrees of wander.
            return m * MaxWanderDegrees;
        }

        internal static float NoiseFrequency(float m)
        {
            // The noise runs at 0.15 at the edge and 1.0 at the core.
            return 0.15f + 0.85f * m;
        }

        /// <summary>The mist's own rain: starts at 0.66 and is full by 0.33.</summary>
        /// <param name="normalized">The template's near-shell NormalizedDistance: 0 at the eye, 1 at its outer edge.</param>
        internal static float RainTarget(float normalized)
        {
            // Rain is 0 at 0.66 or more and 3 at 0.33 or less. For example, 0.495 gives 1.5.
            return RainPeak * Mathf.InverseLerp(RainStartNormalized, RainFullNormalized, normalized);
        }

        /// <summary>Frame-rate-independent ease toward the target rain.</summary>
        internal static float EaseRain(float current, float target, float dt)
        {
            // Closes 1 - e^-dt of the gap, about 63% per second. Splitting dt into more frames
            // gives the same result.
            return current + (target - current) * (1f - (float)System.Math.Exp(-dt));
        }

        /// <summary>Extra rendered density at the core.</summary>
        internal static float CoreCloudDensity(float clear, float storm, float m)
        {
            return Mathf.Lerp(clear, storm * CoreCloudMultiplier, m);
        }

        /// <summary>Edge-triggered capture that respects the follow timing rule.</summary>
        internal static bool ShouldCapture(bool wasInside, bool insideNow, double now, double cooldownUntil, bool otherStorm)
        {
            // Only the sample that crosses into the core captures. Staying inside never
            // re-captures.
            return insideNow && !wasInside && now >= cooldownUntil && !otherStorm;
        }
    }
}
