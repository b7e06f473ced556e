/*
 * Each frame, Tick measures the horizontal distance from the main camera to the Magnetic Mist
 * controller. It turns that distance into a 0..1 Strength and a spin blend, and uses them to
 * advance a shared noise phase and two spin angles. The instrument patches then ask for offsets
 * seeded by each instrument's own number, so separate compasses and clocks share one phase but
 * wander differently. Tick has to run before the instruments read their offsets in a frame, or
 * they get the previous frame's values.
 */
using HarmonyLib;
using UnityEngine;

namespace BetterStorm
{
    /// <summary>The field's one anchor: every instrument below routes its direction and motion through this static pack.</summary>
    internal static class MagneticField
    {
        private const int DialSeed = 7919;

        private static float spinAngle;
        private static float hourSpinAngle;
        private static double noisePhase;

        internal static float Strength { get; private set; }

        internal static float Spin { get; private set; }

        internal static void Tick()
        {
            // Both values are cleared first, so a missing controller, a missing camera or an
            // inactive storm leaves them at zero for the rest of this frame.
            Strength = 0f;
            Spin = 0f;
            ModStormController controller = ModStormFactory.Find(CustomStormId.MagneticMist);
            Transform eye = Camera.main != null ? Camera.main.transform : null;
            if (GameState.playing && controller != null && eye != null
                && controller.isActiveAndEnabled
                && controller.Storm != null && controller.Storm.active)
            {
                Vector3 away = controller.transform.position - eye.position;
                away.y = 0f;
                Strength = MagneticMistRules.Strength(away.magnitude);
                Spin = MagneticMistRules.SpinBlend(away.magnitude);
            }

            float dt = Time.deltaTime;
            if (Strength > 0f)
            {
                noisePhase += MagneticMistRules.NoiseFrequency(Strength) * dt;
            }
            if (Spin > 0f)
            {
                float step = MagneticMistRules.SpinDegreesPerSecond * Spin * dt;
                spinAngle = Mathf.Repeat(spinAngle + step, 360f);
                hourSpinAngle = Mathf.Repeat(hourSpinAngle + step * MagneticMistRules.HourHandSpinShare, 360f);
            }
            else
            {
                // Outside the spin band the needles unwind toward zero at 60 degrees per second
                // along the shortest arc, instead of snapping back.
                spinAngle = Mathf.MoveTowardsAngle(spinAngle, 0f, 60f * dt);
                hourSpinAngle = Mathf.MoveTowardsAngle(hourSpinAngle, 0f, 60f * dt);
            }
        }

        private static readonly AccessTools.FieldRef<Compass, Vector3> LockAxis =
            AccessTools.FieldRefAccess<Compass, Vector3>("lockAxis");

        internal static bool Affects(Compass compass)
        {
            // Only compasses whose lock axis is exactly (0,1,0), turning about vertical alone, are
            // affected; any other axis keeps stock behaviour.
            return Strength > 0f && LockAxis(compass) == new Vector3(0f, 1f, 0f);
        }

        internal static float CompassOffsetDegrees(int seed)
        {
            // Wander fades out as Spin reaches 1, leaving pure spin. For example, Strength 0.5
            // with Spin 0 gives up to ±75 degrees of noise wander. The seed's parity picks which
            // way the spin turns.
            return MagneticMistRules.WanderAmplitude(Strength) * (1f - Spin) * Noise(seed) + Direction(seed) * spinAngle;
        }

        /// <returns>Clock-dial offset about vertical under its own seed; 0 outside the field.</returns>
        internal static float DialOffsetDegrees(int seed)
        {
            return Strength > 0f ? CompassOffsetDegrees(seed + DialSeed) : 0f;
        }

        /// <summary>The hour hand holds the dial's direction and moves a twelfth of its wander, plus its own spin.</summary>
        internal static float HourHandDegrees(int seed, float dialDegrees)
        {
            // The dial's spin part is removed, the remaining wander is divided by 12, and the hour
            // hand's own slower spin is added back in the same direction.
            return (dialDegrees - Direction(seed + DialSeed) * spinAngle) / 12f
                   + Direction(seed + DialSeed) * hourSpinAngle;
        }

        private static float Noise(int seed)
        {
            // The 0..1 Perlin sample is mapped to -1..1. The seed picks the noise column and
            // noisePhase scrolls along it.
            return Mathf.PerlinNoise(seed % 997 * 0.37f, (float)noisePhase) * 2f - 1f;
        }

        private static float Direction(int seed)
        {
            return (seed & 1) == 0 ? 1f : -1f;
        }
    }
}
