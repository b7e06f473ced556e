/*
 * Fixed rules for a snow zone: a latitude gate, a parking latitude just past the minimum,
 * latitude-to-world-distance conversion, and snow, overcast and wind factors that grow as the
 * distance shrinks.
 */
using UnityEngine;

namespace BetterStorm
{
    internal static class GentleSnowRules
    {
        internal const float MinimumLatitude = 38f;
        internal const float ParkingLatitudeBuffer = 0.05f;
        internal const float WorldUnitsPerLatitude = 9000f;
        internal const float MaximumWindTarget = 18f;
        internal const float FinalLerpSpeed = 0.25f;
        internal const float Radius = 3000f;
        internal const float OuterEdge = 8000f;
        internal const float InnerEdge = 4500f;
        internal const float SnowFull = 3160f;
        internal const float OvercastFrom = 7000f;
        internal const float OvercastFull = 4000f;
        private const float OldWindCore = 1250f;

        internal static bool IsLatitudeAllowed(float latitude, float minimumLatitude)
        {
            return latitude >= minimumLatitude;
        }

        internal static float GetParkingLatitude(float minimumLatitude)
        {
            return minimumLatitude + ParkingLatitudeBuffer;
        }

        internal static float GetMinimumDistanceToLatitude(float playerLatitude, float targetLatitude)
        {
            // A gap of 1.05 latitude, such as 37 to 38.05, gives 9450 units; a player already past
            // the target gives 0.
            return Mathf.Max(0f, targetLatitude - playerLatitude) * WorldUnitsPerLatitude;
        }

        internal static bool ShouldPark(float playerLatitude, float minimumLatitude, float relocationDistance)
        {
            // Parking is asked for only when the parking latitude lies farther away than the
            // relocation distance.
            return GetMinimumDistanceToLatitude(playerLatitude, GetParkingLatitude(minimumLatitude)) > relocationDistance;
        }

        internal static float GetSnowEmissionLerp(float distance)
        {
            // Clamped: 0 at 4500 or beyond, 1 at 3160 or closer.
            return Mathf.InverseLerp(InnerEdge, SnowFull, distance);
        }

        internal static float Overcast(float distance)
        {
            // Clamped ramp from 7000 down to 4000, then smoothed; 5500 gives 0.5.
            return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(OvercastFrom, OvercastFull, distance));
        }

        internal static float WindEase(float distance)
        {
            // 0 from 8000 outward, 1 from 4500 inward.
            return Mathf.InverseLerp(OuterEdge, InnerEdge, distance);
        }

        internal static bool InCore(float distance)
        {
            return distance < InnerEdge;
        }

        internal static float CoreWindLerp(float distance)
        {
            // Inside the core, this rises from 0 at 4500 to 1 at 1250.
            return Mathf.InverseLerp(InnerEdge, OldWindCore, distance);
        }
    }
}
