using HarmonyLib;

namespace BetterStorm
{
    internal static class MagneticMistOpenOcean
    {
        private static bool open;
        private static bool measured;
        private static bool awaitingFreshCycle;
        private static bool freshCycleStarted;

        /// <summary>True only for a freshly measured spot known to have land; false when open or unmeasured.</summary>
        internal static bool KnownNearLand => measured && !open;

        /// <summary>
        /// Distances of 999000 or more, or any reading taken before a fresh cycle, count as
        /// unmeasured and give false.
        /// </summary>
        internal static bool Check()
        {
            float distanceToLand = GameState.distanceToLand;
            measured = !awaitingFreshCycle && distanceToLand < 999000f;
            // Passes the previous `open` so the hysteresis holds. If the spot is unmeasured, open
            // is forced false.
            open = measured && MagneticMistRules.IsOpenOcean(open, distanceToLand);
            return open;
        }

        /// <summary>Clear every stale reading so only a fresh selected-player cycle can arm the band.</summary>
        internal static void Reset()
        {
            open = false;
            measured = false;
            // Readings stay ignored until the tracker runs one full measuring cycle that began
            // after this reset.
            awaitingFreshCycle = true;
            freshCycleStarted = false;
        }

        /// <summary>Fed by each tracker Update; the end of a freshly started cycle makes readings usable again.</summary>
        internal static void TrackerTick(bool started, bool updating)
        {
            if (!awaitingFreshCycle)
            {
                return;
            }

            if (started)
            {
                freshCycleStarted = true;
                return;
            }

            // The cycle is complete once `updating` drops after a started cycle.
            if (freshCycleStarted && !updating)
            {
                awaitingFreshCycle = false;
            }
        }
    }

    [HarmonyPatch(typeof(IslandDistanceTracker), "Update")]
    internal static class LandMeasureCyclePatch
    {
        private static readonly AccessTools.FieldRef<IslandDistanceTracker, float> CooldownTimer =
            AccessTools.FieldRefAccess<IslandDistanceTracker, float>("cooldownTimer");
        private static readonly AccessTools.FieldRef<IslandDistanceTracker, bool> Updating =
            AccessTools.FieldRefAccess<IslandDistanceTracker, bool>("updating");

        [HarmonyPrefix]
        private static void Prefix(IslandDistanceTracker __instance, out bool __state)
        {
            // A cooldown from the player's previous load/session must expire before the delayed band becomes fresh.
            __state = CooldownTimer(__instance) <= 0f;
        }

        [HarmonyPostfix]
        private static void Postfix(IslandDistanceTracker __instance, bool __state)
        {
            bool updating = Updating(__instance);
            // Start counts only if the tracker's cooldown had already run out before this Update
            // and it is now updating.
            MagneticMistOpenOcean.TrackerTick(__state && updating, updating);
        }
    }
}
