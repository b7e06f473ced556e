/*
 * Places the player at set distances from storms loaded from a save, steps the game and reads
 * particle emission rates, audio volumes, cloud rates and fog values. These scene tests check that
 * the plugin's rain, snow, sand, cloud and fog changes appear inside their storms and that the
 * game's own values return outside them. Find and Rate are the shared readers. Some tests then set
 * GameState.playing to false and step once more to check that the plugin's objects are removed or
 * its colours restored. The last facts call the StormRainRules functions directly and trace their
 * numbers.
 */
using UnityEngine;
using Xunit;

namespace BetterStorm.Tests
{
    public class PrecipitationTests
    {
        /// <summary>
        /// GameObject.Find returns null for an object that is absent or inactive, so a missing
        /// system fails here with a null reference rather than with an assertion.
        /// </summary>
        private static ParticleSystem Find(string name) => GameObject.Find(name).GetComponent<ParticleSystem>();

        /// <summary>
        /// Only the constant of rateOverTime is read, so these tests expect the plugin to set
        /// emission as a plain constant rate.
        /// </summary>
        private static float Rate(ParticleSystem particles) => particles.emission.rateOverTime.constant;

        [Fact]
        public void StormRainReplacesTheGameRainInEachRainStormAndGivesItBack()
        {
            // A null key saves the game's own storm, and its centre is then read from the scene
            // instead of assumed to be the origin.
            StormRainComesAndGoes(null, 0f, StormKind.Vanilla, 2f);
            StormRainComesAndGoes("squall-1", 0f, StormKind.Squall, 2f);
            // In the hurricane's wall, outside its clearing eye.
            StormRainComesAndGoes("hurricane", 2800f, StormKind.Hurricane, 2f);
            // The mist's own rain eases in over a few seconds.
            StormRainComesAndGoes("magnetic-mist", 0f, StormKind.MagneticMist, 8f);
        }

        /// <summary>
        /// The player waits outside, enters at offset metres along x from the centre for the given
        /// seconds, and leaves again. Both the switch to storm rain and the hand-back to the game's
        /// rain are checked.
        /// </summary>
        private static void StormRainComesAndGoes(string key, float offset, StormKind kind, float seconds)
        {
            // Each tuple is a storm key with its x and z position, so every custom storm here sits
            // at the origin.
            using (var game = new GameHarness(save: GameHarness.SaveWithOnly((key ?? "game-storm-0", 0f, 0f))))
            {
                // A drizzle in clear weather, so the game's own rain falls before and after the storm.
                game.Scene.Region.clearWeather.rain = 0.2f;
                Vector3 centre = key == null ? game.Scene.Storms[0].transform.position : Vector3.zero;
                // 15000 m south along z lies outside every storm tested here.
                Vector3 outside = centre + new Vector3(0f, 0f, -15000f);
                game.Scene.Player.position = outside;
                // The first second outside lets the drizzle settle, so the values checked after
                // leaving are the game's own.
                game.Step(1f);
                game.Scene.Player.position = centre + new Vector3(offset, 0f, 0f);
                game.Step(seconds);

                Rain rain = game.Scene.Rain;
                ParticleSystem storm = Find("Better Storm Rain");
                float emission = StormRainRules.GetProfile(kind).Emission;
                // The 1% lower bound allows for an ease-in that has not quite finished after the
                // given seconds, and the upper bound forbids overshooting the profile.
                Assert.InRange(Rate(storm), 0.99f * emission, emission);
                // Both of the game's rain systems must be silent while storm rain falls, even
                // though clear weather still asks for a 0.2 drizzle.
                Assert.Equal(0f, Rate(rain.rain));
                Assert.Equal(0f, Rate(rain.outerRain));
                // The game's rain sound, from the kind's volume at the storm rain's full strength.
                AudioSource sound = rain.outerRain.GetComponent<AudioSource>();
                // The same 0.99 to 1 band as the emission check, applied to the kind's RainVolume.
                Assert.InRange(sound.volume, 0.99f * StormRainRules.GetProfile(kind).RainVolume, StormRainRules.GetProfile(kind).RainVolume);
                // The game's 1000 splashes grown by the squall's share of drops (25000 / 7000).
                Assert.Equal(3572, rain.splash.main.maxParticles);

                game.Scene.Player.position = outside;
                game.Step(1f);
                Assert.Equal(0f, Rate(storm));
                // The game's inner rain is expected at 2000 and its outer rain at 3000 per unit of
                // rain, so the 0.2 drizzle gives 400 and 600.
                Assert.Equal(0.2f * 2000f, Rate(rain.rain), 3);
                Assert.Equal(0.2f * 3000f, Rate(rain.outerRain), 3);
                Assert.Equal(1000, rain.splash.main.maxParticles);
                // The rain sound returns to the drizzle strength itself.
                Assert.Equal(0.2f, sound.volume, 3);
                // Nothing may be logged as an error over the whole enter and leave cycle.
                Assert.Empty(game.Errors);
            }
        }

