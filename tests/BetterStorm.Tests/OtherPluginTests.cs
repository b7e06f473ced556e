/*
 * Checks how the plugin cooperates with other loaded plugins: a HUD, a navigation suite, a sky
 * plugin and an ocean colour plugin, each found in the Chainloader by its GUID. One test registers
 * an unknown plugin under those GUIDs and expects every compatibility hook to back off with a
 * warning and add no Harmony patches. The other tests start the harness with the other plugins
 * present, place the magnetic mist or gentle snow relative to the player, and step time. They then
 * compare the others' drawn labels, compass cards, sky alphas, fog dome mesh and palette weights
 * with values computed from MagneticField, MagneticSky and the harness scene.
 */
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace BetterStorm.Tests
{
    /// <summary>
    /// An empty plugin with its own GUID and version 2.0.0, so any check for the expected plugin's
    /// layout or version fails on it.
    /// </summary>
    [BepInPlugin("test.other-layout", "Other Layout", "2.0.0")]
    internal sealed class OtherLayoutPlugin : BaseUnityPlugin
    {
    }

    public class OtherPluginTests
    {
        private const string Hud = "com.alsatra.sailwind.marinershud";
        private const string Suite = "com.dalberix.sailwind.navsuite";
        private const string OceanColor = "BriviLin.AlternativeEmeraldSea";

        /// <summary>
        /// Returns the one label drawn whose text starts with the prefix; Single throws if none or
        /// several match, so the GUI must be drawn first.
        /// </summary>
        private static string Label(string start) => GUILayout.Drawn.Single(c => c.Kind == "Label" && c.Text.StartsWith(start)).Text;

        [Fact]
        public void PatchesAreSkippedWithAWarningWhenTheLayoutDiffers()
        {
            using (var game = new GameHarness())
            {
                PluginInfo other = new GameObject("Other Layout").AddComponent<OtherLayoutPlugin>().Info;
                foreach (string guid in new[] { Hud, Suite, OceanColor })
                {
                    // Overwriting the registry entries makes each hook find an unrecognised plugin
                    // under the GUID it looks for.
                    Chainloader.PluginInfos[guid] = other;
                }
                // The patched method count is taken before installing, so the later equality shows
                // that no hook patched anything.
                int patched = Harmony.GetAllPatchedMethods().Count();
                var harmony = new Harmony(BetterStormPlugin.GUID);
                MarinersHudCompatibility.Install(harmony);
                VeltevexNavigationCompatibility.Install(harmony);
                AlternativeOceanColorLink.Found(other);
                OceanColorPalette palette = game.Scene.Region.clearWeather.dayPalette;
                // With the link unrecognised, Clear returns 0 and leaves the palette's temperature
                // as the clear day palette's own.
                Assert.Equal(0f, AlternativeOceanColorLink.Clear(game.Scene.Region.clearWeather, ref palette, 0f, 0f));
                Assert.Equal(game.Scene.Region.clearWeather.dayPalette.temperature, palette.temperature);

                Assert.Equal(patched, Harmony.GetAllPatchedMethods().Count());
                Assert.Contains("Mariners HUD layout not recognised; magnetic HUD effects disabled.", game.Log);
                Assert.Contains("Veltevex's Navigation Suite layout not recognised; its compasses stay true in the mist.", game.Log);
                Assert.Contains(game.Log, line => line.StartsWith("Gentle Snow: Alternative Ocean Color 2.0.0 is not the 1.2 Better Storm reads"));
                Assert.Empty(game.Errors);
            }
        }

        [Fact]
        public void HudShowsAnOffHeadingAndClockInTheMistAndKeepsTheTrueOnes()
        {
            // SaveWithOnly places just the magnetic mist, 4000 away along z, so the field is
            // partial rather than full.
            using (var game = new GameHarness(null, true, GameHarness.SaveWithOnly(("magnetic-mist", 0f, 4000f))))
            {
                BaseUnityPlugin hud = Chainloader.PluginInfos[Hud].Instance;
                // The HUD's private snapshot fields keep the true heading and time; only what is
                // drawn may be offset, so these must stay true.
                var heading = AccessTools.Field(hud.GetType(), "_snapHeadingDeg");
                var time = AccessTools.Field(hud.GetType(), "_snapTimeText");
                game.Scene.Player.rotation = Quaternion.Euler(0f, 90f, 0f);
                game.Step(1f);
                Assert.InRange(MagneticField.Strength, 0.5f, 0.99f);
                string trueTime = (string)time.GetValue(hud);

                EngineLoop.DrawGui();
                // The plugin's seeds for the heading and the clock.
                float shown = Mathf.Repeat(90f + MagneticField.CompassOffsetDegrees(19784), 360f);
                float hours = Mathf.Repeat(game.Scene.Sun.globalTime + MagneticField.DialOffsetDegrees(19785) / 360f, 24f);
                // The expected heading is rounded, wrapped into 0 to 359 and padded to three
                // digits, so 92.6 shows as 093 and 359.6 rounds to 360 and shows as 000.
                Assert.Equal("Heading " + Mathf.Repeat(Mathf.Round(shown), 360f).ToString("000") + "°", Label("Heading "));
                // The clock text is produced by the HUD's own static FormatGameTime, so only the
                // offset hours can differ.
                Assert.Equal("Time " + AccessTools.Method(hud.GetType(), "FormatGameTime").Invoke(null, new object[] { hours }), Label("Time "));
                Assert.NotEqual("Lat --", Label("Lat "));
                Assert.Equal(90f, (float)heading.GetValue(hud), 3);
                Assert.Equal(trueTime, time.GetValue(hud));

                // At full strength the HUD loses its fix.
                game.PlayerAt(game.Storm(CustomStormId.MagneticMist).transform, 0f, 0f);
                game.Step(1f);
                Assert.Equal(1f, MagneticField.Strength);
                EngineLoop.DrawGui();
                Assert.Equal("Lat --", Label("Lat "));
                Assert.Empty(game.Errors);
            }
        }

        [Fact]
        public void SuiteCardsAreTurnedInTheMistAndTrueOutside()
        {
            using (var game = new GameHarness(null, true, GameHarness.SaveWithOnly(("magnetic-mist", 0f, 4000f))))
            {
                game.Step(1f);
                Assert.True(MagneticField.Strength > 0f);
                var compass = game.Scene.Player.GetComponentInChildren<VeltevexNavTools.CompassPhysics>();
                var binnacle = game.Scene.Player.GetComponentInChildren<VeltevexNavTools.BinnaclePhysics>();
                foreach (var (instrument, card) in new (Component, Transform)[] { (compass, compass.compassCardTransform), (binnacle, binnacle.compassFace) })
                {
                    // Each instrument is seeded with its own instance ID, so the compass and the
                    // binnacle turn by different amounts. DeltaAngle absorbs wrap-around, so
                    // 359.99 and -0.01 count as equal.
                    float offset = MagneticField.CompassOffsetDegrees(instrument.GetInstanceID());
                    Assert.Equal(0f, Mathf.DeltaAngle(card.localEulerAngles.y, offset), 2);
                }

                // At 20000 from the mist the field is zero, and both cards must return to a yaw of
                // 0.
                game.PlayerAt(game.Storm(CustomStormId.MagneticMist).transform, 20000f, 0f);
                game.Step(1f);
                Assert.Equal(0f, MagneticField.Strength);
                Assert.Equal(0f, Mathf.DeltaAngle(compass.compassCardTransform.localEulerAngles.y, 0f), 2);
                Assert.Equal(0f, Mathf.DeltaAngle(binnacle.compassFace.localEulerAngles.y, 0f), 2);
                Assert.Empty(game.Errors);
            }
        }

        [Fact]
        public void RealisticSkiesFadeByTheMistsCover()
        {
            using (var game = new GameHarness(null, true, GameHarness.SaveWithOnly(("magnetic-mist", 0f, 5250f))))
            {
                // Global time 0 keeps the scene at night for the alpha check below.
                game.Scene.Sun.globalTime = 0f;
                game.Step(2f);
                Assert.InRange(MagneticSky.Cover, 0.4f, 0.6f);
                GameObject[] skies = { RealisticSkies.SkyboxManager.starSkybox, RealisticSkies.MoonPatch.Zodiac, RealisticSkies.MoonPatch.moonHalo };
                var renderers = skies.Select(sky => sky.GetComponent<MeshRenderer>())
                    .Concat(RealisticSkies.SkyboxManager.eclipticSkybox.GetComponentsInChildren<MeshRenderer>()).ToArray();
                // The 13 renderers are the three single sky objects plus every renderer under the
                // ecliptic skybox.
                Assert.Equal(13, renderers.Length);
                // At night the sky's own alpha is 1; the fade took the last frame's cover.
                Assert.All(renderers, renderer => Assert.InRange(renderer.material.color.a, 0.99f - MagneticSky.Cover, 1.01f - MagneticSky.Cover));
                Assert.Contains("RealisticSkies sky fades in the Magnetic Mist.", game.Log);
                Assert.Empty(game.Errors);
            }
        }

        [Fact]
        public void GentleSnowFollowsTheOceanColours()
        {
            // Latitude 40 with the snow 500 away leaves the player under full snow overcast.
            using (var game = new GameHarness(new GameSceneOptions { latitude = 40f }, true, GameHarness.SaveWithOnly(("gentle-snow", 0f, 500f))))
            {
                game.Step(2f);
                Assert.Equal(1f, GentleSnowLightPatch.Overcast());
                // Noon, and the clear sky's presets weigh 0.6 + 0.25 + 0.15.
                Assert.Equal(1f, GentleSnowBefore.Share, 4);
                // The ocean colour plugin's temperature read before the blend must come out below
                // zero in the snow.
                Assert.True(GentleSnowBefore.AocTemperature < 0f);
                // The snowy sky blends half of the way to cloudy for the ocean colours.
                var weights = AlternativeEmeraldSea.PaletteRegistry.Get(StormAccess.BlendedSet(game.Scene.WeatherStorms));
                Assert.Equal(0.3f, weights.Emerald.Weight, 4);
                Assert.Empty(game.Errors);
            }
        }

        [Fact]
        public void MistDomeFogReachesDownToCrestsSeaLevel()
        {
            using (var game = new GameHarness(null, true, GameHarness.SaveWithOnly(("magnetic-mist", 0f, 0f))))
            {
                // Two sea heights check that the dome follows the ocean's actual level rather than
                // a fixed zero.
                foreach (float sea in new[] { 0f, -16f })
                {
                    Crest.OceanRenderer.Instance.transform.position = new Vector3(0f, sea, 0f);
                    game.Step(1f);
                    Mesh mesh = GameObject.Find("Better Storm Mist Fog Dome").GetComponent<MeshFilter>().sharedMesh;
                    Vector3[] vertices = mesh.vertices;
                    Color[] colours = mesh.colors;
                    // Treats each vertex's y as the sine of its elevation, and takes the lowest
                    // elevation among vertices whose alpha is above zero.
                    float deepest = Enumerable.Range(0, vertices.Length).Where(i => colours[i].a > 0f)
                        .Min(i => Mathf.Asin(vertices[i].y) * Mathf.Rad2Deg);
                    // Below the horizon the fog fades out over the angle the eye stands above the sea.
                    float ramp = Mathf.Asin((game.Scene.Camera.transform.position.y - sea) / 300f) * Mathf.Rad2Deg;
                    // The lowest visible fog must sit within one degree above minus the ramp.
                    Assert.InRange(deepest, -ramp, 1f - ramp);
                }
                Assert.Empty(game.Errors);
            }
        }
    }
}
