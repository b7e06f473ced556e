/*
 * Checks how the plugin changes the game's Wind. The tests cover the storm ramp and cap inside
 * SetNewWindTarget, for the game's method and for Climate's replacement, along with gust sizes by
 * storm kind, the High Pressure calm, the hurricane eye's wind and a held Wind Totem wind. They
 * also check that the IL rewriter leaves a method unchanged when its pattern does not match. The
 * helpers call Wind's private methods through reflection and read the resulting targets, while
 * Current reads which storm the player is in and its lerps from StormInfluenceService. The last
 * facts trace the pure rule functions with worked numbers.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace BetterStorm.Tests
{
    public class WindTests
    {
        /// <summary>
        /// A reference to Wind's private gust target, read after each gust roll.
        /// </summary>
        private static readonly AccessTools.FieldRef<Wind, Vector3> GustTarget = AccessTools.FieldRefAccess<Wind, Vector3>("currentGustTarget");

        private static Vector3 RollWind(GameHarness game)
        {
            // The private roll is called directly, so each check sees a fresh target instead of
            // waiting for the game's own timer.
            AccessTools.Method(typeof(Wind), "SetNewWindTarget").Invoke(game.Scene.Wind, null);
            return DoldrumsWind.WindTarget(game.Scene.Wind);
        }

        private static float[] GustShares(GameHarness game, int rolls)
        {
            // The wind target is read once before the rolls, so every share is measured against
            // the same wind.
            Vector3 target = DoldrumsWind.WindTarget(game.Scene.Wind);
            return Enumerable.Range(0, rolls).Select(_ =>
            {
                DoldrumsWind.SetNewGustTarget.Invoke(game.Scene.Wind, null);
                return GustTarget(game.Scene.Wind).magnitude / target.magnitude;
            }).ToArray();
        }

        private static StormInfluence Current()
        {
            // Fails the test when the player is under no storm influence at all.
            Assert.True(StormInfluenceService.TryGetCurrent(out StormInfluence influence));
            return influence;
        }

        [Fact]
        public void WindRampFollowsTheStormsCoefficient()
        {
            using (var game = new GameHarness(null, false, GameHarness.SaveWithOnly(("squall-1", 0f, 5000f), ("high-pressure", 0f, -20000f))))
            {
                game.Step(1f);
                Vector3 target = RollWind(game);
                StormInfluence squall = Current();
                Assert.True(squall.IsSquall && squall.WindLerp > 0.1f);
                // The storm part is whatever the target adds to the base wind, and its length must
                // be 39 × the squall's WindLerp.
                Assert.Equal(39f * squall.WindLerp, (target - Wind.currentBaseWind).magnitude, 3);

                // At 4200 m from the High Pressure centre, DoldrumsRules.Depth gives 0.5.
                game.PlayerAt(game.Storm(CustomStormId.Doldrums).transform, 4200f, 0f);
                game.Step(1f);
                target = RollWind(game);
                StormInfluence high = Current();
                Assert.True(high.IsDoldrums);
                // No storm part: the base wind's own direction, eased toward the calm.
                Assert.Equal(0f, Vector3.Angle(target, Wind.currentBaseWind), 2);
                // The target's length is the eased base wind from DoldrumsRules.EffectiveBase for
                // this WeatherLerp.
                Assert.Equal(DoldrumsRules.EffectiveBase(Wind.currentBaseWind.magnitude, high.WeatherLerp), target.magnitude, 3);
                Assert.Empty(game.Errors);
            }
        }

        [Fact]
        public void WindCapFollowsTheConfiguratorElseTheFallbackSetting()
        {
            // The squall is saved 300 m from the origin, deep inside its wind.
            string save = GameHarness.SaveWithOnly(("squall-1", 0f, 300f));
            using (var game = new GameHarness(null, false, save))
            {
                game.Plugin.FallbackBonusCap.Value = 20f;
                game.Step(1f);
                // Without the configurator plugin, the fallback setting alone caps the rolled wind
                // at 20.
                Assert.Equal(20f, RollWind(game).magnitude, 3);
            }
            using (var game = new GameHarness(null, true, save))
            {
                // The game's own roll, not Climate's.
                new Harmony("com.modauthor.climate").UnpatchAll("com.modauthor.climate");
                game.Plugin.FallbackBonusCap.Value = 20f;
                Assert.True(Chainloader.PluginInfos["com.jdoe.sailwind.windconfigurator"].Instance.Config
                    .TryGetEntry("Open Ocean Wind", "Storm + Ocean Bonus Cap", out ConfigEntry<float> cap));
                cap.Value = 30f;
                game.Step(1f);
                // With the configurator loaded, its 30 overrides the fallback of 20.
                Assert.Equal(30f, RollWind(game).magnitude, 3);
                Assert.Empty(game.Errors);
            }
        }

        [Fact]
        public void ClimateWindGetsTheSameRampAndCap()
        {
            using (var game = new GameHarness(null, true, GameHarness.SaveWithOnly(("squall-1", 0f, 5000f))))
            {
                Assert.Contains("Installed Climate custom-wind storm compatibility.", game.Log);
                Assert.Contains("Patched the storm wind ramp and cap in Climate's SetNewWindTarget.", game.Log);
                Chainloader.PluginInfos["com.jdoe.sailwind.windconfigurator"].Instance.Config
                    .TryGetEntry("Open Ocean Wind", "Storm + Ocean Bonus Cap", out ConfigEntry<float> cap);
                cap.Value = 30f;
                game.Step(1f);
                Vector3 target = RollWind(game);
                // Climate's roll gets the same 39 × WindLerp storm part as the game's own roll.
                Assert.Equal(39f * Current().WindLerp, (target - Wind.currentBaseWind).magnitude, 3);

                game.PlayerAt(game.Storm(CustomStormId.Squall1).transform, 300f, 0f);
                game.Step(1f);
                // 300 m from the squall's centre the wind reaches the configurator's cap of 30.
                Assert.Equal(30f, RollWind(game).magnitude, 3);
                Assert.Empty(game.Errors);
            }
        }

        [Fact]
        public void MismatchedWindMethodIsLeftAsItWas()
        {
            using (var game = new GameHarness())
            {
                var gust = AccessTools.Method(typeof(Wind), "SetNewGustTarget");
                List<CodeInstruction> rewritten = StormWindIlRewriter.RewriteVanilla(PatchProcessor.GetOriginalInstructions(gust)).ToList();
                // SetNewGustTarget does not match the wind target pattern, so it comes back
                // unchanged, and a mismatch error is still logged.
                Assert.Equal(PatchProcessor.GetOriginalInstructions(gust).Select(i => i.ToString()), rewritten.Select(i => i.ToString()));
                Assert.Contains(game.Errors, line => line.StartsWith("Storm wind IL pattern mismatch in Wind.SetNewWindTarget"));

                // The ramp without its cap: neither half is rewritten.
                List<CodeInstruction> capless = PatchProcessor.GetOriginalInstructions(AccessTools.Method(typeof(Wind), "SetNewWindTarget"));
                // Single throws unless exactly one float 40 is present. Changing it to 41 removes
                // the cap pattern while keeping the ramp.
                capless.Single(i => i.operand is float value && value == 40f).operand = 41f;
                string before = string.Join("\n", capless.Select(i => i.ToString()));
                Assert.Equal(before, string.Join("\n", StormWindIlRewriter.RewriteClimate(capless).Select(i => i.ToString())));
                // The error reports how many of each pattern were found: one ramp and no caps.
                Assert.Contains(game.Errors, line => line.StartsWith("Storm wind IL pattern mismatch in Climate's SetNewWindTarget: storm ramps=1, 40 caps=0"));
            }
        }

        [Fact]
        public void GustsFollowTheStormKind()
        {
            // The squall lies east, Gentle Snow north and the High Pressure south, 20000 m each
            // from the origin.
            string save = GameHarness.SaveWithOnly(("squall-1", 20000f, 0f), ("gentle-snow", 0f, 20000f), ("high-pressure", 0f, -20000f));
            using (var game = new GameHarness(new GameSceneOptions { latitude = 37.5f }, false, save))
            {
                game.PlayerAt(game.Storm(CustomStormId.Squall1).transform, 1000f, 0f);
                game.Step(1f);
                Assert.True(Current().IsSquall);
                float[] storm = GustShares(game, 20);
                // Every squall gust is between 1 and 1.33 times the wind, and twenty rolls must
                // spread by more than 0.1.
                Assert.All(storm, share => Assert.InRange(share, 0.9999f, 1.3301f));
                Assert.True(storm.Max() - storm.Min() > 0.1f);

                game.PlayerAt(game.Storm(CustomStormId.GentleSnow).transform, 1000f, 0f);
                game.Step(1f);
                Assert.True(Current().IsGentleSnow);
                DoldrumsWind.SetNewGustTarget.Invoke(game.Scene.Wind, null);
                // Inside Gentle Snow the gust target is the wind target itself, so there are no
                // gusts.
                Assert.Equal(DoldrumsWind.WindTarget(game.Scene.Wind), GustTarget(game.Scene.Wind));

                game.PlayerAt(game.Storm(CustomStormId.Doldrums).transform, 4200f, 0f);
                game.Step(1f);
                StormInfluence high = Current();
                Assert.True(high.IsDoldrums);
                // In the High Pressure gusts fall between 0.67 of the wind and the GustMax for its
                // depth.
                Assert.All(GustShares(game, 20), share => Assert.InRange(share, 0.6699f, DoldrumsRules.GustMax(high.WeatherLerp) + 0.0001f));
                Assert.Empty(game.Errors);
            }
        }

        [Fact]
        public void TotemOrbKeepsItsWindInHighPressureAndTheEye()
        {
            using (var game = new GameHarness(null, true, GameHarness.SaveWithOnly(("hurricane", 20000f, 0f), ("high-pressure", 0f, -20000f))))
            {
                Transform eye = game.Storm(CustomStormId.Hurricane).transform;
                Transform high = game.Storm(CustomStormId.Doldrums).transform;
                Wind wind = game.Scene.Wind;
                game.PlayerAt(eye, 1000f, 0f);
                game.Step(1f);
                StormInfluence influence = Current();
                // In the eye the wind's strength is the eye's own value at the player's distance
                // from the centre.
                Assert.Equal(influence.Eye.EyeWind(influence.CenterDistance), DoldrumsWind.WindTarget(wind).magnitude, 3);

                game.PlayerAt(high, 4200f, 0f);
                game.Step(1f);
                Assert.Equal(DoldrumsRules.EffectiveBase(Wind.currentBaseWind.magnitude, Current().WeatherLerp), DoldrumsWind.WindTarget(wind).magnitude, 3);

                // Raised inside the High Pressure, then carried into the eye.
                Vector3 held = new Vector3(0f, 0f, 12f);
                // The held wind wins in both the High Pressure and the eye, even after the wind
                // timer is zeroed and another second runs.
                WindTotem.WindHold.Hold(new GameObject("Orb"), held);
                foreach (Transform storm in new[] { high, eye })
                {
                    game.PlayerAt(storm, storm == eye ? 1000f : 4200f, 0f);
                    game.Step(1f);
                    Assert.Equal(held, DoldrumsWind.WindTarget(wind));
                    StormAccess.WindTimer(wind) = 0f;
                    game.Step(1f);
                    Assert.Equal(held, DoldrumsWind.WindTarget(wind));
                }
                // Overriding the calm is written to the log.
                Assert.Contains("Wind Totem orb overrides the High Pressure calm.", game.Log);
                Assert.Empty(game.Errors);
            }
        }

        [Fact]
        public void EffectiveWindLerpBranches()
        {
            Assert.Null(BetterStormPlugin.Instance);
            // With no plugin instance, (9000 − 5500) / (9000 − 2000) is 3500 / 7000, which gives
            // 0.5.
            Assert.Equal(0.5f, StormInfluenceService.GetEffectiveWindLerp(9000f, 2000f, 5500f), 4);

            string save = GameHarness.SaveWithOnly(("hurricane", 0f, -20000f), ("game-storm-0", 0f, 0f));
            using (var game = new GameHarness(null, false, save))
            {
                // Past the game storm's edge (2000 + 5000) the game's own ramp would still blow.
                game.PlayerAt(game.Scene.Storms[0].transform, 8000f, 0f);
                game.Step(1f);
                // With the plugin running and the player beyond the storm's edge, the result is 0
                // instead.
                Assert.Equal(0f, StormInfluenceService.GetEffectiveWindLerp(9000f, 2000f, WeatherStorms.currentStormDistance));

                game.PlayerAt(game.Scene.Storms[0].transform, 5000f, 0f);
                game.Step(1f);
                float distance = WeatherStorms.currentStormDistance;
                StormInfluence vanilla = Current();
                Assert.Equal(StormKind.Vanilla, vanilla.Kind);
                // Inside a game storm the effective lerp equals the influence's WindLerp.
                Assert.Equal(vanilla.WindLerp, StormInfluenceService.GetEffectiveWindLerp(9000f, 2000f, distance), 4);

                // 52 against 26: past full strength the ramp goes above 1.
                game.PlayerAt(game.Storm(CustomStormId.Hurricane).transform, 5000f, 0f);
                game.Step(1f);
                StormInfluence hurricane = Current();
                Assert.True(hurricane.IsHurricane && hurricane.WindLerp > 0.5f);
                // For the hurricane the game's lerp is doubled, and here that gives a value above
                // 1.
                Assert.Equal(2f * hurricane.WindLerp, StormInfluenceService.GetEffectiveWindLerp(9000f, 2000f, WeatherStorms.currentStormDistance), 4);
            }
        }

        [Fact]
        public void DoldrumsRulesCalmTheWindTowardTheCore()
        {
            Assert.Equal(1f, DoldrumsRules.Depth(1000f));
            Assert.Equal(0.5f, DoldrumsRules.Depth(4200f), 4);
            Assert.Equal(0f, DoldrumsRules.Depth(7000f));
            // The expected values fit a blend from 1 toward 1 / base by depth that never goes
            // above 1. At depth 0.5 and base 4 this gives 1 − 0.5 × 0.75, which is 0.625.
            Assert.Equal(0.625f, DoldrumsRules.TargetScale(4f, 0.5f), 4);
            Assert.Equal(1f / 16f, DoldrumsRules.TargetScale(16f, 1f), 4);
            Assert.Equal(1f, DoldrumsRules.TargetScale(0.0005f, 1f));
            Assert.Equal(1f, DoldrumsRules.GustMax(0f));
            // GustMax falls from 1 toward 0.67 with depth, so halfway gives 1 − 0.165, which is
            // 0.835.
            Assert.Equal(0.835f, DoldrumsRules.GustMax(0.5f), 4);
            Assert.Equal(0.67f, DoldrumsRules.GustMax(1f), 4);
        }

        [Fact]
        public void GentleSnowRulesEaseTheBandAndHoldTheCore()
        {
            Assert.Equal(0f, GentleSnowRules.WindEase(9000f));
            // The ease rises linearly from 9000 down to 4500, so 6250, the midpoint, gives 0.5.
            Assert.Equal(0.5f, GentleSnowRules.WindEase(6250f), 4);
            Assert.Equal(1f, GentleSnowRules.WindEase(4500f));
            Assert.True(GentleSnowRules.InCore(4499f));
            // The core begins strictly inside 4500.
            Assert.False(GentleSnowRules.InCore(4500f));
        }

        [Fact]
        public void StormEyeKeepsItsCalmWithAnExitMargin()
        {
            StormEyeShape eye = StormEyeShape.Hurricane;
            Assert.Equal(3f, eye.EyeWind(0f));
            // The eye wind rises from 3 at the centre to 7 outside, and 1325 m gives 5.
            Assert.Equal(5f, eye.EyeWind(1325f), 4);
            Assert.Equal(7f, eye.EyeWind(6000f));
            Assert.True(eye.InEye(2649f, false));
            Assert.False(eye.InEye(2660f, false));
            // An eye already entered is kept a little past 2660 m but is lost by 2680 m. Without
            // that margin, 2660 is already outside.
            Assert.True(eye.InEye(2660f, true));
            Assert.False(eye.InEye(2680f, true));
            // The game's own storms have no eye at all.
            Assert.False(StormEyeShape.GameStorm.InEye(0f, true));
        }
    }
}
