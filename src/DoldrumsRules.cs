/*
 * Models the doldrums as rings around a centre: distance to the centre becomes depth, fog and
 * cloud factors and a wind scale, and latitude checks decide when a relocation gets parked. While
 * the current storm influence is doldrums, DoldrumsWind keeps the game's own rolled wind target in
 * normalTarget and writes a scaled copy into Wind each tick. It also rescales after every new
 * roll, through the SetNewWindTarget postfix. On leaving, the unscaled target is written back.
 */
using UnityEngine;

namespace BetterStorm
{
    internal static class DoldrumsRules
    {
        internal const float CoreRadius = 2100f;
        internal const float OuterEdge = 6300f;
        internal const float FogClearDistance = 5300f;
        internal const float CoreBaseWind = 1f;
        internal const float GustMin = 0.67f;
        internal const float GustMaxAtEdge = 1f;
        internal const float FinalLerpSpeed = 0.25f;
        internal const float ChangeTimer = 30f;
        internal const float MaximumLatitude = 37f;

        internal static float Depth(float distance)
        {
            // Gives 0 at or beyond OuterEdge and 1 at or inside CoreRadius, because the bounds are
            // reversed; 4200 gives 0.5.
            return Mathf.InverseLerp(OuterEdge, CoreRadius, distance);
        }

        internal static float EffectiveBase(float normal, float t)
        {
            return Mathf.Lerp(normal, CoreBaseWind, t);
        }

        internal static float TargetScale(float baseMagnitude, float t)
        {
            if (baseMagnitude <= 0.001f) return 1f;
            // Ratio of the blended base to the real base, so multiplying the target by it yields
            // the blended magnitude. With base 3 and t 0.5 the effective base is 2 and the scale
            // is about 0.667. A near-zero base returns 1 to avoid dividing by almost nothing.
            return EffectiveBase(baseMagnitude, t) / baseMagnitude;
        }

        internal static float GustMax(float t)
        {
            // Falls from 1 at the edge to 0.67 at full depth.
            return Mathf.Lerp(GustMaxAtEdge, GustMin, t);
        }

        internal static float FogFactor(float distance)
        {
            // Stays 0 inside 5300, so fog is clear there, and reaches 1 at the outer edge; 5800
            // gives 0.5.
            return Mathf.InverseLerp(FogClearDistance, OuterEdge, distance);
        }

        internal static float CloudFactor(float distance)
        {
            // Rises from 0 at the core to 1 at the outer edge, the reverse of Depth.
            return Mathf.InverseLerp(CoreRadius, OuterEdge, distance);
        }

        internal static bool IsLatitudeAllowed(float latitude, float maximumLatitude)
        {
            // Inclusive: a latitude equal to the maximum is allowed.
            return latitude <= maximumLatitude;
        }

        internal static float GetParkingLatitude(float maximumLatitude)
        {
            return maximumLatitude - GentleSnowRules.ParkingLatitudeBuffer;
        }

        internal static float GetMinimumDistanceToLatitude(float playerLatitude, float targetLatitude)
        {
            // Only a player above the target latitude has a positive distance; at or below it the
            // result is 0.
            return Mathf.Max(0f, playerLatitude - targetLatitude) * GentleSnowRules.WorldUnitsPerLatitude;
        }

        internal static bool ShouldPark(float playerLatitude, float maximumLatitude, float relocationDistance)
        {
            // Parks only when the distance down to the buffered latitude is strictly greater than
            // the relocation distance.
            return GetMinimumDistanceToLatitude(playerLatitude, GetParkingLatitude(maximumLatitude)) > relocationDistance;
        }
    }

    internal static class DoldrumsWind
    {
        internal static readonly HarmonyLib.AccessTools.FieldRef<Wind, Vector3> WindTarget
            = HarmonyLib.AccessTools.FieldRefAccess<Wind, Vector3>("currentWindTarget");
        internal static readonly System.Reflection.MethodInfo SetNewGustTarget
            = HarmonyLib.AccessTools.Method(typeof(Wind), "SetNewGustTarget");

        /// <summary>
        /// normalTarget is the unscaled target. Apply always scales this copy, so repeated ticks do
        /// not compound the scale.
        /// </summary>
        static bool active;
        static Vector3 normalTarget;

        internal static void Tick()
        {
            var wind = Wind.instance;
            if (wind == null)
            {
                // Drops the active flag without writing anything, since there is no Wind to
                // restore.
                Reset();
                return;
            }

            if (!StormInfluenceService.TryGetCurrent(out var influence) || !influence.IsDoldrums)
            {
                if (active) Exit(wind);
                return;
            }

            if (!active)
            {
                active = true;
                // The target is captured only on entry, before any scaling has been written.
                normalTarget = WindTarget(wind);
            }

            Apply(wind, influence.WeatherLerp);
        }

        internal static void AfterRoll(Wind wind)
        {
            if (!active) return;
            // A fresh roll has just replaced the target, so it becomes the new unscaled reference
            // before being scaled.
            normalTarget = WindTarget(wind);
            if (StormInfluenceService.TryGetCurrent(out var influence) && influence.IsDoldrums)
            {
                Apply(wind, influence.WeatherLerp);
                // The target at this instant was rolled from the normal base
                SetNewGustTarget?.Invoke(wind, null);
            }
        }

        internal static void Reset()
        {
            active = false;
        }

        internal static void RestoreImmediately()
        {
            var wind = Wind.instance;
            // Writes the normal target back only if the doldrums had changed it and Wind still
            // exists.
            if (active && wind != null) Exit(wind);
            Reset();
        }

        static void Apply(Wind wind, float t)
        {
            // When the orb controls the wind, the unscaled target is written back instead of being
            // scaled.
            WindTarget(wind) = WindTotemCompatibility.OrbControlsWind
                ? normalTarget
                : normalTarget * DoldrumsRules.TargetScale(Wind.currentBaseWind.magnitude, t);
        }

        static void Exit(Wind wind)
        {
            WindTarget(wind) = normalTarget;
            // Zeroes the wind timer together with restoring the target, then clears the active
            // flag.
            StormAccess.WindTimer(wind) = 0f;
            Reset();
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Wind), "SetNewWindTarget")]
    internal static class DoldrumsWindTargetPatch
    {
        // Low priority, so other mods can finish making roll-time decisions before the lock is restored.
        [HarmonyLib.HarmonyPostfix, HarmonyLib.HarmonyPriority(0), HarmonyLib.HarmonyAfter("com.modauthor.climate", "com.jdoe.sailwind.windconfigurator", "BriviLin.WindTotem")]
        static void Postfix(Wind __instance)
        {
            // Runs after every SetNewWindTarget call; AfterRoll ignores it unless the doldrums are
            // active.
            DoldrumsWind.AfterRoll(__instance);
        }
    }
}
