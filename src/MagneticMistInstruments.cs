/*
 * Three Harmony patches bend the ship's instruments using MagneticField's offsets. For affected
 * compasses, the compass prefix replaces the stock FixedUpdate with a slerp toward north rotated
 * about vertical. The chronometer and clock postfixes add the dial offset after the stock update
 * has run. Each patch seeds by instance ID, so separate instruments disagree.
 */
using HarmonyLib;
using UnityEngine;

namespace BetterStorm
{
    /// <summary>Only compasses locked to the vertical axis wander or spin inside the field.</summary>
    [HarmonyPatch(typeof(Compass), "FixedUpdate")]
    internal static class MagneticCompassPatch
    {
        private static readonly AccessTools.FieldRef<Compass, Vector3> NorthAngles =
            AccessTools.FieldRefAccess<Compass, Vector3>("northAngles");
        private static readonly AccessTools.FieldRef<Compass, Vector3> LockAxis =
            AccessTools.FieldRefAccess<Compass, Vector3>("lockAxis");
        private static readonly AccessTools.FieldRef<Compass, float> Magnetism =
            AccessTools.FieldRefAccess<Compass, float>("magnetism");

        [HarmonyPrefix]
        private static bool Prefix(Compass __instance)
        {
            // Compasses the field does not affect run their stock FixedUpdate.
            if (!MagneticField.Affects(__instance))
            {
                return true;
            }

            // The yaw offset is applied in world space on top of the compass's north angles.
            Quaternion target = Quaternion.AngleAxis(
                MagneticField.CompassOffsetDegrees(__instance.GetInstanceID()), Vector3.up)
                * Quaternion.Euler(NorthAngles(__instance));
            Transform transform = __instance.transform; // Cache
            // The turn rate scales with magnetism, so a stronger magnet settles faster.
            transform.rotation = Quaternion.Slerp(transform.rotation, target, Time.deltaTime * Magnetism(__instance));
            Vector3 angles = transform.localEulerAngles;
            Vector3 lockAxis = LockAxis(__instance);
            // Multiplying by the lock axis zeroes every locked component; with (0,1,0) only yaw
            // remains.
            transform.localEulerAngles = new Vector3(angles.x * lockAxis.x, angles.y * lockAxis.y, angles.z * lockAxis.z);
            // Returning false skips the stock FixedUpdate.
            return false;
        }
    }

    [HarmonyPatch(typeof(ChronometerTime), "Update")]
    internal static class MagneticChronometerPatch
    {
        [HarmonyPostfix]
        private static void Postfix(ChronometerTime __instance)
        {
            float offset = MagneticField.DialOffsetDegrees(__instance.GetInstanceID());
            if (offset != 0f)
            {
                // The offset is added about local z after the stock update has set the dial.
                __instance.transform.localRotation *= Quaternion.Euler(0f, 0f, offset);
            }
        }
    }

    [HarmonyPatch(typeof(ShipItemClock), "ExtraLateUpdate")]
    internal static class MagneticClockPatch
    {
        private static readonly AccessTools.FieldRef<ShipItemClock, Transform> HourHand =
            AccessTools.FieldRefAccess<ShipItemClock, Transform>("hourHand");
        private static readonly AccessTools.FieldRef<ShipItemClock, Transform> MinuteHand =
            AccessTools.FieldRefAccess<ShipItemClock, Transform>("minuteHand");

        [HarmonyPostfix]
        private static void Postfix(ShipItemClock __instance)
        {
            if (MagneticField.Strength <= 0f || Sun.sun == null)
            {
                return;
            }
            int seed = __instance.GetInstanceID();
            float globalTime = Sun.sun.globalTime;
            float offset = MagneticField.DialOffsetDegrees(seed);
            // Both hands are rebuilt from globalTime at 30 degrees per hour for the hour hand and
            // 360 for the minute hand, plus their offsets. Outside the field, the early return
            // above leaves the stock hands alone.
            HourHand(__instance).localEulerAngles = new Vector3(
                globalTime * 30f + MagneticField.HourHandDegrees(seed, offset) + 90f, -90f, 90f);
            MinuteHand(__instance).localEulerAngles = new Vector3(globalTime * 360f + offset + 90f, -90f, 90f);
        }
    }
}
