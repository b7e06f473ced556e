/*
 * Keeps a storm-eye fog dome and the night sky in step with the storm state. Tick reads the
 * current storm influence, sets the dome's alpha from eye clearness and its three tone values from
 * DeckTone, then shows it; with no eye it shows the dome at zero alpha and leaves its tones
 * untouched. Four Harmony postfixes, on the game's Stars, Moon and Rainbow updates, scale what
 * those set by 1 minus MagneticSky.Cover, so at zero cover they change no colors. The Realistic
 * Skies helper looks up that mod's static fields once, the first time cover is above zero, and
 * fades its objects the same way.
 */
using HarmonyLib;
using TFBGames;
using UnityEngine;

namespace BetterStorm
{
    // A fog dome shown only inside a storm's eye: it is full to 20m and fades
    // out by 30m, and its alpha follows the eye's clearness.
    internal static class StormHorizonFog
    {
        /// <summary>
        /// Passed to the dome below as its full and fade distances.
        /// </summary>
        private const float FullTo = 20f;
        private const float FadeTo = 30f;

        /// <summary>
        /// Starting tone of the rendered share in DeckTone; it falls to zero as the white share
        /// comes in.
        /// </summary>
        internal const float FoggedDeckTone = 1f;

        /// <summary>
        /// Tone an eye blends toward at low clearness; as clearness rises the target moves to
        /// WhiteDeckTone times the night factor.
        /// </summary>
        internal const float EyeStormTone = 0.6f;

        // The white tone is fully in once this share of the way outward.
        internal const float WhiteWithin = 0.1f;

        /// <summary>
        /// Sun lift for the outer composition; inside an eye it is blended toward EyeSunLift by the
        /// same k that fades the rendered tone.
        /// </summary>
        internal const float OutsideSunLift = 0.9f;
        internal const float EyeSunLift = 0.85f;
        /// <summary>
        /// Clearness at which the eye's look is fully in: it drives both the dome alpha in Tick and
        /// k in DeckTone, so clearness 0.1 gives 0.5 for each and anything from 0.2 up gives 1.
        /// </summary>
        private const float EyeToneWithin = 0.2f;

        /// <summary>
        /// The single dome instance shared by Tick, Alpha and Shutdown.
        /// </summary>
        private static readonly FogDome dome = new FogDome("Better Storm storm horizon fog",
            FullTo, FadeTo, false, true);

        /// <summary>
        /// Unlike the constants these two are writable fields; DeckTone reads them on every call,
        /// so a change shows on the next Tick.
        /// </summary>
        internal static float WhiteDeckTone = 0.6f;
        internal static float OutsideWhiteTone = 0.59f;
        internal static float Alpha => dome.Alpha;

        internal static void Tick()
        {
            // Stays zero unless an eye is present, so leaving the eye hides the dome through Show
            // rather than by skipping it.
            float alpha = 0f;
            WeatherStorms storms = WeatherStorms.instance;
            StormInfluence influenceValue;
            if (StormInfluenceService.TryGetCurrent(out influenceValue) && influenceValue.Eye != null)
            {
                // Without a WeatherStorms instance the fixed 0.66 is used as the start of the
                // outward range.
                float start = storms != null ? StormAccess.CloudyBorder(storms) : 0.66f;
                alpha = Mathf.InverseLerp(0f, EyeToneWithin, influenceValue.EyeClearness);
                // Distance is remapped so the border reads 0 and the storm's edge 1: with start
                // 0.66, a normalized distance of 0.83 gives 0.5, and anything inside the border
                // clamps to 0.
                DeckTone(Mathf.InverseLerp(start, 1f, influenceValue.NormalizedDistance),
                    influenceValue.EyeClearness, out float rendered, out float before, out float lift);
                // The dome's tone values are written only while an eye is present; outside one
                // Tick leaves them as they were.
                dome.RenderedTone = rendered;
                dome.Tone = before;
                dome.SunLift = lift;
            }

            dome.Show(alpha);
        }

