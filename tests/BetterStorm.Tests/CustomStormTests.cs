/*
 * Drives the mod's custom storms through GameHarness, which builds a scene, can load a save text
 * whose modData lines give each storm's position and awake state, and advances time with Step. The
 * assertions then read storm transforms, the storm the game selects as current, log lines and
 * errors. Plugin config entries are changed between steps to exercise Reset Range, follow hours,
 * storm chances and the cloud formation setting. The last two tests call the rule classes directly
 * with chosen numbers and run no scene. Static services such as StormChance, MagneticMistFollow
 * and GameState.playing are set and read directly, so each test's outcome depends on its order of
 * steps.
 */
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace BetterStorm.Tests
{
    public class CustomStormTests
    {
        /// <summary>
        /// Turns a definition's SaveKey into the short key that GameHarness.SaveWith takes by
        /// dropping the mod prefix and the position suffix. For example, a key ending in
        /// squall-1-position.v2 gives squall-1, which later tests use literally.
        /// </summary>
        private static string KeyOf(StormDefinition definition) => definition.SaveKey.Replace("BriviLin.BetterStorm.", "").Replace("-position.v2", "");

        /// <summary>
        /// Horizontal distance: both points are flattened to y 0, so only x and z count.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b) => Vector3.Distance(new Vector3(a.x, 0f, a.z), new Vector3(b.x, 0f, b.z));

        [Fact]
        public void CustomStormsAreMadeAndSelectableWithTheirKinds()
        {
            // North of Gentle Snow's limit and near High Pressure's, so neither is parked; 14 km apart on a ring.
            var storms = StormCatalog.Custom.Select((d, i) => (KeyOf(d), 20000f * Mathf.Cos(i * 0.7f), 20000f * Mathf.Sin(i * 0.7f))).ToArray();
            using (var game = new GameHarness(new GameSceneOptions { latitude = 37.5f }, false, GameHarness.SaveWith(storms)))
            {
                game.Step(1f);
                WanderingStorm[] all = StormAccess.Storms(game.Scene.WeatherStorms);
                // The game's three own storms come first, in the scene's order. Each custom storm
                // follows at index 3 plus its Id, which the loop below relies on.
                Assert.Equal(3 + StormCatalog.Custom.Length, all.Length);
                Assert.Equal(game.Scene.Storms, all.Take(3));
                foreach (StormDefinition definition in StormCatalog.Custom)
                {
                    ModStormController controller = all[3 + (int)definition.Id].GetComponent<ModStormController>();
                    Assert.Same(definition, controller.Definition);
                    // Putting the player 100 units off each storm in turn and stepping once must
                    // make that storm current, and the influence service must then report the
                    // definition's kind.
                    game.PlayerAt(controller.transform, 100f, 0f);
                    game.Step(1f);
                    Assert.Same(controller.Storm, game.Scene.WeatherStorms.GetCurrentStorm());
                    Assert.True(StormInfluenceService.TryGetCurrent(out StormInfluence influence));
                    Assert.Equal(definition.Kind, influence.Kind);
                }
                Assert.Empty(game.Errors);
            }
        }

        [Fact]
        public void DormantStormStaysDormantWithThePlayerInside()
        {
            // Squall 1 is saved asleep (its awake flag is 0) and placed at the origin.
            string save = "[game]\n[modData]\nBriviLin.BetterStorm.squall-1-awake.v1=0\nBriviLin.BetterStorm.squall-1-position.v2=0,0,0\n";
            using (var game = new GameHarness(null, false, save))
            {
                WanderingStorm storm = game.Storm(CustomStormId.Squall1).Storm;
                // Twenty seconds in half-second steps; in none of them may the storm activate or
                // become the current storm.
                for (int frame = 0; frame < 40; frame++)
                {
                    game.Step(0.5f);
                    Assert.False(storm.active);
                    Assert.NotSame(storm, game.Scene.WeatherStorms.GetCurrentStorm());
                }
                // No chance roll is logged, so a saved asleep state is kept as loaded and is not
                // rolled again.
                Assert.DoesNotContain(game.Log, line => line.StartsWith("Storm chance: Squall 1"));
            }
        }

        [Fact]
        public void StormsRelocatePastTheRangeAndParkByLatitude()
        {
            // All three storms are saved at the origin, which is latitude 30 in this scene; z
            // grows northward at 9000 units per degree.
            using (var game = new GameHarness(null, false, GameHarness.SaveWith(("squall-1", 0f, 0f), ("gentle-snow", 0f, 0f), ("high-pressure", 0f, 0f))))
            {
                Transform squall = game.Storm(CustomStormId.Squall1).transform;
                Transform snow = game.Storm(CustomStormId.GentleSnow).transform;
                Transform high = game.Storm(CustomStormId.Doldrums).transform;
                game.Step(0.5f);
                // Latitude 30 is more than the range south of Gentle Snow's 38.
                Assert.Equal(GentleSnowRules.GetParkingLatitude(GentleSnowRules.MinimumLatitude), Globe.LatitudeOf(snow.position), 3);
                // Parking moves Gentle Snow only along z, the north-south axis, so x stays 0.
                Assert.Equal(0f, snow.position.x, 1);
                // Latitude 30 is already south of High Pressure's 37, so that storm stays where it
                // was saved.
                Assert.Equal(Vector3.zero, high.position);

                game.Scene.Player.position = new Vector3(30000f, 0f, 40000f);
                game.Step(0.5f);
                // The player is 50000 from the squall, beyond the 44000 range, so the squall lands
                // on the same line past the player by three quarters of the range, 33000. The
                // factor 1.66 gives (49800, 0, 66400).
                Assert.Equal(new Vector3(30000f, 0f, 40000f) * (1f + 33000f / 50000f), squall.position);
                // Relocating rolls the squall's chance again and logs the result.
                Assert.Contains(game.Log, line => line.StartsWith("Storm chance: Squall 1 rolled"));
                // Past the player both would land on the wrong sides of their latitudes; they land on the right ones, the landing distance off.
                Assert.Equal(new Vector3(30000f, 0f, 40000f + 33000f), snow.position);
                // At z 73000 Gentle Snow is at about latitude 38.1, just north of 38. At z 7000
                // High Pressure is at about 30.8, south of 37.
                Assert.Equal(new Vector3(30000f, 0f, 40000f - 33000f), high.position);

                // Latitude 50 is more than the range north of High Pressure's 37.
                game.Scene.Player.position = new Vector3(0f, 0f, 180000f);
                // z 180000 puts the player at latitude 50, past 36.95 plus the 4.89-degree range.
                game.Step(0.5f);
                Assert.Equal(DoldrumsRules.GetParkingLatitude(DoldrumsRules.MaximumLatitude), Globe.LatitudeOf(high.position), 3);

                Assert.True(game.Plugin.Config.TryGetEntry("Storms", "Reset Range", out ConfigEntry<float> range));
                range.Value = 30000f;
                Vector3 from = squall.position;
                game.Scene.Player.position = from + new Vector3(0f, 0f, 35000f);
                game.Step(0.5f);
                // 35000 exceeds the new 30000 range, so the squall lands 22500 (three quarters of
                // 30000) beyond the player along z.
                Assert.Equal(from + new Vector3(0f, 0f, 35000f + 22500f), squall.position);
                Assert.Empty(game.Errors);
            }
            // A first landing keeps to its side too: from latitude 34 every direction is south of 38, and the limit is the farther.
            using (var game = new GameHarness(new GameSceneOptions { latitude = 34f }))
            {
                game.Step(0.5f);
                // With the parking latitude about 38.05, Gentle Snow lands near z 36450, 4.05
                // degrees north of the start. That is farther than the 33000 landing distance.
                Assert.Equal(new Vector3(0f, 0f, (GentleSnowRules.GetParkingLatitude(GentleSnowRules.MinimumLatitude) - 34f) * 9000f), game.Storm(CustomStormId.GentleSnow).transform.position);
            }
        }

        [Fact]
        public void StormPositionsSurviveSaveAndLoad()
        {
            string text;
            Vector3[] placed = new Vector3[StormCatalog.Custom.Length];
            using (var game = new GameHarness(new GameSceneOptions { latitude = 38.5f }))
            {
                game.Step(0.5f);
                foreach (StormDefinition definition in StormCatalog.Custom)
                {
                    int i = (int)definition.Id;
                    // Each storm gets its own spot with fractional parts; for example, storm 0
                    // goes to (-4321.5, 0, 123.25).
                    placed[i] = new Vector3(1000f * i - 4321.5f, 0f, 700f * i + 123.25f);
                    game.Storm(definition.Id).transform.position = placed[i];
                }
                text = game.SaveGame();
            }
            // A second harness loads the text just saved, at the same latitude as before.
            using (var game = new GameHarness(new GameSceneOptions { latitude = 38.5f }, false, text))
            {
                foreach (StormDefinition definition in StormCatalog.Custom)
                {
                    // The mist has drifted with the wind for the first frame.
                    Assert.InRange(Flat(placed[(int)definition.Id], game.Storm(definition.Id).transform.position), 0f, 5f);
                }
            }
        }

        [Fact]
        public void MagneticMistCapturesFollowsReleasesAndCoolsDown()
        {
            float edge = MagneticMistRules.CoreRadius;
            // The mist is saved at z CoreRadius + 300, just outside its core.
            using (var game = new GameHarness(null, false, GameHarness.SaveWith(("magnetic-mist", 0f, edge + 300f))))
            {
                Transform mist = game.Storm(CustomStormId.MagneticMist).transform;
                Assert.True(game.Plugin.Config.TryGetEntry("Magnetic Mist", "Follow Hours", out ConfigEntry<int> hours));
                hours.Value = 12;
                // In the first step the player is still outside the mist, so nothing is captured.
                game.Step(0.5f);
                Assert.DoesNotContain(game.Log, line => line.Contains("captured"));
                // At z 600 the player is CoreRadius - 300 from the mist, inside it, so this step
                // crosses the edge.
                game.Scene.Player.position = new Vector3(0f, 0f, 600f);
                game.Step(0.5f);
                Assert.Single(game.Log, line => line == "Magnetic Mist captured the player.");
                Assert.StartsWith("Following", MagneticMistFollow.DescribeState());

                float before = Flat(mist.position, game.Scene.Player.position);
                game.Step(2f);
                // Following closes the flat gap at FollowSpeed per second, so 2 seconds take
                // 2·FollowSpeed off; the check is to one decimal.
                Assert.Equal(before - 2f * MagneticMistRules.FollowSpeed, Flat(mist.position, game.Scene.Player.position), 1);

                game.Scene.Sun.hoursPerSecond = 2f;
                // 5.5 seconds at 2 game hours a second is 11 hours, still under the 12 set above.
                // The next second passes 12 and releases the player.
                game.Step(5.5f);
                Assert.DoesNotContain(game.Log, line => line.Contains("released the player"));
                game.Step(1f);
                Assert.Contains(game.Log, line => line.StartsWith("Magnetic Mist released the player; cooldown"));
                Assert.StartsWith("Cooldown", MagneticMistFollow.DescribeState());

                game.Scene.Sun.hoursPerSecond = 1f / 60f;
                // With the clock slowed, the cooldown is still running while the player is walked
                // from 300 outside the mist's edge to 300 inside it, on its negative-z side.
                game.PlayerAt(mist, 0f, -edge - 300f);
                game.Step(0.5f);
                game.PlayerAt(mist, 0f, -edge + 300f);
                game.Step(0.5f);
                // The crossing during the cooldown captures nothing, so the single capture line is
                // still the first one.
                Assert.Single(game.Log, line => line == "Magnetic Mist captured the player.");
                Assert.StartsWith("Cooldown", MagneticMistFollow.DescribeState());
            }
        }

        [Fact]
        public void HurricaneEyeIsBuiltAndOpensCalm()
        {
            using (var game = new GameHarness(null, false, GameHarness.SaveWith(("hurricane", 0f, 0f))))
            {
                WanderingStorm hurricane = game.Storm(CustomStormId.Hurricane).Storm;
                Assert.Same(StormEyeShape.Hurricane, hurricane.GetComponent<StormEye>().Shape);
                game.Step(2f);
                Assert.True(StormEye.ClearnessOf(hurricane) > 0f);
                Assert.True(StormEyeWind.InEye);
                // currentWindTarget is a private Wind field, read through Harmony's
                // FieldRefAccess. Inside the eye, its length must equal CentreWind to within 0.01.
                Vector3 target = AccessTools.FieldRefAccess<Wind, Vector3>("currentWindTarget")(game.Scene.Wind);
                Assert.InRange(target.magnitude, StormEyeShape.CentreWind - 0.01f, StormEyeShape.CentreWind + 0.01f);
            }
        }

        [Fact]
        public void SelectionRetainsUntilTheBorderAndYieldsToStormsWithin()
        {
            // Every custom storm starts 30000 west of the origin, out of range; each case below
            // moves in only the storms it needs.
            var storms = StormCatalog.Custom.Select(d => (KeyOf(d), -30000f, 0f)).ToArray();
            using (var game = new GameHarness(null, false, GameHarness.SaveWith(storms)))
            {
                WanderingStorm Put(CustomStormId id, float x, float z)
                {
                    game.Storm(id).transform.position = new Vector3(x, 0f, z);
                    return game.Storm(id).Storm;
                }
                WanderingStorm SelectedWithPlayerAt(float x, float z)
                {
                    game.Scene.Player.position = new Vector3(x, 0f, z);
                    game.Step(0.5f);
                    return game.Scene.WeatherStorms.GetCurrentStorm();
                }
                // The game's storm range is 5000 and a squall's radius 1500.
                WanderingStorm squall1 = Put(CustomStormId.Squall1, 0f, 0f);
                WanderingStorm squall2 = Put(CustomStormId.Squall2, 8000f, 0f);
                WanderingStorm sandstorm = Put(CustomStormId.Sandstorm, 0f, -15000f);
                WanderingStorm dry = Put(CustomStormId.DryThunderstorm, 0f, 15000f);
                Assert.Same(squall1, SelectedWithPlayerAt(0f, 0f));
                // At x 4500 the player is still within 5000 of squall 1, so squall 1 is kept even
                // though squall 2 is only 3500 away.
                Assert.Same(squall1, SelectedWithPlayerAt(4500f, 0f));
                // At 5000 the player reaches the border of squall 1's range, and selection passes
                // to squall 2, 3000 away.
                Assert.Same(squall2, SelectedWithPlayerAt(5000f, 0f));

                Assert.Same(sandstorm, SelectedWithPlayerAt(0f, -15000f));
                Put(CustomStormId.Squall1, 4100f, -15000f);
                Assert.Same(sandstorm, SelectedWithPlayerAt(0f, -15000f));
                Put(CustomStormId.Squall1, 3900f, -15000f);
                // Against the sandstorm, the squall takes over somewhere between 4100 and 3900
                // units from the player.
                Assert.Same(squall1, SelectedWithPlayerAt(0f, -15000f));

                Assert.Same(dry, SelectedWithPlayerAt(0f, 15000f));
                Put(CustomStormId.Squall1, 1600f, 15000f);
                Assert.Same(dry, SelectedWithPlayerAt(0f, 15000f));
                Put(CustomStormId.Squall1, 1400f, 15000f);
                // Against the dry thunderstorm, the squall takes over only inside its 1500 radius:
                // at 1600 the thunderstorm is kept, and at 1400 it is not.
                Assert.Same(squall1, SelectedWithPlayerAt(0f, 15000f));

                // A sandstorm yielding to a closer dry thunderstorm passes it on to the squall in whose radius the player is.
                Put(CustomStormId.Squall1, 8000f, -15000f);
                Assert.Same(sandstorm, SelectedWithPlayerAt(0f, -15000f));
                Put(CustomStormId.DryThunderstorm, 500f, -15000f);
                Put(CustomStormId.Squall1, 1400f, -15000f);
                // The dry thunderstorm at 500 is closer than the squall at 1400, yet the player is
                // inside the squall's 1500 radius, so the squall ends up selected.
                Assert.Same(squall1, SelectedWithPlayerAt(0f, -15000f));
            }
        }

        [Fact]
        public void StormChanceClampsItsRollAndRollsAnUnknownStateOnlyInPlay()
        {
            using (var game = new GameHarness())
            {
                StormDefinition squall = StormCatalog.Find(CustomStormId.Squall1);
                Assert.True(game.Plugin.Config.TryGetEntry("Storm Chances", "Squall", out ConfigEntry<int> chance));
                chance.Value = 0;
                StormChance.Reroll(squall);
                // A chance of 0 is clamped up to 1%.
                Assert.EndsWith("(1%).", game.Log.Last());
                chance.Value = 100;
                StormChance.Reroll(squall);
                // A chance of 100 rolls awake.
                Assert.Equal("Storm chance: Squall 1 rolled awake (100%).", game.Log.Last());

                StormChance.BeginLoad();
                GameState.playing = false;
                int lines = game.Log.Count;
                // After BeginLoad, while the game is not playing, the unknown state reads as awake
                // without a roll, so no log line is added.
                Assert.True(StormChance.IsAwake(squall));
                Assert.Equal(lines, game.Log.Count);
                GameState.playing = true;
                chance.Value = 0;
                StormChance.IsAwake(squall);
                StormChance.IsAwake(squall);
                // Two calls in play add only one line: the first call rolls and logs, and the
                // second reuses that result.
                Assert.Equal(lines + 1, game.Log.Count);
                Assert.StartsWith("Storm chance: Squall 1 rolled", game.Log.Last());
            }
        }

        [Fact]
        public void GameStormMovesOnPastTheResetRangeAndLandsAtThreeQuartersOfIt()
        {
            using (var game = new GameHarness())
            {
                Assert.True(game.Plugin.Config.TryGetEntry("Storms", "Reset Range", out ConfigEntry<float> range));
                range.Value = 30000f;
                Transform storm = game.Scene.Storms[0].transform;
                // Within the game's own 44000.
                game.PlayerAt(storm, 0f, 35000f);
                game.Step(0.5f);
                // The storm lands 22500 (three quarters of 30000) beyond the player on z, within 1
                // unit.
                Assert.Equal(game.Scene.Player.position.z + 22500f, storm.position.z, 1f);
                Assert.Empty(game.Errors);
            }
        }

        [Fact]
        public void GameStormsTakeAndGiveBackTheCloudFormationWithItsSetting()
        {
            using (var game = new GameHarness())
            {
                WanderingStorm[] storms = game.Scene.Storms;
                // While the formation setting is on, each game storm carries 36 StormEyePart
                // children.
                Assert.All(storms, storm => Assert.Equal(36, storm.gameObject.GetComponentsInChildren<StormEyePart>().Length));
                game.Plugin.GameStormFormation.Value = false;
                // Turning the setting off takes effect on the next step, which removes all of
                // them.
                game.Step(0.5f);
                Assert.All(storms, storm => Assert.Empty(storm.gameObject.GetComponentsInChildren<StormEyePart>()));
                // The game's own cloud size is back.
                Assert.All(storms, storm => Assert.Equal(3000f, StormAccess.BottomParticles(storm).main.startSize.constantMax));

                game.Plugin.GameStormFormation.Value = true;
                // Turning the setting back on rebuilds the 36 parts on the next step.
                game.Step(0.5f);
                Assert.All(storms, storm => Assert.Equal(36, storm.gameObject.GetComponentsInChildren<StormEyePart>().Length));
                Assert.Empty(game.Errors);
            }
        }

        [Fact]
        public void LatitudeRulesParkOnlyBeyondTheRange()
        {
            // Gentle Snow parks at 38.05: 44000 units (4.89 degrees) south of it is the edge.
            Assert.True(GentleSnowRules.ShouldPark(33.1f, GentleSnowRules.MinimumLatitude, 44000f));
            Assert.False(GentleSnowRules.ShouldPark(33.2f, GentleSnowRules.MinimumLatitude, 44000f));
            Assert.False(GentleSnowRules.ShouldPark(60f, GentleSnowRules.MinimumLatitude, 44000f));
            // The limit itself is allowed: 38 passes and 37.99 fails.
            Assert.True(GentleSnowRules.IsLatitudeAllowed(38f, GentleSnowRules.MinimumLatitude));
            Assert.False(GentleSnowRules.IsLatitudeAllowed(37.99f, GentleSnowRules.MinimumLatitude));
            // High Pressure parks at 36.95.
            Assert.True(DoldrumsRules.ShouldPark(41.9f, DoldrumsRules.MaximumLatitude, 44000f));
            Assert.False(DoldrumsRules.ShouldPark(41.8f, DoldrumsRules.MaximumLatitude, 44000f));
            Assert.False(DoldrumsRules.ShouldPark(10f, DoldrumsRules.MaximumLatitude, 44000f));
            // Here too the limit is inclusive: 37 is allowed and 37.01 is not.
            Assert.True(DoldrumsRules.IsLatitudeAllowed(37f, DoldrumsRules.MaximumLatitude));
            Assert.False(DoldrumsRules.IsLatitudeAllowed(37.01f, DoldrumsRules.MaximumLatitude));
        }

        [Fact]
        public void MistCapturesOnlyOnTheCrossingAndLeavesUntilClearOfTheWind()
        {
            // Only this call captures. The others fail with the first flag true, the second flag
            // false, 99 against 100 in the numbers, or the last flag true.
            Assert.True(MagneticMistRules.ShouldCapture(false, true, 100d, 100d, false));
            Assert.False(MagneticMistRules.ShouldCapture(true, true, 100d, 0d, false));
            Assert.False(MagneticMistRules.ShouldCapture(false, false, 100d, 0d, false));
            Assert.False(MagneticMistRules.ShouldCapture(false, true, 99d, 100d, false));
            Assert.False(MagneticMistRules.ShouldCapture(false, true, 100d, 0d, true));

            Vector3 east = new Vector3(10f, 5f, 0f);
            // The wind (10, 5, 0) blows toward +x, so positive x is downwind of the player.
            float edge = MagneticMistRules.OuterEdge;
            // Still within the band, whatever the wind.
            Assert.True(MagneticMistRules.MustKeepLeaving(new Vector3(edge - 10f, 0f, 0f), Vector3.zero));
            Assert.False(MagneticMistRules.MustKeepLeaving(new Vector3(edge + 10f, 0f, 0f), Vector3.zero));
            // Downwind of the player: drift only widens the gap.
            Assert.False(MagneticMistRules.MustKeepLeaving(new Vector3(edge + 10f, 0f, 100f), east));
            // Upwind: the wind would carry it back over the player unless it is clear sideways.
            Assert.True(MagneticMistRules.MustKeepLeaving(new Vector3(-2f * edge, 0f, edge - 10f), east));
            // Once it is 10 units clear sideways, the mist may stop leaving.
            Assert.False(MagneticMistRules.MustKeepLeaving(new Vector3(-2f * edge, 900f, edge + 10f), east));

            // Upwind, the mist leaves sideways on its own side of the wind line, which is +z here.
            Assert.Equal(new Vector3(0f, 0f, 1f), MagneticMistRules.LeaveDirection(new Vector3(-5000f, 0f, 3000f), east));
            // Exactly on the wind line and upwind, the mist leaves toward +z.
            Assert.Equal(new Vector3(0f, 0f, 1f), MagneticMistRules.LeaveDirection(new Vector3(-5000f, 0f, 0f), east));
            // Downwind, the mist leaves straight away from the player: (3000, 4000) divided by its
            // length 5000 gives (0.6, 0.8).
            Assert.Equal(new Vector3(0.6f, 0f, 0.8f), MagneticMistRules.LeaveDirection(new Vector3(3000f, 0f, 4000f), east));
            // With no offset, the mist goes with the wind, flattened to (1, 0, 0).
            Assert.Equal(new Vector3(1f, 0f, 0f), MagneticMistRules.LeaveDirection(Vector3.zero, east));
            // With no wind, the mist moves straight away from the player, which is -z here.
            Assert.Equal(new Vector3(0f, 0f, -1f), MagneticMistRules.LeaveDirection(new Vector3(0f, 0f, -200f), Vector3.zero));
        }
    }
}
