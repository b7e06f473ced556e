// Stand-in for the Wind Totem plugin (BriviLin.WindTotem): a totem orb that holds the wind at a
// chosen vector while it exists.
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace WindTotem
{
    [BepInPlugin(Guid, "Wind Totem", "1.0.0")]
    public class WindTotemPlugin : BaseUnityPlugin
    {
        public const string Guid = "BriviLin.WindTotem";

        void Awake()
        {
            new Harmony(Guid).Patch(AccessTools.Method(typeof(Wind), "SetNewWindTarget"),
                postfix: new HarmonyMethod(typeof(WindHold), nameof(WindHold.KeepHeldWind)));
        }
    }

    public static class WindHold
    {
        public static Object owner;
        static Vector3 heldWind;

        static readonly AccessTools.FieldRef<Wind, Vector3> WindTarget = AccessTools.FieldRefAccess<Wind, Vector3>("currentWindTarget");
        static readonly AccessTools.FieldRef<Wind, float> WindTimer = AccessTools.FieldRefAccess<Wind, float>("windTimer");

        // A destroyed orb compares equal to null, which ends the hold.
        public static bool Active => owner != null;

        public static void Hold(Object orb, Vector3 wind)
        {
            owner = orb;
            heldWind = wind;
            if (Wind.instance != null)
            {
                WindTarget(Wind.instance) = wind;
                // A roll at once too, so mods that adjust each roll take the held wind from it.
                WindTimer(Wind.instance) = 0f;
            }
        }

        public static void Release()
        {
            owner = null;
            // The game rolls a fresh target at once rather than keeping the held one until its timer runs out.
            if (Wind.instance != null)
                WindTimer(Wind.instance) = 0f;
        }

        internal static void KeepHeldWind(ref Vector3 ___currentWindTarget)
        {
            if (Active)
                ___currentWindTarget = heldWind;
        }
    }
}
