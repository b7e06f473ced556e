/*
 * Softens the wind in gentle snow. Inside the core, every newly rolled wind target is replaced by
 * the base wind capped at MaximumWindTarget. In the band around the core, the target is eased
 * toward that capped wind. GentleSnowWind remembers the unmodified target so it can follow each
 * new roll and put the target back on leaving the band.
 */
using UnityEngine;
using HarmonyLib;

namespace BetterStorm
{
    [HarmonyPatch(typeof(Wind), "SetNewWindTarget")]
    internal static class GentleSnowBandWindTargetPatch
    {
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter("com.modauthor.climate", "com.jdoe.sailwind.windconfigurator", "BriviLin.WindTotem")]
        private static void Postfix(Wind __instance)
        {
            GentleSnowWind.AfterRoll(__instance);
        }
    }

    internal static class GentleSnowWind
    {
        private static bool active;
        private static bool inCore;

        private static Vector3 normalTarget;

        internal static void Tick()
        {
            Wind wind = Wind.instance;
            if (wind == null)
            {
                Reset();
                return;
            }

            // Read before InBand overwrites inCore, so entering the band straight from the core
            // can be detected.
            bool wasInCore = inCore;
            if (!InBand(out float ease))
            {
                if (active)
                {
                    Exit(wind);
                }

                return;
            }

            if (!active)
            {
                active = true;
                // On entry, the current target is taken as the normal one before any easing.
                normalTarget = DoldrumsWind.WindTarget(wind);
                if (wasInCore)
                {
                    // Coming from the core, where the other postfix had overwritten the target,
                    // the wind timer is zeroed, as Exit does.
                    StormAccess.WindTimer(wind) = 0f;
                }
            }

            Apply(wind, ease);
        }

        internal static void AfterRoll(Wind wind)
        {
            if (!active || !InBand(out float ease))
            {
                return;
            }

            // The game's new roll becomes the normal target before easing is reapplied. The gust
            // target method is called only if DoldrumsWind resolved it.
            normalTarget = DoldrumsWind.WindTarget(wind);
            Apply(wind, ease);
            DoldrumsWind.SetNewGustTarget?.Invoke(wind, null);
        }

        internal static void Reset()
        {
            active = false;
        }

        internal static void RestoreImmediately()
        {
            Wind wind = Wind.instance;
            if (active && wind != null)
            {
                Exit(wind);
            }

            Reset();
        }

        private static bool InBand(out float ease)
        {
            bool gentle = StormInfluenceService.TryGetCurrent(out StormInfluence influence) && influence.IsGentleSnow;
            inCore = gentle && GentleSnowRules.InCore(influence.CenterDistance);
            bool band = gentle && !inCore;
            ease = band ? GentleSnowRules.WindEase(influence.CenterDistance) : 0f;
            return band;
        }

        private static void Apply(Wind wind, float ease)
        {
            // With WindTotemCompatibility.OrbControlsWind set, the normal target is kept.
            // Otherwise ease 0 keeps the normal target and ease 1 gives the capped base wind.
            DoldrumsWind.WindTarget(wind) = WindTotemCompatibility.OrbControlsWind ? normalTarget : Vector3.Lerp(normalTarget, Vector3.ClampMagnitude(Wind.currentBaseWind, GentleSnowRules.MaximumWindTarget), ease);
        }

        private static void Exit(Wind wind)
        {
            DoldrumsWind.WindTarget(wind) = normalTarget;
            StormAccess.WindTimer(wind) = 0f;
            Reset();
        }
    }

    [HarmonyPatch(typeof(Wind), "SetNewWindTarget")]
    internal static class GentleSnowWindTargetPatch
    {
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter("com.jdoe.sailwind.windconfigurator", "com.modauthor.climate")]
        private static void Postfix(ref Vector3 ___currentWindTarget)
        {
            if (!StormInfluenceService.TryGetCurrent(out StormInfluence influence) || !influence.IsGentleSnow || !GentleSnowRules.InCore(influence.CenterDistance))
            {
                return;
            }

            ___currentWindTarget = Vector3.ClampMagnitude(Wind.currentBaseWind, GentleSnowRules.MaximumWindTarget);
        }
    }
}
