// Stand-in for the Climate plugin (com.modauthor.climate): replaces the game's wind roll with a
// latitude climate, keeping the game's storm ramp and cap.
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Climate
{
    [BepInPlugin(Guid, "Climate", "1.0.0")]
    public class ClimatePlugin : BaseUnityPlugin
    {
        public const string Guid = "com.modauthor.climate";

        void Awake()
        {
            new Harmony(Guid).Patch(AccessTools.Method(typeof(Wind), "SetNewWindTarget"),
                prefix: new HarmonyMethod(typeof(WeatherPatches.ReplaceWindPatches), nameof(WeatherPatches.ReplaceWindPatches.SetNewWindTarget)));
        }
    }

    public static class WeatherPatches
    {
        public static class ReplaceWindPatches
        {
            // The storm wind ramps in from this distance to the storm's centre to its full strength here.
            const float StormWindStart = 9000f;
            const float StormWindEnd = 2000f;

            static readonly AccessTools.FieldRef<WeatherStorms, Transform> Player =
                AccessTools.FieldRefAccess<WeatherStorms, Transform>("player");

            // Not inlined, so that a transpiler applied to this prefix later still takes effect.
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static bool SetNewWindTarget(ref Vector3 ___currentWindTarget, ref float ___windTimer)
            {
                WeatherStorms storms = WeatherStorms.instance;
                Transform player = storms != null ? Player(storms) : null;
                float latitude = player != null ? Mathf.Abs(Globe.LatitudeOf(player.position)) : 0f;
                // Light airs near the equator, strong westerlies toward the poles.
                float strength = Mathf.Lerp(5f, 18f, Mathf.Clamp01(latitude / 60f)) * Random.Range(0.8f, 1.2f);
                Vector3 baseWind = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward * strength;
                Wind.currentBaseWind = baseWind;

                Vector3 target = baseWind;
                WanderingStorm storm = storms != null ? storms.GetCurrentStorm() : null;
                if (storm != null && storm.active)
                {
                    float stormLerp = Mathf.InverseLerp(StormWindStart, StormWindEnd, WeatherStorms.currentStormDistance);
                    target += baseWind.normalized * 26f * stormLerp;
                    target = Vector3.ClampMagnitude(target, 40f);
                }

                ___currentWindTarget = target;
                ___windTimer = Random.Range(30f, 90f);
                return false;
            }
        }
    }
}
