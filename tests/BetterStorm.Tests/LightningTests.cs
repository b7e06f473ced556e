/*
 * Drives storm lightning directly through its private LightningStrike method. It then checks the
 * result on the flash light, the strike cooldown and the thunder audio sources. Each test builds a
 * GameHarness from a save that places chosen custom storms at given positions, finds a storm's
 * WanderingStormLightning, and strikes it. Cooldowns are read and written through StormAccess, and
 * Step advances play time. The tests cover per-storm profiles, a storm switched off in config, the
 * game's own storm, thunder delayed by distance, overlapping thunder that stops and is destroyed
 * with the session, and the hurricane's strike band.
 */
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace BetterStorm.Tests
{
    public class LightningTests
    {
        /// <summary>
        /// Takes the first lightning component on the storm or its children; every test relies on
        /// each storm carrying one.
        /// </summary>
        private static WanderingStormLightning LightningOf(WanderingStorm storm) => storm.GetComponentInChildren<WanderingStormLightning>();

        private static void Strike(WanderingStormLightning lightning)
        {
            // LightningStrike is private, so it is invoked by reflection on the given instance
            // with no arguments.
            AccessTools.Method(typeof(WanderingStormLightning), "LightningStrike").Invoke(lightning, null);
        }

        /// <summary>
        /// Thunder sources are told apart from any other audio in the scene only by the name prefix
        /// the plugin gives them.
        /// </summary>
        private static AudioSource[] Thunder() => Object.FindObjectsOfType<AudioSource>().Where(source => source.name.StartsWith("Better Storm thunder")).ToArray();

        [Fact]
        public void StrikeUsesItsStormsProfile()
        {
            // The dry thunderstorm sits at the origin and the sandstorm 20000 units along z, so
            // each is a separate storm with its own profile.
            using (var game = new GameHarness(null, false, GameHarness.SaveWith(("dry-thunderstorm", 0f, 0f), ("sandstorm", 0f, 20000f))))
            {
                WanderingStormLightning dry = LightningOf(game.Storm(CustomStormId.DryThunderstorm).Storm);
                Light flash = dry.GetComponent<Light>();
                // Range and shadow strength are first set to values the strike must overwrite, so
                // the asserts below prove the profile was applied rather than left over.
                flash.range = 0f;
                flash.shadowStrength = 1f;
                Strike(dry);
                Assert.True(flash.enabled);
                Assert.Equal(3000f, flash.range);
                Assert.Equal(10f, flash.intensity);
                Assert.Equal(0f, flash.shadowStrength);
                // Each strike redraws the cooldown; a value between 3 and 9 is the dry
                // thunderstorm's interval, unlike the 10 to 30 of the game's storm checked below.
                Assert.InRange(StormAccess.LightningCooldown(dry), 3f, 9f);

                WanderingStormLightning sand = LightningOf(game.Storm(CustomStormId.Sandstorm).Storm);
                Vector3 spot = sand.transform.localPosition;
                // A sentinel cooldown of -1 that survives the strike, together with an unmoved
                // position and a dark light, shows the sandstorm's strike does nothing at all.
                StormAccess.LightningCooldown(sand) = -1f;
                Strike(sand);
                Assert.Equal(-1f, StormAccess.LightningCooldown(sand));
                Assert.Equal(spot, sand.transform.localPosition);
                Assert.False(sand.GetComponent<Light>().enabled);

                Assert.True(game.Plugin.Config.TryGetEntry("Storms", "Dry Thunderstorm", out ConfigEntry<bool> dryOn));
                // Switching the storm off in config must silence its lightning too, shown by the
                // same sentinel check as for the sandstorm.
                dryOn.Value = false;
                flash.enabled = false;
                StormAccess.LightningCooldown(dry) = -1f;
                Strike(dry);
                Assert.Equal(-1f, StormAccess.LightningCooldown(dry));
                Assert.False(flash.enabled);

                WanderingStorm gameStorm = game.Scene.Storms[0];
                // The player is put at the game's first storm before it strikes, so that storm
                // keeps the game's own lightning values.
                game.PlayerAt(gameStorm.transform, 0f, 0f);
                WanderingStormLightning vanilla = LightningOf(gameStorm);
                Strike(vanilla);
                Assert.True(vanilla.GetComponent<Light>().enabled);
                Assert.Equal(StormCatalog.VanillaLightning.LightIntensity, vanilla.GetComponent<Light>().intensity);
                Assert.InRange(StormAccess.LightningCooldown(vanilla), 10f, 30f);
                Assert.Empty(game.Errors);
            }
        }

        [Fact]
        public void ThunderIsDelayedByDistance()
        {
            using (var game = new GameHarness(null, false, GameHarness.SaveWith(("dry-thunderstorm", 3000f, 0f))))
            {
                WanderingStormLightning dry = LightningOf(game.Storm(CustomStormId.DryThunderstorm).Storm);
                Strike(dry);
                // No second strike while the first thunder is timed.
                StormAccess.LightningCooldown(dry) = 1000f;
                // Each strike plays exactly one thunder source, placed where the strike fell and
                // using the profile's maximum audible distance.
                AudioSource thunder = Assert.Single(Thunder());
                Assert.Equal(dry.transform.position, thunder.transform.position);
                Assert.Equal(StormCatalog.Find(CustomStormId.DryThunderstorm).Lightning.AudioSourceMaxDistance, thunder.maxDistance);
                // The expected delay is the distance to the observer divided by 340, less 1.47,
                // clamped at zero; with the storm 3000 away it exceeds one second.
                float delay = Mathf.Max(0f, Vector3.Distance(dry.transform.position, Refs.observerMirror.position) / 340f - 1.47f);
                Assert.True(delay > 1f);

                // Before and after are multiples of 0.5 lying at least 0.25 either side of the
                // delay. For a delay of 2.6, before is floor(4.7) × 0.5 = 2.0 and after is
                // ceil(5.7) × 0.5 = 3.0. Until the delay passes, the source plays but is held at
                // time 0.
                float before = Mathf.Floor((delay - 0.25f) / 0.5f) * 0.5f;
                game.Step(before);
                Assert.True(thunder.isPlaying);
                Assert.Equal(0f, thunder.time);
                float after = Mathf.Ceil((delay + 0.25f) / 0.5f) * 0.5f;
                game.Step(after - before);
                // After the delay the clip has advanced only by the time since it, 3.0 - 2.6 = 0.4
                // in the example, to two decimals.
                Assert.Equal(after - delay, thunder.time, 2);
            }
        }

        [Fact]
        public void PooledThunderOverlapsStopsOnRelocationAndEndsWithTheSession()
        {
            using (var game = new GameHarness(null, false, GameHarness.SaveWith(("squall-1", 0f, 0f))))
            {
                WanderingStormLightning squall = LightningOf(game.Storm(CustomStormId.Squall1).Storm);
                // Two strikes in a row, the second at a new spot, must leave two thunder sources
                // playing at once, each where its own strike fell.
                Strike(squall);
                Vector3 first = squall.transform.position;
                Strike(squall);
                StormAccess.LightningCooldown(squall) = 1000f;
                AudioSource[] thunder = Thunder();
                Assert.Equal(2, thunder.Length);
                Assert.All(thunder, source => Assert.True(source.isPlaying));
                Assert.Contains(thunder, source => source.transform.position == first);
                Assert.Contains(thunder, source => source.transform.position == squall.transform.position);

                // Moving the player 50000 away makes the squall roll its chance again, which must
                // stop all of its thunder.
                game.Scene.Player.position = new Vector3(0f, 0f, 50000f);
                game.Step(0.5f);
                Assert.Contains(game.Log, line => line.StartsWith("Storm chance: Squall 1 rolled"));
                Assert.All(thunder, source => Assert.False(source.isPlaying));

                // Ending play destroys the pooled sources; Unity's overloaded equality makes a
                // destroyed object compare equal to null.
                GameState.playing = false;
                game.Step(0.5f);
                Assert.All(thunder, source => Assert.True(source == null));
            }
        }

        [Fact]
        public void HurricaneStrikesFallInItsEyeWall()
        {
            using (var game = new GameHarness(null, false, GameHarness.SaveWith(("hurricane", 0f, 0f))))
            {
                WanderingStormLightning lightning = LightningOf(game.Storm(CustomStormId.Hurricane).Storm);
                for (int i = 0; i < 20; i++)
                {
                    Strike(lightning);
                    Vector3 spot = lightning.transform.position;
                    // Every strike must land between the eye's storm edge and its outer strike
                    // radius, measured from the origin where the hurricane sits, with half a unit
                    // of slack.
                    Assert.InRange(new Vector2(spot.x, spot.z).magnitude, StormEyeShape.Hurricane.StormEdge - 0.5f, StormEyeShape.Hurricane.StrikeOuter + 0.5f);
                }
            }
        }
    }
}