        [Fact]
        public void SnowAndSandFallInTheirStormsAndStopOutside()
        {
            // Gentle Snow sits at the origin and the sandstorm 25000 m west and 10000 m south of
            // it.
            using (var game = new GameHarness(new GameSceneOptions { latitude = 40f }, save: GameHarness.SaveWithOnly(("gentle-snow", 0f, 0f), ("sandstorm", -25000f, -10000f))))
            {
                // Halfway into Gentle Snow's snowy core (4500 to 3160).
                game.Scene.Player.position = new Vector3(3830f, 0f, 0f);
                game.Step(1f);
                ParticleSystem snow = Find("Better Storm Snow");
                // (4500 − 3830) / (4500 − 3160) is 670 / 1340, or 0.5, so the snow falls at half
                // of 800, which is 400.
                Assert.Equal(800f * 0.5f, Rate(snow), 1);

                // Halfway into the sandstorm's weather (8000 to 3000).
                game.Scene.Player.position = new Vector3(-25000f + 5500f, 0f, -10000f);
                game.Step(1f);
                ParticleSystem sand = Find("Better Storm Sand");
                // The player is 5500 m from the sandstorm centre, and (8000 − 5500) / 5000 is 0.5,
                // so sand falls at 1500.
                Assert.Equal(3000f * 0.5f, Rate(sand), 1);
                Assert.Equal(0f, Rate(snow));

                // This point is about 14142 m from the snow and 25000 m from the sandstorm, which
                // puts it outside both.
                game.Scene.Player.position = new Vector3(-10000f, 0f, 10000f);
                game.Step(1f);
                Assert.Equal(0f, Rate(snow));
                Assert.Equal(0f, Rate(sand));

                GameState.playing = false;
                game.Step(0.5f);
                // After play stops, half a second is enough for both systems to be destroyed, not
                // only silenced.
                Assert.Null(GameObject.Find("Better Storm Snow"));
                Assert.Null(GameObject.Find("Better Storm Sand"));
                Assert.Empty(game.Errors);
            }
        }

        [Fact]
        public void DropsInsideTheBoatAreRemoved()
        {
            using (var game = new GameHarness(save: GameHarness.SaveWithOnly(("squall-1", 0f, 0f))))
            {
                // The player starts at the squall's centre, so this second creates the storm rain
                // system.
                game.Step(1f);
                ParticleSystem rain = Find("Better Storm Rain");
                // Out of the squall its rain stops, so no new drops mix with the two below.
                game.Scene.Player.position = new Vector3(0f, 0f, -15000f);
                game.Step(1f);

                Vector3 cabin = game.Scene.Player.Find("Cabin").position;
                var drops = new ParticleSystem.Particle[2];
                for (int i = 0; i < 2; i++)
                {
                    // Drop 0 sits at the cabin's position and drop 1 sits 10 m along x. Their
                    // sizes, 1 and 2, tell them apart afterwards.
                    drops[i].position = cabin + new Vector3(10f * i, 0f, 0f);
                    drops[i].startSize = i + 1f;
                    // A ten-second life keeps both drops alive through the half-second step, so
                    // only the plugin's cabin check can remove one.
                    drops[i].startLifetime = drops[i].remainingLifetime = 10f;
                }
                rain.SetParticles(drops, 2);
                game.Step(0.5f);

                var left = new ParticleSystem.Particle[2];
                // Exactly one drop survives, and its size of 2 shows that the drop at the cabin
                // was the one removed.
                Assert.Equal(1, rain.GetParticles(left));
                Assert.Equal(2f, left[0].startSize);
            }
        }

