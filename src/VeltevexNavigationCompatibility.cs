/*
 * Finds a navigation plugin's compass and binnacle types by reflection and wraps each one's
 * LateUpdate in a prefix and postfix pair. The prefix turns the card or face by minus the magnetic
 * offset before the plugin aims it. The postfix then turns it by plus the same offset afterwards.
 * Harmony carries the offset from prefix to postfix in __state, and a zero state means the prefix
 * did nothing. Both wrappers share TurnBack and TurnForward, differing only in which Transform
 * field they read.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace BetterStorm
{
    internal static class VeltevexNavigationCompatibility
    {
        static FieldInfo compassCardField;
        static FieldInfo binnacleFaceField;

        // The compasses aim their cards every frame; around each aim the card
        // is turned by a per-compass offset keyed off its instance id, so it
        // reads off true in the mist.
        internal static void Install(Harmony harmony)
        {
            PluginInfo pluginInfo;
            if (!Chainloader.PluginInfos.TryGetValue("com.dalberix.sailwind.navsuite", out pluginInfo) ||
                pluginInfo == null || pluginInfo.Instance == null) return;

            // The types are looked up by full name in the plugin's own assembly; a missing type
            // leaves its field and method null, which the check below catches.
            Assembly mod = pluginInfo.Instance.GetType().Assembly;
            Type compass = mod.GetType("VeltevexNavTools.CompassPhysics");
            Type binnacle = mod.GetType("VeltevexNavTools.BinnaclePhysics");
            compassCardField = compass != null ? AccessTools.Field(compass, "compassCardTransform") : null;
            binnacleFaceField = binnacle != null ? AccessTools.Field(binnacle, "compassFace") : null;
            MethodInfo compassAim = compass != null ? AccessTools.Method(compass, "LateUpdate") : null;
            MethodInfo binnacleAim = binnacle != null ? AccessTools.Method(binnacle, "LateUpdate") : null;

            // Nothing is patched unless both Transform fields and both LateUpdate methods are
            // found, so one unrecognised type disables the whole feature with a single warning.
            if (compassCardField == null || compassCardField.FieldType != typeof(Transform) ||
                binnacleFaceField == null || binnacleFaceField.FieldType != typeof(Transform) ||
                compassAim == null || binnacleAim == null)
            {
                if (BetterStormPlugin.Instance != null)
                    BetterStormPlugin.Instance.LogFeatureWarning(
                        "Veltevex's Navigation Suite layout not recognised; its compasses stay true in the mist.");
                return;
            }

            // A failure while patching is logged as an error instead of being thrown into plugin
            // startup.
            try
            {
                harmony.Patch(compassAim,
                    prefix: new HarmonyMethod(typeof(VeltevexNavigationCompatibility), nameof(CompassPrefix)),
                    postfix: new HarmonyMethod(typeof(VeltevexNavigationCompatibility), nameof(CompassPostfix)));
                harmony.Patch(binnacleAim,
                    prefix: new HarmonyMethod(typeof(VeltevexNavigationCompatibility), nameof(BinnaclePrefix)),
                    postfix: new HarmonyMethod(typeof(VeltevexNavigationCompatibility), nameof(BinnaclePostfix)));
                if (BetterStormPlugin.Instance != null)
                    BetterStormPlugin.Instance.LogFeatureInfo("Installed Veltevex's Navigation Suite magnetic compatibility.");
            }
            catch (Exception e)
            {
                if (BetterStormPlugin.Instance != null)
                    BetterStormPlugin.Instance.LogFeatureError(
                        "Veltevex's Navigation Suite magnetic compatibility could not be installed: " + e);
            }
        }

        static void CompassPrefix(object __instance, out float __state)
        {
            __state = TurnBack(compassCardField, __instance);
        }

        static void CompassPostfix(object __instance, float __state)
        {
            TurnForward(compassCardField, __instance, __state);
        }

        static void BinnaclePrefix(object __instance, out float __state)
        {
            __state = TurnBack(binnacleFaceField, __instance);
        }

        static void BinnaclePostfix(object __instance, float __state)
        {
            TurnForward(binnacleFaceField, __instance, __state);
        }

        /// <summary>
        /// Returns the offset that was applied, or 0 when the field is weak or absent, so the
        /// matching postfix knows whether to turn back.
        /// </summary>
        static float TurnBack(FieldInfo field, object instance)
        {
            Transform card;
            if (MagneticField.Strength <= 0.0f ||
                (card = field.GetValue(instance) as Transform) == null) return 0.0f;
            // The instance id gives each compass its own offset, so two compasses in the same mist
            // disagree.
            float offset = MagneticField.CompassOffsetDegrees(((UnityEngine.Object)instance).GetInstanceID());
            // Multiplying on the left applies the yaw about the parent's vertical axis rather than
            // the card's own.
            card.localRotation = Quaternion.Euler(0.0f, -offset, 0.0f) * card.localRotation;
            return offset;
        }

        static void TurnForward(FieldInfo field, object instance, float offset)
        {
            // A zero offset is the prefix's signal that nothing was turned.
            if (offset == 0.0f) return;
            // The card is read again and skipped if it is now null.
            Transform card = field.GetValue(instance) as Transform;
            if (card != null)
                card.localRotation = Quaternion.Euler(0.0f, offset, 0.0f) * card.localRotation;
        }
    }
}
