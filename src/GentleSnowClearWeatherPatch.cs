/*
 * Takes over WeatherStorms.ApplyStorm while a storm influence is current, and returns false to
 * skip the game's method. A storm eye is handed to StormEyeWeather. Gentle snow and doldrums push
 * the region's clear weather instead, and gentle snow mixes in cloudy weather by its overcast.
 */
using HarmonyLib;
using UnityEngine;

namespace BetterStorm

{
    [HarmonyPatch(typeof(WeatherStorms), "ApplyStorm")]
    internal static class GentleSnowClearWeatherPatch
    {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        private static bool Prefix()
        {
            if (!StormInfluenceService.TryGetCurrent(out StormInfluence influence))
            {
                return true;
            }

            // The eye case wins over gentle snow and doldrums. The original method still runs when
            // StormEyeWeather.Apply returns false.
            if (influence.EyeClearness > 0f)
            {
                return !StormEyeWeather.Apply(influence);
            }

            if (!influence.IsGentleSnow && !influence.IsDoldrums)
            {
                return true;
            }

            Weather weather = Weather.instance;
            if (weather == null || weather.currentRegion == null || weather.currentRegion.clearWeather == null)
            {
                return true;
            }

            Region region = weather.currentRegion;
            // Doldrums always get 0 here, so they fall through to plain clear weather below.
            float overcast = influence.IsGentleSnow ? GentleSnowRules.Overcast(influence.CenterDistance) : 0f;

            if (overcast > 0f && region.cloudyWeather != null && WeatherStorms.instance != null)
            {
                // Blends into the storm system's own blended set by reference, then reshapes its
                // sea colours and sets the linked plugin's contribution at half the overcast.
                ref WeatherSet blended = ref StormAccess.BlendedSet(WeatherStorms.instance);
                WeatherSet.BlendSets(ref blended, region.clearWeather, region.cloudyWeather, overcast);
                GentleSnowLightPatch.KeepSea(blended, region, overcast);
                AlternativeOceanColorLink.Weigh(blended, region.clearWeather, region.cloudyWeather, overcast * GentleSnowLightPatch.RegionSea);
                StormEyeWeather.ApplyVolufog(StormEyeWeather.LerpVolufog(region.clearVolufog, region.cloudyVolufog, overcast));
                weather.ChangeWeather(blended);

                return false;
            }

            StormEyeWeather.ApplyVolufog(region.clearVolufog);
            weather.ChangeWeather(region.clearWeather);
            return false;
        }
    }
}