        // The fogged tone gives way to the night-blended white tone within
        // WhiteWithin of the outside; in a clearing eye both blend toward the
        // eye's tone. The sun lift follows the white share of the composition.
        internal static void DeckTone(float outside, float clearness,
            out float rendered, out float before, out float sunLift)
        {
            // white is the share of the way to WhiteWithin: outside 0.05 gives 0.5, and from 0.1
            // on it is 1.
            float white = Mathf.InverseLerp(0f, WhiteWithin, outside);
            float night = StormEye.NightWhite();
            // Worked case with night 1, outside 0.05 and no clearness: rendered 0.5, before 0.295,
            // sun lift 0.9 × 0.295 / 0.795, about 0.33.
            rendered = FoggedDeckTone * (1f - white);
            before = OutsideWhiteTone * white * night;
            float sunLiftOutside = OutsideSunLift;
            if (clearness > 0f)
            {
                // Continuing that case at clearness 0.1: k is 0.5, rendered halves to 0.25, before
                // moves halfway to 0.6 (0.4475) and the outside lift becomes 0.875.
                float k = Mathf.InverseLerp(0f, EyeToneWithin, clearness);
                rendered *= 1f - k;
                before = Mathf.Lerp(before, Mathf.Lerp(EyeStormTone, WhiteDeckTone * night, clearness), k);
                sunLiftOutside = Mathf.Lerp(sunLiftOutside, EyeSunLift, k);
            }
            // The lift is scaled by before's share of the combined tone; when both tones are zero
            // the division is skipped and the lift is zero.
            sunLift = rendered + before > 0f ? sunLiftOutside * before / (rendered + before) : 0f;
        }
        internal static void Shutdown() => dome.Shutdown();
    }

    // Stars.Update's postfix scales the alpha the game set by the magnetic
    // sky's remaining visibility. The renderer field is private, so it is
    // taken by reflection.
    [HarmonyPatch(typeof(Stars), "Update")]
    internal static class MagneticStarsPatch
    {
        /// <summary>
        /// Resolved once for the class and reused every frame, so no reflection lookup happens per
        /// call.
        /// </summary>
        private static readonly AccessTools.FieldRef<Stars, Renderer> StarsRenderer =
            AccessTools.FieldRefAccess<Stars, Renderer>("renderer");

        [HarmonyPostfix]
        private static void Postfix(Stars __instance)
        {
            // k is the sky's remaining visibility: cover 0.25 gives 0.75.
            float k = 1f - MagneticSky.Cover;
            Renderer renderer = StarsRenderer(__instance);
            // With no cover k is 1 and the game's color is left exactly as set; a missing renderer
            // is skipped.
            if (k >= 1f || renderer == null)
            {
                return;
            }

            Color color = renderer.material.color;
            // Multiplying keeps the game's own alpha as the upper bound, so cover 0.25 turns alpha
            // 0.8 into 0.6.
            color.a *= k;
            renderer.material.color = color;
        }
    }

    // The moon's emission is scaled by the magnetic sky's remaining
    // visibility after the game's Update sets it. A moon the cover scaled to
    // silence is hidden, not left emitting black.
    [HarmonyPatch(typeof(Moon), "Update")]
    internal static class MagneticMoonPatch
    {
        private static readonly AccessTools.FieldRef<Moon, Renderer> MoonRenderer =
            AccessTools.FieldRefAccess<Moon, Renderer>("renderer");

        [HarmonyPostfix]
        private static void Postfix(Moon __instance)
        {
            Renderer renderer = MoonRenderer(__instance);
            if (renderer == null)
            {
                return;
            }

            float k = 1f - MagneticSky.Cover;
            // k at or under 0.001 counts as gone, so the renderer is switched off rather than
            // drawn with near-zero emission.
            bool faded = k <= 0.001f;
            // MagneticSky.MoonHidden records that this patch switched the renderer off; only then
            // is it switched back on, so a renderer disabled elsewhere is left alone.
            if (faded && renderer.enabled)
            {
                renderer.enabled = false;
                MagneticSky.MoonHidden = true;
            }
            else if (!faded && MagneticSky.MoonHidden)
            {
                renderer.enabled = true;
                MagneticSky.MoonHidden = false;
            }

            // Emission is scaled only while visible and partly covered; a hidden moon and an
            // uncovered one keep the game's emission.
            if (!faded && k < 1f)
            {
                renderer.material.SetColor("_EmissionColor",
                    renderer.material.GetColor("_EmissionColor") * k);
            }
        }
    }

