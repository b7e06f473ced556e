/*
 * Each frame this code moves the mist core. It drifts with the wind, or steers away after a
 * release, until the player crosses into the core radius and is captured. It then closes on the
 * player until the follow time runs out. Capture, pause, cooldown and release times are kept in
 * in-game hours from GameHours and are saved to and restored from the game's mod data as JSON. The
 * debug and sync methods reset the boundary-crossing state, so that the edge detection in
 * UpdateMovement starts from a known sample. Load calls BeginLoad first, so a missing or
 * unreadable save leaves a clean idle state.
 */
using HarmonyLib;
using UnityEngine;

namespace BetterStorm
{
    /// <summary>The core's runtime motion: capture, wander, follow and release.</summary>
    internal static class MagneticMistFollow
    {
        /// <summary>
        /// JsonUtility writes these field names as the JSON keys; if one is renamed, older saves
        /// load that value as its default.
        /// </summary>
        [System.Serializable]
        private sealed class SaveData
        {
            public int version;
            public bool following;
            public double followStart;
            public double cooldownUntil;
            public double pauseUntil;
            public bool returning;
            public bool leaving;
        }

        private const string SaveKey = "BriviLin.BetterStorm.magnetic-mist-follow.v1";

        private static double followStart;
        private static double cooldownUntil;
        private static double pauseUntil;
        private static bool returning;
        private static bool leaving;
        /// <summary>
        /// wasInside holds the previous frame's inside sample for edge-triggered capture. When
        /// syncInside is true, the next UpdateMovement copies the current sample into wasInside, so
        /// a player who is already inside does not count as a crossing.
        /// </summary>
        private static bool wasInside;
        private static bool syncInside = true;

        internal static bool IsFollowing { get; private set; }

        internal static double FollowHours
        {
            get
            {
                BetterStormPlugin plugin = BetterStormPlugin.Instance;
                // Falls back to the rules' default of 48 hours when the plugin or its config entry
                // is not available.
                return plugin != null && plugin.MistFollowHours != null ? plugin.MistFollowHours.Value : MagneticMistRules.DefaultFollowHours;
            }
        }

