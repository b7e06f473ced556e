using UnityEngine;

namespace BetterStorm
{
    /// <summary>The Magnetic Mist's own rain, eased toward the band's target.</summary>
    internal static class MagneticMistRain
    {
        internal static float Current { get; private set; }

        internal static void Tick()
        {
            float target = 0f;
            if (StormInfluenceService.TryGetCurrent(out StormInfluence influence) && influence.IsMagneticMist)
            {
                // NormalizedDistance is 0 at the eye, so rain grows toward the center.
                target = MagneticMistRules.RainTarget(influence.NormalizedDistance);
            }

            Current = MagneticMistRules.EaseRain(Current, target, Time.deltaTime);
            // The exponential ease never reaches zero on its own, so it is snapped once the target
            // is zero.
            if (target <= 0f && Current < 0.001f)
            {
                Current = 0f; // decayed: rain stops entirely once outside the band
            }
        }

        internal static void Reset()
        {
            Current = 0f;
        }
    }
}
