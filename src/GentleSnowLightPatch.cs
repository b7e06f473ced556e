/*
 * Greys and cools the lighting in gentle snow through a prefix on Weather.ApplyWeather, and
 * supplies the sea helpers the clear-weather patch uses on its blended set. The prefix pulls
 * ambient, fog and water toward greys by Amount, cools temperature and tint, then warms the sea
 * back with WarmBack. AlternativeOceanColorLink reaches another plugin's palette registry by
 * reflection, binding typed delegates once, and switches itself off for the session after any
 * failure.
 */
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace BetterStorm
{
    [HarmonyPatch(typeof(Weather), "ApplyWeather")]
    internal static class GentleSnowLightPatch
    {
        internal const float Lift = 1.0f;
        /// <summary>
        /// This is the share of the way from clear to cloudy sea colour that Snow starts from. It
        /// is also the fraction of Amount used to grey the water in the prefix.
        /// </summary>
        internal const float SeaShare = 0.25f;

        internal const float AlankhWhiteBalance = 10f;


        /// <summary>
        /// Rewrites the blended set's day and dawn sea colours. The colour shift comes from the
        /// alankh region when it has both clear and cloudy weather, otherwise from the current
        /// region. region.clearWeather must be non-null, and so must region.cloudyWeather in the
        /// fallback; the caller checks both.
        /// </summary>
        internal static void KeepSea(WeatherSet blended, Region region, float overcast)
        {
            Region alankh = AlankhRegion();
            bool alankhKeepsSea = alankh != null && alankh.clearWeather != null && alankh.cloudyWeather != null;
            Region sea = alankhKeepsSea ? alankh : region;

            Sea(ref blended.dayPalette, region.clearWeather.dayPalette, sea.clearWeather.dayPalette, sea.cloudyWeather.dayPalette, overcast);
            Sea(ref blended.dawnPalette, region.clearWeather.dawnPalette, sea.clearWeather.dawnPalette, sea.cloudyWeather.dawnPalette, overcast);

            // Tint runs from alankh's clear tint to its cloudy tint. Temperature starts at the
            // current region's clear value instead, so only at overcast 1 does it equal alankh's
            // cloudy temperature.
            if (alankhKeepsSea)
            {
                blended.dayPalette.tint = Mathf.Lerp(alankh.clearWeather.dayPalette.tint, alankh.cloudyWeather.dayPalette.tint, overcast);
                blended.dawnPalette.tint = Mathf.Lerp(alankh.clearWeather.dawnPalette.tint, alankh.cloudyWeather.dawnPalette.tint, overcast);
                blended.dayPalette.temperature = Mathf.Lerp(region.clearWeather.dayPalette.temperature, alankh.cloudyWeather.dayPalette.temperature, overcast);
                blended.dawnPalette.temperature = Mathf.Lerp(region.clearWeather.dawnPalette.temperature, alankh.cloudyWeather.dawnPalette.temperature, overcast);
            }
        }

        private static void Sea(ref OceanColorPalette palette, OceanColorPalette own, OceanColorPalette clear, OceanColorPalette cloudy, float overcast)
        {
            palette.waterColor = Color.Lerp(own.waterColor, Snow(own.waterColor, clear.waterColor, cloudy.waterColor), overcast);
            palette.surfaceColor = Color.Lerp(own.surfaceColor, Snow(own.surfaceColor, clear.surfaceColor, cloudy.surfaceColor), overcast);
            palette.scatteringColor = Color.Lerp(own.scatteringColor, Snow(own.scatteringColor, clear.scatteringColor, cloudy.scatteringColor), overcast);
            palette.oceanSpecular = Mathf.Lerp(own.oceanSpecular, Snow(own.oceanSpecular, clear.oceanSpecular, cloudy.oceanSpecular), overcast);
        }

        /// <summary>
        /// The snow colour is a quarter of the way from the source's clear colour to its cloudy
        /// colour, plus half of how far the region's own colour sits from that clear colour. For
        /// one channel with own 1, clear 0.4 and cloudy 0.8: 0.5 + 0.5 × 0.6 = 0.8. When the source
        /// is the current region, own equals clear and only the quarter blend remains.
        /// </summary>
        private static Color Snow(Color own, Color clear, Color cloudy)
        {
            return Color.Lerp(clear, cloudy, SeaShare) + RegionSea * (own - clear);
        }

        private static float Snow(float own, float clear, float cloudy)
        {
            return Mathf.Lerp(clear, cloudy, SeaShare) + RegionSea * (own - clear);
        }

        /// <summary>
        /// Weights the own-colour offset in Snow, and scales the overcast passed to
        /// AlternativeOceanColorLink.Weigh.
        /// </summary>
        internal const float RegionSea = 0.5f;

        internal const float LowFadeHigh = 30f;
        internal const float LowFadeLow = 15f;
        internal const float LowFarAlpha = 0.1f;

        internal const float LowerClouds = 0.5f;

        internal const float Temperature = -4f;

        internal const float FogWarm = 0.04f;
        internal const float SkyWarm = 0.12f;
        internal const float SeaWarm = 2.2f;
        internal const float SeaReference = 10f;

        /// <summary>
        /// Multiplies the gentle-snow overcast by the daylight fraction and by Lift. At full night
        /// this is 0, so the prefix leaves the palette alone even in snow. With no sun the scene
        /// counts as full day.
        /// </summary>
        internal static float Amount()
        {
            if (!StormInfluenceService.TryGetCurrent(out StormInfluence influence) || !influence.IsGentleSnow)
            {
                return 0f;
            }

            float day = Sun.sun != null ? 1f - Sun.sun.GetNightLerp() : 1f;
            return GentleSnowRules.Overcast(influence.CenterDistance) * day* Lift;
        }

        internal static float Overcast()
        {
            if (!StormInfluenceService.TryGetCurrent(out StormInfluence influence) || !influence.IsGentleSnow)
            {
                return 0f;
            }

            return GentleSnowRules.Overcast(influence.CenterDistance);
        }

        private static readonly Color AmbientGrey = new Color(0.60f, 0.60f, 0.60f);
        private static readonly Color FogGrey = new Color(0.80f, 0.80f, 0.80f);
        private static readonly Color WaterGrey = new Color(0.20f, 0.24f, 0.28f);

        /// <summary>
        /// Reset to 0 at the start of every ApplyWeather prefix call, then set to the shift the sea
        /// colours received, if any.
        /// </summary>
        internal static float SeaMaterialShift;

        /// <summary>
        /// Maps a temperature onto a line that moves 0.05 per 55 units above 0 and 0.1 per 55 units
        /// below 0. For example, 10 gives about 0.30362 and −4 gives about 0.31998.
        /// </summary>
        internal static float WhitePoint(float temperature)
        {
            return 0.31271f - (temperature / 55f * (temperature < 0f ? 0.1f : 0.05f));
        }

        /// <summary>
        /// This is the inverse of WhitePoint; it picks the branch by which side of the
        /// zero-temperature value x falls on.
        /// </summary>
        internal static float FromWhitePoint(float x)
        {
            return x <= 0.31271f ? (0.31271f - x) / 0.05f * 55f : -(x - 0.31271f) / 0.1f * 55f;
        }

        /// <summary>
        /// Shifts before's WhitePoint value by t times the gap between WhitePoint(−4) and
        /// WhitePoint(10), then converts back. With t of 1, a before of 10 lands on −4 and a before
        /// of 0 lands near −7.9, so cooling reaches further below zero.
        /// </summary>
        internal static float FollowCooling(float before, float t)
        {
            return FromWhitePoint(WhitePoint(before) + (t * (WhitePoint(Temperature) - WhitePoint(SeaReference))));
        }

        private static float AlankhTintChange()
        {
            Region alankh = AlankhRegion();
            return alankh != null && alankh.clearWeather != null && alankh.cloudyWeather != null
                ? alankh.cloudyWeather.dayPalette.tint - alankh.clearWeather.dayPalette.tint
                : 0f;
        }
        /// <summary>
        /// nextAlankhSearch is the earliest frame at which another search may run while no region
        /// is cached.
        /// </summary>
        private static Region alankh;
        private static int nextAlankhSearch;

        [HarmonyPrefix]
        [HarmonyAfter("BriviLin.AlternativeEmeraldSea")]
        private static void Prefix(ref OceanColorPalette ___finalPalette)
        {
            // Cleared first so that an early return leaves no stale shift.
            SeaMaterialShift = 0f;

            float overcast = Overcast();
            if (overcast > 0f)
            {
                // Refreshed whenever there is any overcast, even at night when Amount is 0 and
                // everything below is skipped.
                GentleSnowBefore.Refresh();
            }

            float amount = Amount();
            if (amount <= 0f)
            {
                return;
            }

            ___finalPalette.ambientColor = Toward(___finalPalette.ambientColor, AmbientGrey, amount);
            ___finalPalette.fog = Toward(___finalPalette.fog, FogGrey, amount);
            ___finalPalette.waterColor = Toward(___finalPalette.waterColor, WaterGrey, amount * SeaShare);

            float follow = GentleSnowBefore.Share;

            // cool falls from 1 to 0.5 as overcast rises to 1, so at full overcast only half of
            // GentleSnowBefore's AocTemperature and AocTint is taken off.
            float cool = 1f - (overcast * 0.5f);
            float cooled = ___finalPalette.temperature - cool * GentleSnowBefore.AocTemperature;

            // The inner Lerp moves the cooled temperature toward −4 by amount. The outer Lerp
            // blends that result with FollowCooling of the recorded temperature, using follow as
            // the weight.
            ___finalPalette.temperature = Mathf.Lerp(Mathf.Lerp(cooled, Temperature, amount), FollowCooling(GentleSnowBefore.Temperature, amount), follow);

            if (follow > 0f)
            {
                float cooledTint = ___finalPalette.tint - cool * GentleSnowBefore.AocTint;
                ___finalPalette.tint = Mathf.Lerp(cooledTint, GentleSnowBefore.Tint + (overcast * AlankhTintChange()), follow);
            }

            // fade is the gap from −4 up to the cooled temperature capped at 10, times amount, and
            // follow moves that start toward 10. With follow 0, cooled 20 and amount 1: (10 + 4) ×
            // 1 = 14, a WarmBack shift of 30.8. A cooled value below −4 makes fade negative and
            // reverses the shift.
            float fade = (Mathf.Lerp(Mathf.Min(cooled, SeaReference), SeaReference, follow) - Temperature) * amount;
            ___finalPalette.waterColor = WarmBack(___finalPalette.waterColor, fade * SeaWarm);
            ___finalPalette.surfaceColor = WarmBack(___finalPalette.surfaceColor, fade * SeaWarm);
            ___finalPalette.scatteringColor = WarmBack(___finalPalette.scatteringColor, fade * SeaWarm);
            SeaMaterialShift = fade * SeaWarm;

            Color fog = ___finalPalette.fog;
            ___finalPalette.fog = new Color(fog.r * (1f + (FogWarm * amount)), fog.g, fog.b * (1f - (FogWarm * amount)), fog.a);

            // The sky tint is written to the material itself, not to the palette: red goes up and
            // blue down by 12% at full amount.
            Material sky = ___finalPalette.skyMaterial;
            if (sky != null && sky.HasProperty(SkyTintId))
            {
                Color tint = sky.GetColor(SkyTintId);
                sky.SetColor(SkyTintId, new Color(tint.r * (1f + (SkyWarm * amount)), tint.g, tint.b * (1f - (SkyWarm * amount)), tint.a));
            }
        }

        private static readonly int SkyTintId = Shader.PropertyToID("_SkyTint");

        /// <summary>
        /// Scales each channel by 1 plus the SeaBack rate times shift, keeping alpha. With a shift
        /// of 30.8, red gains about 14%, green loses about 1.7% and blue loses about 16.8%.
        /// </summary>
        internal static Color WarmBack(Color colour, float shift)
        {
            return new Color(
                colour.r * (1f + (SeaBack.x * shift)),
                colour.g * (1f + (SeaBack.y * shift)),
                colour.b * (1f + (SeaBack.z * shift)),
                colour.a);
        }

        internal static Color Toward(Color colour, Color grey, float t)
        {
            Color pulled = Color.Lerp(colour, grey, t);
            pulled.a = colour.a;
            return pulled;
        }

        /// <summary>
        /// Finds a Region whose portRegion is alankh and that has a Collider, and caches the first
        /// match. While none is cached, the scene search runs at most once every 600 frames.
        /// Unity's null check also treats a destroyed cached region as missing, which allows a new
        /// search.
        /// </summary>
        private static Region AlankhRegion()
        {
            if (alankh == null && Time.frameCount >= nextAlankhSearch)
            {
                nextAlankhSearch = Time.frameCount + 600;

                foreach (Region candidate in Object.FindObjectsOfType<Region>())
                {
                    if (candidate.portRegion == PortRegion.alankh && candidate.GetComponent<Collider>() != null)
                    {
                        alankh = candidate;
                        break;
                    }
                }
            }

            return alankh;
        }

        private static readonly Vector3 SeaBack = new Vector3(0.00457f, -0.00056f, -0.00545f);
    }

    /// <summary>
    /// Found must be called first. Ready then resolves every type and member once, and any failure,
    /// whether in lookup or in a later call, sets broken and turns all later calls into no-ops.
    /// </summary>
    internal static class AlternativeOceanColorLink
    {
        private static BepInEx.PluginInfo aocInfo;
        private static bool looked;
        private static bool searched;
        private static bool broken;
        private static PropertyInfo instance, active;
        private static PropertyInfo[] presets;
        private static FieldInfo[] parts;
        private static MethodInfo apply;
        private static MethodInfo get;
        private static FieldInfo contribution, dayWeight, weight;
        private static readonly object[] OneArg = new object[1];
        private static readonly object[] FourArgs = new object[4];
        private static System.Action<WeatherSet, WeatherSet, WeatherSet, float> weigh;

        /// <summary>
        /// Closed over the other plugin's struct types at runtime, so Weigh runs on typed delegates
        /// and field refs. Each closed type keeps its own static fields.
        /// </summary>
        private static class WeighBinder<TRegional, TPart> where TRegional : struct where TPart : struct
        {
            private static System.Func<WeatherSet, TRegional> get;
            private static System.Action<WeatherSet, TRegional> set;
            private static System.Func<TRegional, TRegional, float, TRegional> blend;
            private static AccessTools.StructFieldRef<TRegional, TPart>[] parts;
            private static AccessTools.StructFieldRef<TPart, float> weight;

            /// <summary>
            /// CreateDelegate throws if a signature does not match; BindWeigh passes that exception
            /// up to Ready's catch.
            /// </summary>
            private static System.Action<WeatherSet, WeatherSet, WeatherSet, float> Bind(MethodInfo getMethod, MethodInfo setMethod, MethodInfo blendMethod, FieldInfo[] partFields, FieldInfo weightField)
            {
                get = (System.Func<WeatherSet, TRegional>)System.Delegate.CreateDelegate(typeof(System.Func<WeatherSet, TRegional>), getMethod);
                set = (System.Action<WeatherSet, TRegional>)System.Delegate.CreateDelegate(typeof(System.Action<WeatherSet, TRegional>), setMethod);
                blend = (System.Func<TRegional, TRegional, float, TRegional>)System.Delegate.CreateDelegate(typeof(System.Func<TRegional, TRegional, float, TRegional>), blendMethod);
                parts = MapParts(partFields);
                weight = AccessTools.StructFieldRefAccess<TPart, float>(weightField);
                return Weigh;
            }

            private static AccessTools.StructFieldRef<TRegional, TPart>[] MapParts(FieldInfo[] partFields)
            {
                return System.Array.ConvertAll(partFields, f => AccessTools.StructFieldRefAccess<TRegional, TPart>(f));
            }

            private static float Weight(ref TRegional contribution)
            {
                float weight = 0f;
                for (int i = 0; i < parts.Length; i++)
                {
                    weight += WeighBinder<TRegional, TPart>.weight(ref parts[i](ref contribution));
                }

                return weight;
            }

            /// <summary>
            /// Leaves blended's contribution untouched when clear and cloudy both weigh nothing.
            /// Otherwise it stores the registry's blend of the two at lerp.
            /// </summary>
            private static void Weigh(WeatherSet blended, WeatherSet clear, WeatherSet cloudy, float lerp)
            {
                TRegional clearContribution = get(clear), cloudyContribution = get(cloudy);
                if (Weight(ref clearContribution) + Weight(ref cloudyContribution) <= 0f)
                {
                    return;
                }

                set(blended, blend(clearContribution, cloudyContribution, lerp));
            }
        }

        internal static void Found(BepInEx.PluginInfo info)
        {
            aocInfo = info;
            looked = true;
        }

        private static bool Ready()
        {
            if (searched)
            {
                return !broken;
            }

            // Before Found has run, this returns false without setting searched, so a later call
            // can still succeed.
            if (!looked)
            {
                return false;
            }

            searched = true;
            BepInEx.PluginInfo info = aocInfo;
            if (info == null || info.Instance == null)
            {
                broken = true;
                return false;
            }

            System.Type plugin = info.Instance.GetType();
            Assembly assembly = plugin.Assembly;
            System.Type registry = assembly.GetType("AlternativeEmeraldSea.PaletteRegistry");
            System.Type regional = assembly.GetType("AlternativeEmeraldSea.RegionalContribution");
            System.Type part = assembly.GetType("AlternativeEmeraldSea.PaletteContribution");
            broken = registry == null || regional == null || part == null;
            if (!broken)
            {
                instance = AccessTools.Property(plugin, "Instance");
                active = AccessTools.Property(plugin, "Active");
                // presets and parts are matched by index: each preset property decides whether the
                // part at the same index counts in Clear.
                presets = new[] { AccessTools.Property(plugin, "SelectedPreset"), AccessTools.Property(plugin, "AestrinPreset"), AccessTools.Property(plugin, "ChronosPreset") };
                parts = new[] { AccessTools.Field(regional, "Emerald"), AccessTools.Field(regional, "Aestrin"), AccessTools.Field(regional, "Chronos") };
                apply = AccessTools.Method(plugin, "ApplyPalette");
                get = AccessTools.Method(registry, "Get", new[] { typeof(WeatherSet) });
                MethodInfo setter = AccessTools.Method(registry, "Set", new[] { typeof(WeatherSet), regional });
                MethodInfo blend = AccessTools.Method(regional, "Blend", new[] { regional, regional, typeof(float) });
                contribution = AccessTools.Field(plugin, "contribution");
                dayWeight = AccessTools.Field(plugin, "dayWeight");
                weight = AccessTools.Field(part, "Weight");

                broken = instance == null || active == null || System.Array.IndexOf(presets, null) >= 0
                    || System.Array.IndexOf(parts, null) >= 0 || apply == null || get == null || !get.IsStatic
                    || get.ReturnType != regional || setter == null || !setter.IsStatic || blend == null
                    || !blend.IsStatic || blend.ReturnType != regional || contribution == null
                    || dayWeight == null || weight == null || weight.FieldType != typeof(float)
                    || System.Array.Exists(parts, p => p.FieldType != part);

                if (!broken)
                {
                    try
                    {
                        weigh = BindWeigh(regional, part, setter, blend);
                        return true;
                    }
                    catch (System.Exception e)
                    {
                        Fail(e);
                        return false;
                    }
                }
            }

            // Reached when a type or member check fails. It logs the installed version and leaves
            // broken set.
            BetterStormPlugin.Instance?.LogFeatureWarning("Gentle Snow: Alternative Ocean Color " + info.Metadata.Version + " is not the 1.2 Better Storm reads; Gentle Snow does not follow its colours.");
            return false;
        }

        /// <summary>
        /// An exception thrown inside Bind arrives wrapped in TargetInvocationException, so the
        /// inner exception is rethrown for Ready to pass to Fail.
        /// </summary>
        private static System.Action<WeatherSet, WeatherSet, WeatherSet, float> BindWeigh(System.Type regional, System.Type part, MethodInfo set, MethodInfo blend)
        {
            MethodInfo bind = typeof(WeighBinder<,>).MakeGenericType(regional, part).GetMethod("Bind", BindingFlags.Static | BindingFlags.NonPublic);
            try
            {
                return (System.Action<WeatherSet, WeatherSet, WeatherSet, float>)bind.Invoke(null, new object[] { get, set, blend, parts, weight });
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                throw e.InnerException;
            }
        }

        private static void Fail(System.Exception e)
        {
            broken = true;
            BetterStormPlugin.Instance?.LogFeatureWarning("Gentle Snow stopped following Alternative Ocean Color: " + e.GetType().Name + ": " + e.Message);
        }


        /// <summary>
        /// Any exception from the bound delegate switches the link off instead of reaching the
        /// weather code.
        /// </summary>
        internal static void Weigh(WeatherSet blended, WeatherSet clear, WeatherSet cloudy, float lerp)
        {
            if (blended == null || !Ready())
            {
                return;
            }

            try
            {
                weigh(blended, clear, cloudy, lerp);
            }
            catch (System.Exception e)
            {
                Fail(e);
            }
        }

        /// <summary>
        /// Runs the plugin's ApplyPalette on palette with the clear set's weights and returns how
        /// much of the result to use. It returns 0 when the link is off, the plugin is inactive, no
        /// selected preset carries weight, or anything throws.
        /// </summary>
        internal static float Clear(WeatherSet clear, ref OceanColorPalette palette, float dawn, float night)
        {
            if (clear == null || !Ready())
            {
                return 0f;
            }

            try
            {
                object plugin = instance.GetValue(null, null);
                if (plugin == null || !(bool)active.GetValue(plugin, null))
                {
                    return 0f;
                }

                OneArg[0] = clear;
                object weights = get.Invoke(null, OneArg);
                float total = 0f;
                for (int i = 0; i < parts.Length; i++)
                {
                    if (presets[i].GetValue(plugin, null) != null)
                    {
                        total += (float)weight.GetValue(parts[i].GetValue(weights));
                    }
                }

                if (total <= 0f)
                {
                    return 0f;
                }

                // The plugin's contribution and dayWeight are saved before ApplyPalette and
                // restored after it, so this call leaves them as they were.
                object savedContribution = contribution.GetValue(plugin), savedDayWeight = dayWeight.GetValue(plugin);
                FourArgs[0] = palette;
                FourArgs[1] = weights;
                FourArgs[2] = dawn;
                FourArgs[3] = night;
                apply.Invoke(plugin, FourArgs);
                // Read back from the argument array, because reflection stores a by-ref
                // parameter's new value there.
                palette = (OceanColorPalette)FourArgs[0];
                contribution.SetValue(plugin, savedContribution);
                dayWeight.SetValue(plugin, savedDayWeight);

                // total is clamped to at most 1. For example, total 0.8, dawn 0.25 and night 0
                // give 0.8 × 0.75 × 1 = 0.6.
                return Mathf.Clamp01(total) * (1f - Mathf.Clamp01(dawn)) * (1f - Mathf.Clamp01(night));
            }
            catch (System.Exception e)
            {
                Fail(e);
                return 0f;
            }
            finally
            {
                // Runs on every path so the shared arrays keep no weather set or palette
                // referenced.
                OneArg[0] = null;
                System.Array.Clear(FourArgs, 0, 4);
            }
        }
    }
}
