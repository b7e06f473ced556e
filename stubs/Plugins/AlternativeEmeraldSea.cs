// Stand-in for the Alternative Ocean Color plugin (BriviLin.AlternativeEmeraldSea, 1.2.0): tints the
// sea toward colour presets by daylight, weighted per weather set.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace AlternativeEmeraldSea
{
    [BepInPlugin(Guid, "Alternative Ocean Color", "1.2.0")]
    public class AlternativeEmeraldSeaPlugin : BaseUnityPlugin
    {
        public const string Guid = "BriviLin.AlternativeEmeraldSea";

        // The clear sky of a region leans mostly emerald; the other presets add a little.
        static readonly RegionalContribution ClearShare = new RegionalContribution
        {
            Emerald = new PaletteContribution { Weight = 0.6f },
            Aestrin = new PaletteContribution { Weight = 0.25f },
            Chronos = new PaletteContribution { Weight = 0.15f }
        };

        static WeatherSet currentSet;

        public static AlternativeEmeraldSeaPlugin Instance { get; private set; }

        ConfigEntry<bool> enabledSetting;
        WeatherSet registered;

        public RegionalContribution contribution;
        public float dayWeight;

        public bool Active => enabledSetting.Value;
        public Preset SelectedPreset { get; set; }
        public Preset AestrinPreset { get; set; }
        public Preset ChronosPreset { get; set; }

        void Awake()
        {
            Instance = this;
            enabledSetting = Config.Bind("General", "Enabled", true, "Tint the sea toward the presets.");
            SelectedPreset = new Preset("Emerald", new Color(0.02f, 0.38f, 0.3f), 6f, 0.15f);
            AestrinPreset = new Preset("Aestrin", new Color(0.05f, 0.22f, 0.42f), -4f, -0.05f);
            ChronosPreset = new Preset("Chronos", new Color(0.1f, 0.3f, 0.36f), 2f, 0.05f);
            Harmony harmony = new Harmony(Guid);
            harmony.Patch(AccessTools.Method(typeof(Weather), "ChangeWeather"),
                prefix: new HarmonyMethod(typeof(AlternativeEmeraldSeaPlugin), nameof(RememberSet)));
            harmony.Patch(AccessTools.Method(typeof(WeatherSet), "BlendSets"),
                postfix: new HarmonyMethod(typeof(AlternativeEmeraldSeaPlugin), nameof(FollowBlend)));
            harmony.Patch(AccessTools.Method(typeof(Weather), "ApplyWeather"),
                prefix: new HarmonyMethod(typeof(AlternativeEmeraldSeaPlugin), nameof(TintSea)));
        }

        // The region may load after the plugin, so its clear weather is registered when it appears.
        void Update()
        {
            Region region = Weather.instance != null ? Weather.instance.currentRegion : null;
            if (region != null && region.clearWeather != null && region.clearWeather != registered)
            {
                registered = region.clearWeather;
                PaletteRegistry.Set(registered, ClearShare);
            }
        }

        public void ApplyPalette(ref OceanColorPalette palette, RegionalContribution weights, float dawn, float night)
        {
            contribution = weights;
            dayWeight = (1f - Mathf.Clamp01(dawn)) * (1f - Mathf.Clamp01(night));
            Toward(ref palette, SelectedPreset, weights.Emerald.Weight * dayWeight);
            Toward(ref palette, AestrinPreset, weights.Aestrin.Weight * dayWeight);
            Toward(ref palette, ChronosPreset, weights.Chronos.Weight * dayWeight);
        }

        static void Toward(ref OceanColorPalette palette, Preset preset, float t)
        {
            if (preset == null || t <= 0f)
                return;
            t = Mathf.Clamp01(t);
            OceanColorPalette target = preset.Palette;
            palette.waterColor = Color.Lerp(palette.waterColor, target.waterColor, t);
            palette.surfaceColor = Color.Lerp(palette.surfaceColor, target.surfaceColor, t);
            palette.scatteringColor = Color.Lerp(palette.scatteringColor, target.scatteringColor, t);
            palette.temperature = Mathf.Lerp(palette.temperature, target.temperature, t);
            palette.tint = Mathf.Lerp(palette.tint, target.tint, t);
        }

        // Arguments by position (__n), whatever the game names them.
        static void FollowBlend(ref WeatherSet __0, WeatherSet __1, WeatherSet __2, float __3)
        {
            PaletteRegistry.Set(__0, RegionalContribution.Blend(PaletteRegistry.Get(__1), PaletteRegistry.Get(__2), __3));
        }

        static void RememberSet(WeatherSet __0)
        {
            currentSet = __0;
        }

        static void TintSea(ref OceanColorPalette ___finalPalette)
        {
            AlternativeEmeraldSeaPlugin plugin = Instance;
            if (plugin != null && plugin.Active && currentSet != null && Sun.sun != null)
                plugin.ApplyPalette(ref ___finalPalette, PaletteRegistry.Get(currentSet), Sun.sun.GetDawnLerp(), Sun.sun.GetNightLerp());
        }
    }

    public class Preset
    {
        public readonly string Name;
        public readonly OceanColorPalette Palette;

        public Preset(string name, Color water, float temperature, float tint)
        {
            Name = name;
            Palette = new OceanColorPalette
            {
                waterColor = water,
                surfaceColor = Color.Lerp(water, Color.white, 0.2f),
                scatteringColor = Color.Lerp(water, Color.white, 0.4f),
                temperature = temperature,
                tint = tint
            };
        }
    }

    public static class PaletteRegistry
    {
        static readonly Dictionary<WeatherSet, RegionalContribution> Contributions = new Dictionary<WeatherSet, RegionalContribution>();

        public static RegionalContribution Get(WeatherSet set)
        {
            return set != null && Contributions.TryGetValue(set, out RegionalContribution value) ? value : default(RegionalContribution);
        }

        public static void Set(WeatherSet set, RegionalContribution value)
        {
            if (set != null)
                Contributions[set] = value;
        }
    }

    public struct RegionalContribution
    {
        public PaletteContribution Emerald;
        public PaletteContribution Aestrin;
        public PaletteContribution Chronos;

        public static RegionalContribution Blend(RegionalContribution a, RegionalContribution b, float t)
        {
            return new RegionalContribution
            {
                Emerald = new PaletteContribution { Weight = Mathf.Lerp(a.Emerald.Weight, b.Emerald.Weight, t) },
                Aestrin = new PaletteContribution { Weight = Mathf.Lerp(a.Aestrin.Weight, b.Aestrin.Weight, t) },
                Chronos = new PaletteContribution { Weight = Mathf.Lerp(a.Chronos.Weight, b.Chronos.Weight, t) }
            };
        }
    }

    public struct PaletteContribution
    {
        public float Weight;
    }
}