        [Fact]
        public void FogIsHiddenInADryThunderstormAndTintedInASandstorm()
        {
            using (var game = new GameHarness(save: GameHarness.SaveWithOnly(("dry-thunderstorm", 0f, 0f), ("sandstorm", -25000f, -10000f))))
            {
                FogEffectController fog = game.Scene.FogEffect;
                // The player is 1000 m from the dry thunderstorm's centre.
                game.Scene.Player.position = new Vector3(1000f, 0f, 0f);
                game.Step(1f);
                // The region fog value and the fog particles' alpha are both zeroed, which hides
                // the fog completely.
                Assert.Equal(0f, fog.currentFogFromRegion);
                Assert.Equal(0f, fog.fogParticles.main.startColor.color.a);

                // Inside the sandstorm's radius the tint is full.
                game.Scene.Player.position = new Vector3(-25000f + 1000f, 0f, -10000f);
                game.Step(1f);
                Color tinted = fog.fogParticles.main.startColor.color;
                Assert.True(fog.currentFogFromRegion > 0f);
                // Only the colour channels are compared, so the alpha is left free to follow the
                // fog strength.
                Assert.Equal(SandstormVisuals.Sand.r, tinted.r, 4);
                Assert.Equal(SandstormVisuals.Sand.g, tinted.g, 4);
                Assert.Equal(SandstormVisuals.Sand.b, tinted.b, 4);

                GameState.playing = false;
                game.Step(0.5f);
                // Once play stops, the fog particles must return to the game's own blend, alpha
                // included, from the no-fog colour toward the scene fog colour by the region fog
                // value.
                Color own = Color.Lerp(fog.noFogColor, RenderSettings.fogColor, fog.currentFogFromRegion);
                Color back = fog.fogParticles.main.startColor.color;
                Assert.Equal(own.r, back.r, 4);
                Assert.Equal(own.g, back.g, 4);
                Assert.Equal(own.b, back.b, 4);
                Assert.Equal(own.a, back.a, 4);
            }
        }

        [Fact]
        public void CloudsAndFogChangeInHighPressureTheEyeTheMistAndGentleSnow()
        {
            var options = new GameSceneOptions { latitude = 37.5f };
            string save = GameHarness.SaveWithOnly(("high-pressure", 0f, -12000f), ("hurricane", 16000f, -4000f), ("magnetic-mist", -16000f, -4000f), ("gentle-snow", 0f, 10000f));
            using (var game = new GameHarness(options, save: save))
            {
                Weather weather = game.Scene.Weather;
                WeatherSet clear = game.Scene.Region.clearWeather;
                Material sky = RenderSettings.skybox;

                // The player is 5800 m south of the High Pressure centre.
                game.Scene.Player.position = new Vector3(0f, 0f, -12000f - 5800f);
                game.Step(1.5f);
                // Fog and both cloud layers are the clear-weather values scaled by the
                // DoldrumsRules factors at that distance. The upper layer always runs at half the
                // lower one.
                Assert.Equal(clear.fogDensity * DoldrumsRules.FogFactor(5800f), RenderSettings.fogDensity, 6);
                Assert.Equal(clear.particles.cloudDensity * DoldrumsRules.CloudFactor(5800f), Rate(weather.lowerClouds), 3);
                Assert.Equal(clear.particles.cloudDensity * 0.5f * DoldrumsRules.CloudFactor(5800f), Rate(weather.upperClouds), 3);
                // The High Pressure leaves the sun disk visible.
                Assert.False(sky.IsKeywordEnabled("_SUNDISK_NONE"));

                // 2375 m is halfway across the eye's clearing band (2400 to 2350).
                game.Scene.Player.position = new Vector3(16000f + 2375f, 0f, -4000f);
                game.Step(2f);
                // The expected clouds come from the storms' blended weather set, not from a region
                // set, and the 0.01 tolerance absorbs the ongoing blend.
                float clouds = StormAccess.BlendedSet(game.Scene.WeatherStorms).particles.cloudDensity;
                Assert.Equal(clouds * 0.5f, Rate(weather.lowerClouds), 0.01f);
                // The upper layer gets the same halving as the lower one, applied on top of its
                // own half rate.
                Assert.Equal(clouds * 0.5f * 0.5f, Rate(weather.upperClouds), 0.01f);

                game.Scene.Player.position = new Vector3(-16000f, 0f, -4000f);
                game.Step(1.5f);
                // At the mist's centre the fog reaches the mist's peak density, and the sun disk
                // keyword is turned on to hide the sun.
                Assert.Equal(MagneticMistRules.MistFogPeak, RenderSettings.fogDensity, 6);
                Assert.True(sky.IsKeywordEnabled("_SUNDISK_NONE"));

                // Full overcast from 4000 m in.
                game.Scene.Player.position = new Vector3(0f, 0f, 10000f + 3900f);
                game.Step(1.5f);
                float cloudy = game.Scene.Region.cloudyWeather.particles.cloudDensity;
                // Unlike the High Pressure case, both layers here run at half the cloudy-weather
                // density, so the upper layer is no longer halved again.
                Assert.Equal(cloudy * 0.5f, Rate(weather.lowerClouds), 3);
                Assert.Equal(cloudy * 0.5f, Rate(weather.upperClouds), 3);
                Assert.Empty(game.Errors);
            }
        }