    // The rainbow's main bow, double bow and glow are faded by the cover
    // after the game's Update, while playing.
    [HarmonyPatch(typeof(Rainbow), "Update")]
    internal static class MagneticRainbowPatch
    {
        private static readonly AccessTools.FieldRef<Rainbow, Renderer> Main =
            AccessTools.FieldRefAccess<Rainbow, Renderer>("mainRainbow");

        private static readonly AccessTools.FieldRef<Rainbow, Renderer> Double =
            AccessTools.FieldRefAccess<Rainbow, Renderer>("doubleRainbow");

        private static readonly AccessTools.FieldRef<Rainbow, Renderer> Glow =
            AccessTools.FieldRefAccess<Rainbow, Renderer>("rainbowGlow");

        [HarmonyPostfix]
        private static void Postfix(Rainbow __instance)
        {
            // Outside play the rainbow keeps the game's colors.
            if (!GameState.playing)
            {
                return;
            }

            float k = 1f - MagneticSky.Cover;
            if (k >= 1f)
            {
                return;
            }

            // Each renderer is faded on its own, so a missing one does not stop the others.
            Fade(Main(__instance), k);
            Fade(Double(__instance), k);
            Fade(Glow(__instance), k);
        }

        private static void Fade(Renderer renderer, float k)
        {
            if (renderer == null)
            {
                return;
            }

            Color color = renderer.material.color;
            color.a *= k;
            renderer.material.color = color;
        }
    }

