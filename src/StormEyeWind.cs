/*
 * While the player is inside a storm eye, the wind target is replaced by the eye's wind strength
 * along the normal direction. The stock target is remembered so it can be put back on exit. Tick
 * handles entry, re-applies the eye every frame and handles exit. The SetNewWindTarget postfix
 * refreshes the remembered target whenever stock rolls a new one, then re-applies the eye. On
 * exit, the wind and gust timers are zeroed.
 */
using HarmonyLib;
using UnityEngine;

namespace BetterStorm
{
    /// <summary>Replaces the rolled wind target with the eye's calm while the player is inside a storm eye.</summary>
    internal static class StormEyeWind
    {
        private static Vector3 normalTarget;

        internal static bool InEye { get; private set; }

        internal static void Tick()
        {
            Wind wind = Wind.instance;
            if (wind == null)
            {
                InEye = false;
                return;
            }

            // The current InEye state is passed into the eye test together with the center
            // distance.
            bool insideEye = StormInfluenceService.TryGetCurrent(out StormInfluence influence)
                && influence.Eye != null
                && influence.Eye.InEye(influence.CenterDistance, InEye);
            if (!insideEye)
            {
                if (InEye)
                {
                    Exit(wind);
                }
                return;
            }

            if (!InEye)
            {
                InEye = true;
                // The stock target is saved before Apply overwrites it.
                normalTarget = DoldrumsWind.WindTarget(wind);
                Apply(wind, influence);
                StormAccess.GustTimer(wind) = 0f;
                return;
            }
            Apply(wind, influence);
        }

        /// <summary>Called after stock rolls a new wind target; keeps that roll as the normal target and re-applies the eye.</summary>
        internal static void AfterRoll(Wind wind)
        {
            if (!InEye)
            {
                return;
            }
            normalTarget = DoldrumsWind.WindTarget(wind);
            if (StormInfluenceService.TryGetCurrent(out StormInfluence influence) && influence.Eye != null)
            {
                Apply(wind, influence);
                // The delegate may be null, in which case the new gust target is not set.
                DoldrumsWind.SetNewGustTarget?.Invoke(wind, null);
            }
        }

        internal static void RestoreImmediately()
        {
            Wind wind = Wind.instance;
            if (InEye && wind != null)
            {
                Exit(wind);
            }
            InEye = false;
        }

        private static void Apply(Wind wind, StormInfluence influence)
        {
            // While the totem orb holds the wind, the stock target is restored unchanged.
            if (WindTotemCompatibility.OrbControlsWind)
            {
                DoldrumsWind.WindTarget(wind) = normalTarget;
                return;
            }
            // The direction comes from the normal target, or from the base wind when that is zero.
            // If both are zero, the normal target is kept as it is.
            Vector3 direction = normalTarget.sqrMagnitude > 0.0001f ? normalTarget : Wind.currentBaseWind;
            direction.y = 0f;
            DoldrumsWind.WindTarget(wind) = direction.sqrMagnitude > 0.0001f
                ? direction.normalized * influence.Eye.EyeWind(influence.CenterDistance)
                : normalTarget;
        }

        private static void Exit(Wind wind)
        {
            DoldrumsWind.WindTarget(wind) = normalTarget;
            StormAccess.WindTimer(wind) = 0f;
            StormAccess.GustTimer(wind) = 0f;
            InEye = false;
        }
    }

    [HarmonyPatch(typeof(Wind), "SetNewWindTarget")]
    internal static class StormEyeWindTargetPatch
    {
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter(new[] { "com.modauthor.climate", "com.jdoe.sailwind.windconfigurator", "BriviLin.WindTotem" })]
        private static void Postfix(Wind __instance)
        {
            StormEyeWind.AfterRoll(__instance);
        }
    }
}