        [Fact]
        public void BaseRainFallsInTwoBandsInsideTheCloudyBorder()
        {
            // Borders 1000 and 500; cloudy rain 0.1, light rain 0.5, peak 1.
            Assert.Equal(0f, StormRainRules.GetBaseRain(1000f, 1000f, 500f, 0.1f, 0.5f, 1f));
            // The arguments are distance, cloudy border, light border, cloudy rain, light rain and
            // peak. The outer border is exclusive: exactly 1000 gives 0, while just inside gives
            // the cloudy rain.
            Assert.Equal(0.1f, StormRainRules.GetBaseRain(999.99f, 1000f, 500f, 0.1f, 0.5f, 1f), 4);
            // Between 1000 and 500 the rain rises linearly from 0.1 to 0.5, so 750, the midpoint,
            // gives 0.3.
            Assert.Equal(0.3f, StormRainRules.GetBaseRain(750f, 1000f, 500f, 0.1f, 0.5f, 1f), 5);
            Assert.Equal(0.5f, StormRainRules.GetBaseRain(500.01f, 1000f, 500f, 0.1f, 0.5f, 1f), 4);
            Assert.Equal(0.5f, StormRainRules.GetBaseRain(500f, 1000f, 500f, 0.1f, 0.5f, 1f), 5);
            // Inside 500 a second linear band runs from the light rain to the peak, so 250 gives
            // 0.75 and the centre gives 1.
            Assert.Equal(0.75f, StormRainRules.GetBaseRain(250f, 1000f, 500f, 0.1f, 0.5f, 1f), 5);
            Assert.Equal(1f, StormRainRules.GetBaseRain(0f, 1000f, 500f, 0.1f, 0.5f, 1f), 5);
            // No cloudy border is no rain; a negative blend is no rain.
            Assert.Equal(0f, StormRainRules.GetBaseRain(0f, 0f, 0f, 0.1f, 0.5f, 1f));
            // At 900 the first band would give −0.5 + 0.2 × 1.0, which is −0.3. That is clamped to
            // 0.
            Assert.Equal(0f, StormRainRules.GetBaseRain(900f, 1000f, 500f, -0.5f, 0.5f, 1f));
        }

        [Fact]
        public void StormRainIsUsedOnlyInRainStormsWithRainAndItsStrengthIsBounded()
        {
            foreach (StormKind kind in new[] { StormKind.Vanilla, StormKind.Squall, StormKind.Hurricane, StormKind.MagneticMist })
            {
                // For the rain kinds, storm rain needs the flag to be true and a rain value above
                // zero. Zero and NaN both count as no rain.
                Assert.True(StormRainRules.ShouldUseStormRain(true, kind, 0.1f));
                Assert.False(StormRainRules.ShouldUseStormRain(false, kind, 0.1f));
                Assert.False(StormRainRules.ShouldUseStormRain(true, kind, 0f));
                Assert.False(StormRainRules.ShouldUseStormRain(true, kind, float.NaN));
            }
            foreach (StormKind kind in new[] { StormKind.DryThunderstorm, StormKind.Sandstorm, StormKind.GentleSnow, StormKind.Doldrums })
            {
                // The other kinds never use storm rain, even at full rain.
                Assert.False(StormRainRules.ShouldUseStormRain(true, kind, 1f));
            }

            Assert.Equal(0f, StormRainRules.GetVisualStrength(0.5f, 0f));
            Assert.Equal(0f, StormRainRules.GetVisualStrength(0.5f, float.NaN));
            Assert.Equal(0f, StormRainRules.GetVisualStrength(0.5f, -1f));
            // The first value is divided by the second, so 0.5 / 2 is 0.25 and 3 / 2 is clamped to
            // 1. A divisor of zero, NaN or a negative number gives 0.
            Assert.Equal(0.25f, StormRainRules.GetVisualStrength(0.5f, 2f));
            Assert.Equal(1f, StormRainRules.GetVisualStrength(3f, 2f));
        }

        [Fact]
        public void ParticleCapacityRoundsUpToWholeBlocksOf2000()
        {
            // 7000 a second for 2.6 s with 20% headroom is 21840.
            Assert.Equal(22000, StormRainRules.CalculateParticleCapacity(7000f));
            // 25000 needs exactly 78000: no extra block.
            Assert.Equal(78000, StormRainRules.CalculateParticleCapacity(25000f));
            // 1 × 2.6 × 1.2 is 3.12, which still takes one whole block. Zero emission needs no
            // block at all.
            Assert.Equal(2000, StormRainRules.CalculateParticleCapacity(1f));
            Assert.Equal(0, StormRainRules.CalculateParticleCapacity(0f));
        }
    }
}