    // Realistic Skies draws its own star, planet, zodiac and moon halo
    // objects. This postfix runs last, after that mod's, so the fade wins;
    // absent the mod nothing runs. Fields resolve by name at first use.
    [HarmonyPatch(typeof(Stars), "Update")]
    internal static class RealisticSkiesFadePatch
    {
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter("com.skyauthor.realisticskies")]
        private static void Postfix()
        {
            // Passes remaining visibility; the helper returns at once when it is 1.
            RealisticSkiesCompatibility.Fade(1f - MagneticSky.Cover);
        }
    }
    /// <summary>
    /// Holds reflection handles into Realistic Skies, found by type and field name once and then
    /// reused.
    /// </summary>
    internal static class RealisticSkiesCompatibility
    {
        /// <summary>
        /// resolved marks that lookup has been tried; usable that every handle was found and is
        /// static.
        /// </summary>
        private static bool resolved;
        private static bool usable;
        private static System.Reflection.FieldInfo starSkybox;
        private static System.Reflection.FieldInfo eclipticSkybox;
        private static System.Reflection.FieldInfo zodiac;
        private static System.Reflection.FieldInfo moonHalo;
        private static System.Reflection.FieldInfo disableAll;
        private static System.Reflection.FieldInfo zodiacOn;
        private static System.Reflection.FieldInfo moonSizeOn;
        private static System.Reflection.FieldInfo planetsOn;

        internal static void Fade(float k)
        {
            // Returning before Resolve delays the lookup, and its log line, until the first frame
            // with cover.
            if (k >= 1f)
            {
                return;
            }

            if (!resolved)
            {
                Resolve();
            }

            // Nothing is faded when the lookup failed or that mod's own disable setting is on.
            if (!usable || Flag(disableAll))
            {
                return;
            }

            // Stars fade whenever usable; zodiac, moon halo and planets only when their toggles
            // are on.
            FadeObject(Get(starSkybox), k);
            if (Flag(zodiacOn))
            {
                FadeObject(Get(zodiac), k);
            }

            if (Flag(moonSizeOn))
            {
                FadeObject(Get(moonHalo), k);
            }

            if (Flag(planetsOn))
            {
                UnityEngine.GameObject planets = Get(eclipticSkybox);
                if (planets == null)
                {
                    return;
                }

                // Each direct child of the planet skybox and that child's first child are faded;
                // deeper descendants are not.
                foreach (UnityEngine.Transform child in planets.transform)
                {
                    FadeObject(child.gameObject, k);
                    if (child.childCount > 0)
                    {
                        FadeObject(child.GetChild(0).gameObject, k);
                    }
                }
            }
        }

        private static void FadeObject(UnityEngine.GameObject obj, float k)
        {
            // Inactive objects and objects without a MeshRenderer are skipped.
            if (obj == null || !obj.activeInHierarchy)
            {
                return;
            }

            UnityEngine.MeshRenderer renderer = obj.GetComponent<UnityEngine.MeshRenderer>();
            if (renderer == null)
            {
                return;
            }

            UnityEngine.Color color = renderer.material.color;
            color.a *= k;
            renderer.material.color = color;
        }

        private static UnityEngine.GameObject Get(System.Reflection.FieldInfo field)
        {
            // The fields are static, so the value is read with a null target; anything that is not
            // a GameObject comes back null and FadeObject skips it.
            return field.GetValue(null) as UnityEngine.GameObject;
        }

        private static bool Flag(System.Reflection.FieldInfo field)
        {
            BepInEx.Configuration.ConfigEntry<bool> entry =
                field.GetValue(null) as BepInEx.Configuration.ConfigEntry<bool>;
            // A missing or differently typed setting counts as off.
            return entry != null && entry.Value;
        }

        private static void Resolve()
        {
            // Set first so a failed or absent lookup is not retried every frame.
            resolved = true;
            // Without that plugin loaded, usable stays false and no types are searched.
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("com.skyauthor.realisticskies"))
            {
                return;
            }

            // A type not found leaves its fields null, which fails the IsStatic check below.
            System.Type skybox = HarmonyLib.AccessTools.TypeByName("RealisticSkies.SkyboxManager");
            System.Type moon = HarmonyLib.AccessTools.TypeByName("RealisticSkies.MoonPatch");
            System.Type plugin = HarmonyLib.AccessTools.TypeByName("RealisticSkies.Plugin");
            starSkybox = skybox != null ? HarmonyLib.AccessTools.Field(skybox, "starSkybox") : null;
            eclipticSkybox = skybox != null ? HarmonyLib.AccessTools.Field(skybox, "eclipticSkybox") : null;
            zodiac = moon != null ? HarmonyLib.AccessTools.Field(moon, "Zodiac") : null;
            moonHalo = moon != null ? HarmonyLib.AccessTools.Field(moon, "moonHalo") : null;
            disableAll = plugin != null ? HarmonyLib.AccessTools.Field(plugin, "configDisable") : null;
            zodiacOn = plugin != null ? HarmonyLib.AccessTools.Field(plugin, "configZodiacToggle") : null;
            moonSizeOn = plugin != null ? HarmonyLib.AccessTools.Field(plugin, "configMoonSizeToggle") : null;
            planetsOn = plugin != null ? HarmonyLib.AccessTools.Field(plugin, "configPlanetsToggle") : null;
            // All eight must be static fields, since Get and Flag read them with no instance.
            usable = IsStatic(starSkybox) && IsStatic(eclipticSkybox) && IsStatic(zodiac)
                && IsStatic(moonHalo) && IsStatic(disableAll) && IsStatic(zodiacOn)
                && IsStatic(moonSizeOn) && IsStatic(planetsOn);
            if (usable)
            {
                BetterStormPlugin.Instance?.LogFeatureInfo("RealisticSkies sky fades in the Magnetic Mist.");
            }
            else
            {
                BetterStormPlugin.Instance?.LogFeatureWarning("RealisticSkies layout not recognised; its sky stays visible in the Magnetic Mist.");
            }
        }

        private static bool IsStatic(System.Reflection.FieldInfo field)
        {
            return field != null && field.IsStatic;
        }
    }
}
