using HarmonyLib;
using UnityEngine;

namespace BetterStorm
{
    [HarmonyPatch(typeof(Wind), "SetNewGustTarget")]
    static class StormGustPatch
    {
        // In a storm, gusts are elevated above the drawn-from wind by a fixed
        // band (Random.Range(1f, 1.33f)).
        [HarmonyPrefix]
        static bool Prefix(ref Vector3 ___currentGustTarget, Vector3 ___currentWindTarget)
        {
            // Returning true lets the game's own SetNewGustTarget run. With no current storm, or
            // in Magnetic Mist, gusts stay as the game makes them.
            if (!StormInfluenceService.TryGetCurrent(out StormInfluence influence) || influence.IsMagneticMist) return true;

            if (influence.IsGentleSnow)
            {
                // inner storm gets the very same flat light breeze as the
                // wind (an exact copy: never a gust);
                // the outer fade eases the spread
                if (GentleSnowRules.InCore(influence.CenterDistance))
                {
                    ___currentGustTarget = ___currentWindTarget;
                    return false;
                }
                // While the orb controls wind, the game's method sets the gust instead.
                if (WindTotemCompatibility.OrbControlsWind) return true;
                float gustEase = GentleSnowRules.WindEase(influence.CenterDistance);
                // The range narrows with gustEase. At 0 it is 0.67 to 1.33 times the wind; at 1
                // both ends are 1, so the gust equals the wind.
                ___currentGustTarget = ___currentWindTarget *
                    Random.Range(Mathf.Lerp(0.67f, 1f, gustEase), Mathf.Lerp(1.33f, 1f, gustEase));
                return false;
            }

            // inside the eye, the game's own gusts apply
            if (influence.Eye != null && StormEyeWind.InEye) return true;

            if (influence.IsDoldrums)
            {
                if (WindTotemCompatibility.OrbControlsWind) return true;
                // High Pressure gusts can dip to 0.67 of the wind. The ceiling comes from GustMax
                // at the current weather lerp.
                ___currentGustTarget = ___currentWindTarget * Random.Range(DoldrumsRules.GustMin, DoldrumsRules.GustMax(influence.WeatherLerp));
                return false;
            }

            ___currentGustTarget = ___currentWindTarget * Random.Range(1f, 1.33f);
            return false;
        }
    }

    [HarmonyPatch(typeof(Wind), "Awake")]
    static class BetterStormWindAwakePatch
    {
        [HarmonyPostfix]
        static void Postfix() => WindOverrideState.Tick();
    }

}
