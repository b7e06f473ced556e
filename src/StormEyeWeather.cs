namespace BetterStorm {

using UnityEngine;

/// <summary>
/// The storm's weather: the region's clear, cloudy, rain and storm sets and their fogs,
/// blended by the storm's measure and pushed into the game.
/// </summary>
internal static class StormEyeWeather
{
    /// <summary>Blends and applies the weather for the influence's measure - the larger of
    /// the normalized distance and the eye's clearness; false where the region's sets are
    /// not yet read.</summary>
    internal static bool Apply(StormInfluence influence)
    {
        WeatherStorms storms = WeatherStorms.instance;
        Weather weather = Weather.instance;
        Region region = weather != null ? weather.currentRegion : null;
        if (storms == null || region == null || region.clearWeather == null ||
            region.cloudyWeather == null || region.rainWeather == null || region.stormWeather == null)
        {
            return false;
        }

        // A measure of 1 or more is clear and 0 is the storm's heart. Inside the eye the clearness
        // lifts the measure toward clear.
        float measure = Mathf.Max(influence.NormalizedDistance, influence.EyeClearness);
        float cloudyBorder = StormAccess.CloudyBorder.Invoke(storms);
        float rainBorder = StormAccess.RainBorder.Invoke(storms);
        // The storms' own working set is blended in place and then handed to the game.
        ref WeatherSet blended = ref StormAccess.BlendedSet.Invoke(storms);
        VolufogSet volufog;
        if (measure >= 1f)
        {
            WeatherSet.CopyFrom(ref blended, region.clearWeather, false);
            volufog = region.clearVolufog;
        }
        else if (measure > cloudyBorder)
        {
            // The share is 0 at a measure of 1 (all clear) and 1 at the cloudy border (all
            // cloudy).
            float share = Mathf.InverseLerp(1f, cloudyBorder, measure);
            WeatherSet.BlendSets(ref blended, region.clearWeather, region.cloudyWeather, share);
            volufog = LerpVolufog(region.clearVolufog, region.cloudyVolufog, share);
        }
        else if (measure > rainBorder)
        {
            float share = Mathf.InverseLerp(cloudyBorder, rainBorder, measure);
            WeatherSet.BlendSets(ref blended, region.cloudyWeather, region.rainWeather, share);
            volufog = LerpVolufog(region.cloudyVolufog, region.rainVolufog, share);
        }
        else
        {
            float share = Mathf.InverseLerp(rainBorder, 0f, measure);
            WeatherSet.BlendSets(ref blended, region.rainWeather, region.stormWeather, share);
            volufog = LerpVolufog(region.rainVolufog, region.stormVolufog, share);
        }

        // A null fog set leaves the current fog as it is.
        ApplyVolufog(volufog);
        weather.ChangeWeather(blended);
        return true;
    }

    /// <summary>
    /// The whole fog set through the game's own applier.
    /// </summary>
    internal static void ApplyVolufog(VolufogSet set)
    {
        VolufogManager manager = VolufogManager.instance;
        if (set != null && manager != null)
        {
            manager.ApplySet(set);
        }
    }

    /// <summary>
    /// The cross-fade of two fog sets into the storms' own working set.
    /// </summary>
    internal static VolufogSet LerpVolufog(VolufogSet from, VolufogSet to, float t)
    {
        WeatherStorms storms = WeatherStorms.instance;
        if (from == null || to == null || storms is null || storms.volufogSet == null)
        {
            // A null here makes ApplyVolufog skip the fog.
            return null;
        }

        // The result is the storms' shared fog set, so each call overwrites the previous blend.
        VolufogSet.LerpSets(ref storms.volufogSet, from, to, t);
        return storms.volufogSet;
    }
}


}