        /// <summary>Per-frame motion while the core runs.</summary>
        internal static void UpdateMovement(ModStormController controller, Transform player)
        {
            Transform transform = controller.transform;
            Vector3 displacement = player.position - transform.position;
            displacement.y = 0f;
            float distance = displacement.magnitude;
            // Inside means the storm is active and the horizontal distance is under the 3500 core
            // radius.
            bool insideNow = controller.Storm.active && distance < MagneticMistRules.CoreRadius;
            if (syncInside)
            {
                wasInside = insideNow;
                syncInside = false;
            }
            // When in-game time cannot be read, the capture, pause and release checks are skipped
            // for this frame, but the core still moves.
            bool timingKnown = GameHours.TryNow(out double now);

            float totemAttraction = WeatherStorms.totemAttraction;
            if (totemAttraction != 0f && distance > 0.01f)
            {
                // displacement points from the core to the player, so a positive attraction pushes
                // the core away and a negative one pulls it in. The speed scales with the
                // attraction and the storm's totemMult.
                transform.Translate(-displacement / distance * Time.deltaTime * totemAttraction * controller.Storm.totemMult, Space.World);
            }
            if (IsFollowing && timingKnown)
            {
                // A push of at least 1 pauses following for 6 in-game hours and marks the core as
                // returning. A pull of at least 1 cancels any pause at once.
                if (totemAttraction >= MagneticMistRules.TotemActingThreshold)
                {
                    pauseUntil = now + MagneticMistRules.PushPauseHours;
                    returning = true;
                }
                else if (totemAttraction <= -MagneticMistRules.TotemActingThreshold)
                {
                    pauseUntil = 0d;
                }
            }

            if (!IsFollowing)
            {
                // -displacement points from the player to the core. leaving stays set while that
                // vector is under 7000 long, or while the core is upwind with a sideways offset
                // under 7000, so that drifting with the wind does not bring it back over the
                // player.
                if (leaving && !MagneticMistRules.MustKeepLeaving(-displacement, Wind.currentWind))
                {
                    leaving = false;
                }
                Vector3 target = leaving
                    ? MagneticMistRules.LeaveDirection(-displacement, Wind.currentWind)
                    : Wind.currentWind.normalized;
                // The core drifts at about 10.29 when it is not leaving and is within 7000 of the
                // player; otherwise it drifts at 20.
                transform.Translate(target * Time.deltaTime * MagneticMistRules.DriftSpeed(leaving, distance), Space.World);
                // Capture needs an outside-to-inside crossing and an expired cooldown. The scan of
                // other storms is done here instead of through the otherStorm argument, and it
                // runs only when the first test passes.
                if (timingKnown && MagneticMistRules.ShouldCapture(wasInside, insideNow, now, cooldownUntil, false)
                    && !AnyOtherStormAffectsPlayer(controller, player))
                {
                    IsFollowing = true;
                    followStart = now;
                    leaving = false;
                    BetterStormPlugin.Instance?.LogFeatureInfo("Magnetic Mist captured the player.");
                }
            }
            else
            {
                // While the push pause lasts the core does not close in, though the totem
                // translation above still moves it. A returning core travels at 20 until it is
                // back within 7000.
                if (!(timingKnown && MagneticMistRules.IsPaused(now, pauseUntil)))
                {
                    if (returning && distance < MagneticMistRules.OuterEdge)
                    {
                        returning = false;
                    }
                    // The step is capped at the distance, so the core stops on the player instead
                    // of overshooting. At distance 0 the step is 0 and the division below is
                    // skipped.
                    float step = Mathf.Min((returning ? MagneticMistRules.WanderSpeed : MagneticMistRules.FollowSpeed) * Time.deltaTime, distance);
                    if (step > 0f)
                    {
                        transform.Translate(displacement / distance * step, Space.World);
                    }
                }
                // For example, a follow that started at hour 100 with 48 follow hours is released
                // at hour 148.
                if (timingKnown && now - followStart >= FollowHours)
                {
                    Release(now);
                }
            }
            // Stored for the next frame's crossing test.
            wasInside = insideNow;
        }

        private static bool AnyOtherStormAffectsPlayer(ModStormController self, Transform player)
        {
            WeatherStorms weather = WeatherStorms.instance;
            WanderingStorm[] storms = weather != null ? StormAccess.Storms(weather) : null;
            if (storms == null)
            {
                return false;
            }
            for (int i = 0; i < storms.Length; i++)
            {
                WanderingStorm other = storms[i];
                if (other == null || other == self.Storm || !other.active || !other.isActiveAndEnabled)
                {
                    continue;
                }
                Vector3 away = other.transform.position - player.position;
                away.y = 0f;
                // Another storm counts when the player's horizontal distance is inside its radius
                // plus the weather range that StormInfluenceService gives for it.
                float weatherRange = other.GetRadius() + StormInfluenceService.GetWeatherRange(weather, other.GetComponent<ModStormController>());
                if (away.magnitude < weatherRange)
                {
                    return true;
                }
            }
            return false;
        }

        private static void Release(double now)
        {
            IsFollowing = false;
            pauseUntil = 0d;
            returning = false;
            leaving = true;
            // leaving sends the core away from the player. The 168-hour cooldown means a release
            // at hour 148 allows the next capture from hour 316.
            cooldownUntil = now + MagneticMistRules.CooldownHours;
            BetterStormPlugin.Instance?.LogFeatureInfo(
                "Magnetic Mist released the player; cooldown " + MagneticMistRules.CooldownHours + " in-game hours.");
        }

        /// <summary>Reaching land ends a follow through the normal release.</summary>
        internal static void ReleaseAtLand()
        {
            if (IsFollowing && GameHours.TryNow(out double now))
            {
                Release(now);
            }
        }

        /// <summary>End following without starting the post-release cooldown.</summary>
        internal static void StopFollowing()
        {
            // Unlike Release, this leaves cooldownUntil untouched and clears leaving.
            IsFollowing = false;
            pauseUntil = 0d;
            returning = false;
            leaving = false;
        }

