/*
 * Covers the plugin's start-up, the save and load round trip, session teardown, the config
 * drawers, the stepped config range and the handling of bad save data. Saves are built as text: a
 * fixed [game] block followed by [modData] key=value lines for each storm. The harness loads a
 * save, Step advances play, and SaveGame and LoadGame round-trip GameState.modData. Teardown
 * happens when GameState.playing is cleared and play is stepped. After it, every light, object,
 * follow state and music the plugin touched must be restored or gone. Drawers wraps the
 * Configuration Manager so a test can open or close a drawer by its header and read the controls
 * drawn.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace BetterStorm.Tests
{
    public class PluginStartTests
    {
        // Caught at the save's own hour, day 1 at 12:00.
        private const string Following = "BriviLin.BetterStorm.magnetic-mist-follow.v1={\"version\":1,\"following\":true,\"followStart\":36.0}";

        /// <summary>
        /// Each given modData entry becomes its own line under the header, and the text ends with a
        /// newline.
        /// </summary>
        private static string Save(params string[] modData) => "[game]\nday=1\ntime=12\n[modData]\n" + string.Join("\n", modData) + "\n";

        [Fact]
        public void PluginLoadsAndPatchesTheGame()
        {
            using (var game = new GameHarness())
            {
                // The instance registered under the plugin's GUID is the harness's own plugin
                // object, which shows the Chainloader loaded it.
                Assert.Same(game.Plugin, Chainloader.PluginInfos[BetterStormPlugin.GUID].Instance);
                Assert.Contains(game.Log, line => line.StartsWith("Patched the game's storm reset range and landing"));
                // A transpiler owned by the plugin's GUID on Wind.SetNewWindTarget shows the
                // patches were applied under that owner.
                Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(Wind), "SetNewWindTarget")).Transpilers, patch => patch.owner == BetterStormPlugin.GUID);
                game.Step(5f);
                // Once running, the weather holds the game's three storms plus one for each custom
                // catalog entry.
                Assert.Equal(3 + StormCatalog.Custom.Length, StormAccess.Storms(game.Scene.WeatherStorms).Length);
                Assert.Empty(game.Errors);
            }
        }

        [Fact]
        public void SaveThenLoadRestoresChancesAndFollowState()
        {
            // Sets different awake flags for two custom storms and the game's storm index 1, and
            // starts following. The copy saved from this state is kept for the final load.
            using (var game = new GameHarness(save: Save("BriviLin.BetterStorm.hurricane-awake.v1=0", "BriviLin.BetterStorm.magnetic-mist-awake.v1=1",
                "BriviLin.BetterStorm.game-storm-1-awake.v1=0", Following)))
            {
                game.Step(1f);
                string saved = game.SaveGame();
                Assert.Equal("0", GameState.modData["BriviLin.BetterStorm.hurricane-awake.v1"]);
                Assert.Equal("1", GameState.modData["BriviLin.BetterStorm.magnetic-mist-awake.v1"]);
                Assert.Equal("0", GameState.modData["BriviLin.BetterStorm.game-storm-1-awake.v1"]);

                // The second save flips every flag and carries no follow data, so loading it must
                // end the follow.
                game.LoadGame(Save("BriviLin.BetterStorm.hurricane-awake.v1=1", "BriviLin.BetterStorm.magnetic-mist-awake.v1=0",
                    "BriviLin.BetterStorm.game-storm-1-awake.v1=1"));
                game.Step(1f);
                Assert.True(game.Storm(CustomStormId.Hurricane).Storm.active);
                Assert.False(game.Storm(CustomStormId.MagneticMist).Storm.active);
                Assert.False(MagneticMistFollow.IsFollowing);

                // Reloading the first save must bring back every flag, including the one for the
                // game's storm at index 1, and the follow.
                game.LoadGame(saved);
                game.Step(1f);
                Assert.False(game.Storm(CustomStormId.Hurricane).Storm.active);
                Assert.True(game.Storm(CustomStormId.MagneticMist).Storm.active);
                Assert.False(game.Scene.Storms[1].active);
                Assert.True(MagneticMistFollow.IsFollowing);
            }
        }

        [Fact]
        public void SessionEndRestoresWhatThePluginChanged()
        {
            StormMusicTests.WithSongs(() =>
            {
                StormMusicTests.WriteWav("MagneticMist.wav", 1f);
                // A custom effect of each kind is placed: the mist on the player, and a squall,
                // the snow and the sandstorm 30000 away, each in a different direction. Follow
                // data is added on top.
                using (var game = new GameHarness(new GameSceneOptions { latitude = 40f }, save: GameHarness.SaveWithOnly(("magnetic-mist", 0f, 0f),
                    ("squall-1", -30000f, 0f), ("gentle-snow", 0f, 30000f), ("sandstorm", 30000f, 0f)) + Following))
                {
                    Light sun = game.Scene.Sun.GetComponent<Light>();
                    Light moon = game.Scene.Moon.moonlightWorld;
                    game.Step(1.5f);
                    // While the mist covers the player, both lights' shadows are below the values
                    // restored by teardown.
                    Assert.True(sun.shadowStrength < 0.9f && moon.shadowStrength < 0.6f);
                    Assert.NotNull(GameObject.Find("Better Storm Mist Fog Dome"));
                    Assert.True(MagneticMistFollow.IsFollowing);
                    Assert.Equal(StormKind.MagneticMist, StormMusic.Playing);

                    GameState.playing = false;
                    game.Step(0.5f);
                    // Teardown sets the sun's shadow strength to 0.9 and the moon's to 0.6.
                    Assert.Equal(0.9f, sun.shadowStrength);
                    Assert.Equal(0.6f, moon.shadowStrength);
                    Assert.Null(GameObject.Find("Better Storm Mist Fog Dome"));
                    Assert.False(MagneticMistFollow.IsFollowing);
                    Assert.Null(StormMusic.Source);
                    Assert.Null(GameObject.Find("Better Storm storm music"));

                    // Out of play the game's rain and fog are the game's, in each storm.
                    game.Scene.Player.position = new Vector3(-30000f, 0f, 0f);
                    game.Step(1f);
                    Assert.Null(GameObject.Find("Better Storm Rain"));
                    game.Scene.Player.position = new Vector3(0f, 0f, 30000f);
                    game.Step(1f);
                    Assert.Null(GameObject.Find("Better Storm Snow"));
                    game.Scene.Player.position = new Vector3(30000f, 0f, 0f);
                    game.Step(1f);
                    FogEffectController fog = FogEffectController.instance;
                    // Without the sandstorm's tint, the fog particles take the game's own blend of
                    // no-fog colour and scene fog colour.
                    Assert.Equal(Color.Lerp(fog.noFogColor, RenderSettings.fogColor, fog.currentFogFromRegion), fog.fogParticles.main.startColor.color);
                    Assert.Null(GameObject.Find("Better Storm Sand"));
                }
            });
        }

        [Fact]
        public void ClosedDrawersHideAndTheMistDebugDrawerActs()
        {
            // The v2 position key puts the mist 30000 along x at load.
            using (var game = new GameHarness(otherPlugins: true, save: Save("BriviLin.BetterStorm.magnetic-mist-awake.v1=1",
                "BriviLin.BetterStorm.magnetic-mist-position.v2=30000,0,0", Following)))
            {
                game.Step(0.5f);
                // Drawer state lasts across tests, so both drawers are forced shut before checking
                // that none of their controls is drawn.
                Drawers.Set("Storm Music", false);
                Drawers.Set("Magnetic Mist Debug", false);
                Assert.DoesNotContain(Drawers.Draw(), control => control.Kind == "Toggle" || control.Text == "Summon");

                Drawers.Set("Magnetic Mist Debug", true);
                Assert.Contains(GUILayout.Drawn, control => control.Kind == "Label" && control.Text == MagneticMistFollow.DescribeState());
                Assert.StartsWith("Following: ", MagneticMistFollow.DescribeState());
                // Answered buttons act on the following Draw, which is why each Answer is followed
                // by one.
                GUILayout.Answer("End Follow", true);
                Drawers.Draw();
                // Ending the follow starts a 168-hour cooldown while the mist moves away.
                Assert.StartsWith("Cooldown: 168.0 h left; moving away", MagneticMistFollow.DescribeState());
                GUILayout.Answer("Clear Cooldown", true);
                // Clearing the cooldown and summoning are both answered before one draw, leaving
                // the mist wandering and able to capture.
                GUILayout.Answer("Summon", true);
                Drawers.Draw();
                Assert.Equal("Wandering (can capture)", MagneticMistFollow.DescribeState());
                Vector3 offset = game.Storm(CustomStormId.MagneticMist).transform.position - game.Scene.Player.position;
                // Summon sets the mist down at the core radius plus the spin blend distance from
                // the player, measured flat, to whole units.
                Assert.Equal(MagneticMistRules.CoreRadius + MagneticMistRules.SpinBlendDistance, new Vector3(offset.x, 0f, offset.z).magnitude, 0);
            }
        }

        [Fact]
        public void SteppedRangeSnapsToItsStepsWithinItsLimits()
        {
            var volume = new SteppedAcceptableValueRange(0f, 1f, 0.05f);
            // 0.53 is 10.6 steps of 0.05 from 0, which rounds to 11 steps, giving 0.55.
            Assert.Equal(0.55f, (float)volume.Clamp(0.53f), 4);
            // Values outside the limits clamp to the nearest limit.
            Assert.Equal(0f, (float)volume.Clamp(-2f));
            Assert.Equal(1f, (float)volume.Clamp(3f));
            // 1 is 2.5 steps of 0.4, which rounds up past the maximum.
            Assert.Equal(1f, (float)new SteppedAcceptableValueRange(0f, 1f, 0.4f).Clamp(1f));
            // Steps count from the minimum.
            Assert.Equal(0.45f, (float)new SteppedAcceptableValueRange(0.05f, 1f, 0.2f).Clamp(0.5f), 4);
            Assert.True(volume.IsValid(0.55f));
            Assert.False(volume.IsValid(0.53f));
            Assert.False(volume.IsValid(1.5f));
            // A string is rejected even when it reads as an in-range number.
            Assert.False(volume.IsValid("0.5"));
        }

        [Fact]
        public void BadSaveDataIsIgnoredWithAWarning()
        {
            // The awake key is built from the storm's catalog id with a v1 suffix.
            Assert.Equal("BriviLin.BetterStorm.hurricane-awake.v1", StormChance.AwakeKey(StormCatalog.Find(CustomStormId.Hurricane)));
            // A value of yes is not a readable flag, and follow data at version 2 is not accepted,
            // so both are dropped.
            using (var game = new GameHarness(save: Save("BriviLin.BetterStorm.hurricane-awake.v1=yes", Following.Replace("\"version\":1", "\"version\":2"))))
            {
                Assert.Contains("Ignoring invalid storm chance save data in key BriviLin.BetterStorm.hurricane-awake.v1.", game.Log);
                Assert.False(MagneticMistFollow.IsFollowing);
                game.Step(0.5f);
                // With its saved flag ignored, the hurricane rolls its chance afresh.
                Assert.Contains(game.Log, line => line.StartsWith("Storm chance: Hurricane rolled"));

                // Only log lines written after this point are searched, so the second warning must
                // come from the reload.
                int seen = game.Log.Count;
                // Removing the closing brace leaves the follow data unparseable.
                game.LoadGame(Save(Following.Replace("}", "")));
                Assert.False(MagneticMistFollow.IsFollowing);
                Assert.Contains(game.Log.Skip(seen), line => line.StartsWith("Ignoring invalid Magnetic Mist follow data"));
            }
        }

    }

    /// <summary>
    /// The plugin's drawers as the Configuration Manager draws them.
    /// </summary>
    internal static class Drawers
    {
        /// <summary>
        /// Clears the recorded controls, has the Configuration Manager draw the custom drawers, and
        /// returns what this pass drew.
        /// </summary>
        internal static IReadOnlyList<GUILayout.Control> Draw()
        {
            GUILayout.ClearDrawn();
            ((ConfigurationManager.ConfigurationManager)Chainloader.PluginInfos["com.bepis.bepinex.configurationmanager"].Instance).DrawCustomDrawers();
            return GUILayout.Drawn;
        }

        // A drawer stays open for as long as the plugin's assembly is loaded, so across tests.
        internal static void Set(string title, bool open)
        {
            string header = (open ? "[+] " : "[-] ") + title;
            // A closed drawer's header reads [+] and an open one's reads [-]. The header is
            // clicked only when it shows the opposite of the wanted state, so asking for the
            // current state does nothing.
            if (Draw().Any(control => control.Text == header))
            {
                GUILayout.Answer(header, true);
                // Redraws so the click is applied and the drawer changes state.
                Draw();
            }
        }
    }
}
