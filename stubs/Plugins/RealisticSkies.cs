// Stand-in for the Realistic Skies plugin (com.skyauthor.realisticskies): its own star sky,
// planets on the ecliptic, zodiac and moon halo, faded in with the night.
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace RealisticSkies
{
    [BepInPlugin(Guid, "Realistic Skies", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.skyauthor.realisticskies";

        public static ConfigEntry<bool> configDisable;
        public static ConfigEntry<bool> configZodiacToggle;
        public static ConfigEntry<bool> configMoonSizeToggle;
        public static ConfigEntry<bool> configPlanetsToggle;

        void Awake()
        {
            configDisable = Config.Bind("General", "Disable", false, "Leave the game's own sky alone.");
            configZodiacToggle = Config.Bind("Sky", "Zodiac", true, "Draw the zodiac constellations.");
            configMoonSizeToggle = Config.Bind("Sky", "Moon Size", true, "Draw the larger moon's halo.");
            configPlanetsToggle = Config.Bind("Sky", "Planets", true, "Draw the planets on the ecliptic.");
            new Harmony(Guid).Patch(AccessTools.Method(typeof(TFBGames.Stars), "Update"),
                postfix: new HarmonyMethod(typeof(SkyboxManager), nameof(SkyboxManager.Shine)));
        }

        void Start()
        {
            SkyboxManager.Build();
            MoonPatch.Build();
        }

        internal static GameObject SkyObject(string name, Transform parent)
        {
            GameObject sky = new GameObject(name);
            if (parent != null)
                sky.transform.SetParent(parent, false);
            sky.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Sprites/Default")) { color = Color.white };
            return sky;
        }
    }

    public static class SkyboxManager
    {
        public static GameObject starSkybox;
        public static GameObject eclipticSkybox;

        static readonly string[] Planets = { "Mercury", "Venus", "Mars", "Jupiter", "Saturn" };

        internal static void Build()
        {
            starSkybox = Plugin.SkyObject("Realistic Stars", null);
            eclipticSkybox = new GameObject("Realistic Ecliptic");
            foreach (string name in Planets)
                Plugin.SkyObject(name + " Glow", Plugin.SkyObject(name, eclipticSkybox.transform).transform);
        }

        // Runs after the game's star update, so this sky follows the same night.
        internal static void Shine()
        {
            bool on = !Plugin.configDisable.Value;
            float night = Sun.sun != null ? Sun.sun.GetNightLerp() : 0f;
            Show(starSkybox, on, night);
            Show(MoonPatch.Zodiac, on && Plugin.configZodiacToggle.Value, night);
            Show(MoonPatch.moonHalo, on && Plugin.configMoonSizeToggle.Value, night);
            if (eclipticSkybox == null)
                return;
            eclipticSkybox.SetActive(on && Plugin.configPlanetsToggle.Value);
            foreach (Transform planet in eclipticSkybox.transform)
            {
                Show(planet.gameObject, true, night);
                if (planet.childCount > 0)
                    Show(planet.GetChild(0).gameObject, true, night);
            }
        }

        static void Show(GameObject sky, bool on, float alpha)
        {
            if (sky == null)
                return;
            sky.SetActive(on);
            if (!on)
                return;
            MeshRenderer renderer = sky.GetComponent<MeshRenderer>();
            Color color = renderer.material.color;
            color.a = alpha;
            renderer.material.color = color;
        }
    }

    public static class MoonPatch
    {
        public static GameObject Zodiac;
        public static GameObject moonHalo;

        internal static void Build()
        {
            Zodiac = Plugin.SkyObject("Realistic Zodiac", null);
            moonHalo = Plugin.SkyObject("Realistic Moon Halo", null);
        }
    }
}
