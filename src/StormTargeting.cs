/*
 * Decides which wandering storm governs the player's weather and how strongly it acts, in place of
 * the game's nearest-storm search. StormInfluenceService turns a storm and a player distance into
 * a StormInfluence snapshot, whose radius, weather range and eye yield normalized distances and
 * blend factors. The FindClosestStorm prefix ranks active storms with StormSelectionRules, then
 * writes the chosen storm and its distance back into WeatherStorms. TryGetCurrent and
 * GetEffectiveWindLerp read that stored storm and distance, so their results follow the most
 * recent selection pass. Region lookup, lightning tuning values and a bonus cap, read from another
 * plugin's config when present, sit alongside.
 */
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BetterStorm
{
    internal static class GameplayRegionResolver
    {
        /// <summary>
        /// Prefers the region the blender is moving toward, read through a reflected member, and
        /// falls back to the weather's current region; returns null when neither singleton exists.
        /// </summary>
        internal static Region GetCurrentRegion()
        {
            if (RegionBlender.instance != null && StormAccess.RegionBlenderTargetRegion != null)
            {
                Region blendedRegion = StormAccess.RegionBlenderTargetRegion.GetValue(RegionBlender.instance) as Region;
                if (blendedRegion != null)
                    return blendedRegion;
            }

            return Weather.instance != null ? Weather.instance.currentRegion : null;
        }
    }

    /// <summary>
    /// Immutable bundle of lightning tuning values; the six-argument constructor reuses the
    /// scheduling distance as the audio source's max distance.
    /// </summary>
    internal readonly struct LightningProfile
    {
        internal readonly float Interval;
        internal readonly float SpawnRadius;
        internal readonly float SchedulingDistance;
        internal readonly float AudioSourceMaxDistance;
        internal readonly float LightRange;
        internal readonly float StrikeHeight;
        internal readonly float LightIntensity;

        internal LightningProfile(float interval, float spawnRadius, float schedulingDistance,
                                  float lightRange, float strikeHeight, float lightIntensity)
            : this(interval, spawnRadius, schedulingDistance, schedulingDistance, lightRange, strikeHeight,
                   lightIntensity)
        {
        }

        internal LightningProfile(float interval, float spawnRadius, float schedulingDistance,
                                  float audioSourceMaxDistance, float lightRange, float strikeHeight,
                                  float lightIntensity)
        {
            Interval = interval;
            SpawnRadius = spawnRadius;
            SchedulingDistance = schedulingDistance;
            AudioSourceMaxDistance = audioSourceMaxDistance;
            LightRange = lightRange;
            StrikeHeight = strikeHeight;
            LightIntensity = lightIntensity;
        }

        /// <summary>
        /// Light range padded by 500, so a range of 1500 gives 2000.
        /// </summary>
        internal float VisualMaximum => LightRange + 500f;
    }

    /// <summary>
    /// Snapshot of one storm's reach at one player distance; every derived property comes from the
    /// fields captured here, so it goes stale once the player or the storm moves.
    /// </summary>
    internal readonly struct StormInfluence
    {
        internal readonly StormDefinition Definition;
        internal readonly float CenterDistance;
        internal readonly float Radius;
        internal readonly float WeatherRange;
        internal readonly float OuterEdge;
        internal readonly float WeatherLerp;
        internal readonly StormEyeShape Eye;
        private readonly float eyeClearness;

        internal StormInfluence(ModStormController controller, float centerDistance, float radius,
                                float weatherRange, StormEyeShape eye, float eyeClearness)
        {
            // A storm without a ModStormController has no definition, so Kind reports Vanilla and
            // every Is-kind check is false.
            Definition = controller != null ? controller.Definition : null;
            Eye = eye;
            this.eyeClearness = eyeClearness;
            CenterDistance = centerDistance;
            Radius = radius;
            WeatherRange = weatherRange;
            OuterEdge = radius + weatherRange;
            // 1 inside the radius, falling to 0 at the outer edge. Radius 1000, range 2000 and
            // distance 2000 give 0.5.
            WeatherLerp = Mathf.InverseLerp(OuterEdge, radius, centerDistance);
        }

        internal bool Inside => CenterDistance < OuterEdge;
        /// <summary>
        /// 0 anywhere inside the radius and 1 at or beyond the outer edge; the 0.0001 floor avoids
        /// dividing by zero when the range is 0, which makes any point outside the radius read as
        /// 1. Radius 1000, range 2000 and distance 2500 give 0.75.
        /// </summary>
        internal float NormalizedDistance => Mathf.Clamp01((CenterDistance - Radius) / Mathf.Max(0.0001f, WeatherRange));
        internal StormKind Kind => Definition != null ? Definition.Kind : StormKind.Vanilla;
        /// <summary>
        /// Reaches 1 at the eye's full-wind outer bound, or at half the radius when there is no
        /// eye, and 0 at the outer edge. Radius 1000, range 2000, no eye and distance 1750 give
        /// (1750-3000)/(500-3000) = 0.5.
        /// </summary>
        internal float WindLerp => Mathf.InverseLerp(OuterEdge,
                                                     Eye != null ? Eye.FullWindOuter : Radius * 0.5f,
                                                     CenterDistance);
        internal bool IsSquall => Definition != null && Definition.Kind == StormKind.Squall;
        internal bool IsSandstorm => Definition != null && Definition.Kind == StormKind.Sandstorm;
        internal bool IsGentleSnow => Definition != null && Definition.Kind == StormKind.GentleSnow;
        internal bool IsDoldrums => Definition != null && Definition.Kind == StormKind.Doldrums;
        internal bool IsMagneticMist => Definition != null && Definition.Kind == StormKind.MagneticMist;
        internal bool IsHurricane => Definition != null && Definition.Kind == StormKind.Hurricane;
        /// <summary>
        /// Clearness counts only when the storm has an eye shape.
        /// </summary>
        internal float EyeClearness => Eye != null ? eyeClearness : 0f;
        /// <summary>
        /// Taking the larger value lets a clear eye push rain toward its outer-edge level even deep
        /// inside the radius: normalized 0 with clearness 0.8 gives 0.8.
        /// </summary>
        internal float RainNormalizedDistance => Mathf.Max(NormalizedDistance, EyeClearness);
    }

    internal static class StormSelectionRules
    {
        /// <summary>
        /// The current storm stays selected while the player is at most 66% of the way from its
        /// radius to its outer edge.
        /// </summary>
        internal const float RetainUntilNormalizedDistance = 0.66f;
        internal const float SandstormYieldNormalizedDistance = 0.50f;

        internal static bool ShouldRetainCurrent(float normalizedDistance)
            => normalizedDistance <= RetainUntilNormalizedDistance;

        /// <summary>
        /// True when a sandstorm is selected and a non-sandstorm candidate lies within its own
        /// radius plus half its weather range, that is under normalized 0.5; radius 1000 and range
        /// 2000 put the cut at a distance of 2000.
        /// </summary>
        internal static bool ShouldSandstormYield(StormKind selectedKind, StormKind candidateKind,
                                                  float candidateDistance, float candidateRadius,
                                                  float candidateWeatherRange)
            => selectedKind == StormKind.Sandstorm &&
               candidateKind != StormKind.Sandstorm &&
               candidateDistance < candidateRadius + candidateWeatherRange * SandstormYieldNormalizedDistance;

        /// <summary>
        /// True when a dry thunderstorm is selected and a squall's raw distance is inside that
        /// squall's radius.
        /// </summary>
        internal static bool ShouldDryThunderstormYield(StormKind selectedKind, StormKind candidateKind,
                                                        float candidateDistance, float candidateRadius)
            => selectedKind == StormKind.DryThunderstorm &&
               candidateKind == StormKind.Squall &&
               candidateDistance < candidateRadius;

        /// <summary>
        /// Lower normalized distance wins; near-equal values, as for every storm whose radius
        /// contains the player (all read 0), fall back to the smaller raw distance.
        /// </summary>
        internal static bool IsBetterCandidate(float normalizedDistance, float distance,
                                               float bestNormalizedDistance, float bestDistance)
            => normalizedDistance < bestNormalizedDistance ||
               (Mathf.Approximately(normalizedDistance, bestNormalizedDistance) && distance < bestDistance);
    }

    internal static class StormInfluenceService
    {
        /// <summary>
        /// A null storm gives radius 0 and no controller, so the range then comes from the game's
        /// value.
        /// </summary>
        internal static StormInfluence Evaluate(WeatherStorms weatherStorms, WanderingStorm storm, float distance)
        {
            ModStormController controller = storm != null ? storm.GetComponent<ModStormController>() : null;
            float radius = storm != null ? storm.GetRadius() : 0f;
            float weatherRange = GetWeatherRange(weatherStorms, controller);
            return new StormInfluence(controller, distance, radius, weatherRange, StormEye.ShapeOf(storm),
                                      StormEye.ClearnessOf(storm));
        }

        /// <summary>
        /// Definitions with a fixed range ignore the game's current storm range; otherwise that
        /// range is read through a reflected method and clamped at 0, and a missing WeatherStorms
        /// gives 0.
        /// </summary>
        internal static float GetWeatherRange(WeatherStorms weatherStorms, ModStormController controller)
        {
            if (controller != null && controller.Definition.UsesFixedWeatherRange)
                return controller.Definition.FixedWeatherRange;

            return weatherStorms != null
                ? Mathf.Max(0f, StormAccess.CurrentStormRange.Invoke(weatherStorms))
                : 0f;
        }

        /// <summary>
        /// Uses the distance last stored by the selection prefix.
        /// </summary>
        internal static bool TryGetCurrent(out StormInfluence influence)
            => TryGetCurrent(WeatherStorms.currentStormDistance, out influence);

        internal static bool TryGetCurrent(float distance, out StormInfluence influence)
        {
            influence = default;
            WeatherStorms weatherStorms = WeatherStorms.instance;
            WanderingStorm storm = weatherStorms != null ? weatherStorms.GetCurrentStorm() : null;
            if (weatherStorms == null || storm == null || !storm.active)
                return false;

            influence = Evaluate(weatherStorms, storm, distance);
            // Influence is filled even when this returns false, which happens when the player is
            // beyond the storm's outer edge.
            return influence.Inside;
        }

        /// <summary>
        /// Without a plugin instance this reproduces the plain InverseLerp between the given
        /// bounds; otherwise those bounds are ignored and the blend comes from the current storm, 0
        /// outside it.
        /// </summary>
        internal static float GetEffectiveWindLerp(float originalStart, float originalEnd, float distance)
        {
            if (BetterStormPlugin.Instance == null)
                return Mathf.InverseLerp(originalStart, originalEnd, distance);

            if (!TryGetCurrent(distance, out StormInfluence influence))
                return 0f;

            // The blend is scaled by the definition's wind coefficient relative to 26, so 13
            // halves it and 52 doubles it, letting the result exceed 1; storms without a
            // definition use 26, a factor of 1.
            float coefficient = influence.Definition != null
                ? influence.Definition.WindCoefficient
                : 26f;
            return influence.WindLerp * coefficient / 26f;
        }
    }

    [HarmonyPatch(typeof(WeatherStorms), "FindClosestStorm")]
    internal static class StrongestStormPatch
    {
        /// <summary>
        /// Returning false skips the game's own search; only a missing storm array or player
        /// transform returns true and lets it run.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(WeatherStorms __instance, WanderingStorm[] ___storms,
                                   Transform ___player, ref WanderingStorm ___currentStorm)
        {
            if (___storms == null || ___player == null)
                return true;

            // Best storm by normalized distance, then raw distance.
            WanderingStorm bestStorm = null;
            float bestNormalizedDistance = float.MaxValue;
            float bestDistance = float.MaxValue;
            StormKind bestKind = StormKind.Vanilla;

            // Values for the storm that was current before this pass, filled only if it is still
            // active and in the array.
            bool currentCandidate = false;
            float currentNormalizedDistance = float.MaxValue;
            float currentDistance = float.MaxValue;
            StormKind currentKind = StormKind.Vanilla;

            // Best non-sandstorm storm close enough to displace a selected sandstorm.
            WanderingStorm sandstormCandidate = null;
            float sandstormNormalizedDistance = float.MaxValue;
            float sandstormDistance = float.MaxValue;
            StormKind sandstormKind = StormKind.Vanilla;


            // Best squall whose radius contains the player, used to displace a selected dry
            // thunderstorm.
            WanderingStorm dryThunderstormCandidate = null;
            float dryThunderstormNormalizedDistance = float.MaxValue;
            float dryThunderstormDistance = float.MaxValue;

            for (int i = 0; i < ___storms.Length; i++)
            {
                WanderingStorm storm = ___storms[i];
                if (storm == null || !storm.active)
                    continue;

                float distance = Vector3.Distance(___player.position, storm.transform.position);
                StormInfluence influence = StormInfluenceService.Evaluate(__instance, storm, distance);
                float normalizedDistance = influence.NormalizedDistance;
                StormKind candidateKind = influence.Kind;

                if (StormSelectionRules.IsBetterCandidate(normalizedDistance, distance,
                                                         bestNormalizedDistance, bestDistance))
                {
                    bestStorm = storm;
                    bestNormalizedDistance = normalizedDistance;
                    bestDistance = distance;
                    bestKind = candidateKind;
                }

                if (storm == ___currentStorm)
                {
                    currentCandidate = true;
                    currentNormalizedDistance = normalizedDistance;
                    currentDistance = distance;
                    currentKind = candidateKind;
                }

                // The rule is given Sandstorm as the selected kind because each storm's
                // eligibility is gathered before the final selection is known.
                if (candidateKind != StormKind.Sandstorm &&
                    StormSelectionRules.ShouldSandstormYield(StormKind.Sandstorm, candidateKind, distance,
                                                             influence.Radius, influence.WeatherRange) &&
                    StormSelectionRules.IsBetterCandidate(normalizedDistance, distance,
                                                         sandstormNormalizedDistance, sandstormDistance))
                {
                    sandstormCandidate = storm;
                    sandstormNormalizedDistance = normalizedDistance;
                    sandstormDistance = distance;
                    sandstormKind = candidateKind;
                }

                if (candidateKind == StormKind.Squall &&
                    StormSelectionRules.ShouldDryThunderstormYield(StormKind.DryThunderstorm, candidateKind,
                                                                  distance, influence.Radius) &&
                    StormSelectionRules.IsBetterCandidate(normalizedDistance, distance,
                                                         dryThunderstormNormalizedDistance, dryThunderstormDistance))
                {
                    dryThunderstormCandidate = storm;
                    dryThunderstormNormalizedDistance = normalizedDistance;
                    dryThunderstormDistance = distance;
                }
            }

            WanderingStorm selectedStorm = bestStorm;
            float selectedDistance = bestDistance;
            StormKind selectedKind = bestKind;

            // The previous storm stays selected while its normalized distance is at most 0.66,
            // even if another ranks better: current at 0.6 beats a rival at 0.1, but at 0.7 the
            // rival wins.
            if (currentCandidate && StormSelectionRules.ShouldRetainCurrent(currentNormalizedDistance))
            {
                selectedStorm = ___currentStorm;
                selectedDistance = currentDistance;
                selectedKind = currentKind;
            }

            // Order matters: the sandstorm override runs first and takes the replacement's kind,
            // so a dry thunderstorm brought in here can itself be replaced by a squall below.
            if (selectedKind == StormKind.Sandstorm && sandstormCandidate != null)
            {
                selectedStorm = sandstormCandidate;
                selectedDistance = sandstormDistance;
                selectedKind = sandstormKind;
            }

            if (selectedKind == StormKind.DryThunderstorm && dryThunderstormCandidate != null)
            {
                selectedStorm = dryThunderstormCandidate;
                selectedDistance = dryThunderstormDistance;
            }

            // With no active storm the current storm reference is left as it was, but the stored
            // distance becomes 100000000, so TryGetCurrent sees the player outside any storm whose
            // outer edge is below that.
            if (selectedStorm != null)
                ___currentStorm = selectedStorm;

            WeatherStorms.currentStormDistance = selectedStorm != null ? selectedDistance : 100000000f;
            return false;
        }
    }

    internal static class BonusCapBridge
    {
        /// <summary>
        /// Uses the cap from the plugin registered under the given GUID when it is loaded and has
        /// an entry with that section and key; otherwise this plugin's fallback setting, or 40 when
        /// this plugin has no instance.
        /// </summary>
        internal static float GetEffectiveCap()
        {
            if (Chainloader.PluginInfos.TryGetValue("com.jdoe.sailwind.windconfigurator", out var info) &&
                info != null &&
                info.Instance != null &&
                info.Instance.Config.TryGetEntry("Open Ocean Wind", "Storm + Ocean Bonus Cap", out ConfigEntry<float> cap))
            {
                return cap.Value;
            }

            BetterStormPlugin plugin = BetterStormPlugin.Instance;
            return plugin != null ? plugin.FallbackBonusCap.Value : 40f;
        }
    }
}