        /// <summary>Debug: end a follow now through the normal release (cooldown applies from here).</summary>
        internal static void DebugEndFollow()
        {
            if (IsFollowing && GameHours.TryNow(out double now))
            {
                Release(now);
            }
        }

        /// <summary>Debug: cancel the post-release cooldown.</summary>
        internal static void DebugClearCooldown()
        {
            cooldownUntil = 0d;
        }

        /// <summary>Debug Send Center: clear capture state so the normal motion code re-enters its course from outside the band.</summary>
        internal static void DebugPushedToEdge()
        {
            // With both wasInside and syncInside false, the next inside sample counts as a
            // crossing and can capture.
            IsFollowing = false;
            pauseUntil = 0d;
            returning = false;
            leaving = false;
            wasInside = false;
            syncInside = false;
        }

        /// <summary>Debug Summon: begin fresh so the player's next sample inside counts as a boundary crossing.</summary>
        internal static void DebugSummoned()
        {
            leaving = false;
            wasInside = false;
            syncInside = false;
        }

        /// <summary>A newly moving core suppresses its first sample so an existing player inside is not a boundary crossing.</summary>
        internal static void SyncInside()
        {
            // Makes the next UpdateMovement adopt its current sample as the previous one.
            syncInside = true;
        }

        internal static string DescribeState()
        {
            if (!GameHours.TryNow(out double now))
            {
                return "Magnetic Mist: -";
            }
            // Computed before the branches, but shown only while following.
            string left = (FollowHours - (now - followStart)).ToString("0.0") + " h left";
            if (IsFollowing && MagneticMistRules.IsPaused(now, pauseUntil))
            {
                return "Following: " + left + "; pushed away, back in " + (pauseUntil - now).ToString("0.0") + " h";
            }
            if (IsFollowing)
            {
                return "Following: " + left + (returning ? "; coming back" : "");
            }
            if (now < cooldownUntil)
            {
                return "Cooldown: " + (cooldownUntil - now).ToString("0.0") + " h left" + (leaving ? "; moving away" : "");
            }
            return "Wandering (can capture)";
        }

        internal static void Save()
        {
            if (GameState.modData == null)
            {
                // A dictionary is created when none exists, so the entry always has somewhere to
                // go.
                GameState.modData = new System.Collections.Generic.Dictionary<string, string>();
            }
            GameState.modData[SaveKey] = JsonUtility.ToJson(new SaveData
            {
                version = 1,
                following = IsFollowing,
                followStart = followStart,
                cooldownUntil = cooldownUntil,
                pauseUntil = pauseUntil,
                returning = returning,
                leaving = leaving,
            });
        }

        internal static void Load()
        {
            BeginLoad();
            string json;
            // With no saved entry, the defaults set by BeginLoad stay.
            if (GameState.modData == null || !GameState.modData.TryGetValue(SaveKey, out json) || string.IsNullOrEmpty(json))
            {
                return;
            }
            try
            {
                SaveData data = JsonUtility.FromJson<SaveData>(json);
                // Only version 1 is accepted; any other version keeps the defaults.
                if (data == null || data.version != 1)
                {
                    return;
                }
                IsFollowing = data.following;
                followStart = data.followStart;
                cooldownUntil = data.cooldownUntil;
                pauseUntil = data.pauseUntil;
                returning = data.returning;
                leaving = data.leaving;
            }
            catch (System.Exception ex)
            {
                // A parse failure only logs a warning; the state keeps BeginLoad's defaults.
                BetterStormPlugin.Instance?.LogFeatureWarning("Ignoring invalid Magnetic Mist follow data: " + ex.Message);
            }
        }

        internal static void BeginLoad()
        {
            IsFollowing = false;
            followStart = 0d;
            cooldownUntil = 0d;
            pauseUntil = 0d;
            returning = false;
            leaving = false;
            // Set so that after a load a player already inside the core is not captured on the
            // first frame.
            syncInside = true;
        }
    }
}
