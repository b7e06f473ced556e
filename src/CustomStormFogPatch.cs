/*
 * After the fog controller's own update, this either hides the fog completely while
 * DryStormGameplay says to suppress it, or passes the controller to SandstormVisuals to recolour
 * its particles.
 */
using HarmonyLib;
using UnityEngine;

namespace BetterStorm
{
    [HarmonyPatch(typeof(FogEffectController), "Update")]
    internal static class CustomStormFogPatch
    {
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(FogEffectController __instance)
        {
            if (DryStormGameplay.ShouldSuppressFog())
            {
                __instance.currentFogFromRegion = 0f;

                if (__instance.fogParticles != null)
                {
                    // MainModule is a struct handle, but setting startColor on this copy still
                    // writes through to the particle system.
                    ParticleSystem.MainModule main = __instance.fogParticles.main;
                    Color color = __instance.noFogColor;

                    color.a = 0f;
                    main.startColor = color;
                }

                return;
            }
            SandstormVisuals.ApplyFogParticleColor(__instance);
        }
    }
}
