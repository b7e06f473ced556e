/*
 * Patches a HUD plugin's OnGUI and UpdateNavigation by reflection so that, while the magnetic
 * field has strength, the HUD draws a shifted heading and time. The OnGUI prefix saves the HUD's
 * snapshot heading and time text, overwrites them for the draw, and the postfix writes the saved
 * values back, so the HUD's own state is only changed during drawing. Harmony passes a HudState
 * from the prefix to the postfix. At full strength the navigation update is skipped.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BetterStorm
{
    internal static class MarinersHudCompatibility
    {
        const int HeadingSeed = 19784;
        const int TimeSeed = 19785;

        static FieldInfo headingField;
        static FieldInfo timeTextField;
        static FieldInfo timeValidField;
        static FieldInfo latFreshField;
        static FieldInfo lonFreshField;
        static FieldInfo preferLocalField;
        static MethodInfo formatTime;

        // A HUD we do not recognise keeps its true heading and time.
        internal static void Install(Harmony harmony)
        {
            PluginInfo pluginInfo;
            // Returns without patching or logging when the plugin is not loaded or has no live
            // instance.
            if (!Chainloader.PluginInfos.TryGetValue("com.alsatra.sailwind.marinershud", out pluginInfo) ||
                pluginInfo == null || pluginInfo.Instance == null) return;

            Type hud = pluginInfo.Instance.GetType();
            headingField = AccessTools.Field(hud, "_snapHeadingDeg");
            timeTextField = AccessTools.Field(hud, "_snapTimeText");
            timeValidField = AccessTools.Field(hud, "_snapTimeValid");
            latFreshField = AccessTools.Field(hud, "_navLatFresh");
            lonFreshField = AccessTools.Field(hud, "_navLonFresh");
            preferLocalField = AccessTools.Field(hud, "_preferLocalTimeConfig");
            formatTime = AccessTools.Method(hud, "FormatGameTime", new[] { typeof(float) });
            MethodInfo onGui = AccessTools.Method(hud, "OnGUI");
            MethodInfo updateNav = AccessTools.Method(hud, "UpdateNavigation");

            // Each member is checked for existence and type before anything is patched, so a
            // layout mismatch logs one warning and leaves the HUD untouched; preferLocalField's
            // type is not checked here because the prefix reads it with an as-cast.
            if (headingField == null || headingField.FieldType != typeof(float) ||
                timeTextField == null || timeTextField.FieldType != typeof(string) ||
                timeValidField == null || timeValidField.FieldType != typeof(bool) ||
                latFreshField == null || latFreshField.FieldType != typeof(bool) ||
                lonFreshField == null || lonFreshField.FieldType != typeof(bool) ||
                preferLocalField == null || formatTime == null || !formatTime.IsStatic ||
                formatTime.ReturnType != typeof(string) || onGui == null || updateNav == null)
            {
                if (BetterStormPlugin.Instance != null)
                    BetterStormPlugin.Instance.LogFeatureWarning(
                        "Mariners HUD layout not recognised; magnetic HUD effects disabled.");
                return;
            }

            try
            {
                harmony.Patch(onGui,
                    prefix: new HarmonyMethod(typeof(MarinersHudCompatibility), nameof(OnGuiPrefix)),
                    postfix: new HarmonyMethod(typeof(MarinersHudCompatibility), nameof(OnGuiPostfix)));
                harmony.Patch(updateNav,
                    prefix: new HarmonyMethod(typeof(MarinersHudCompatibility), nameof(NavigationPrefix)));
                if (BetterStormPlugin.Instance != null)
                    BetterStormPlugin.Instance.LogFeatureInfo("Installed Mariners HUD magnetic compatibility.");
            }
            catch (Exception e)
            {
                if (BetterStormPlugin.Instance != null)
                    BetterStormPlugin.Instance.LogFeatureError(
                        "Mariners HUD magnetic compatibility could not be installed: " + e);
            }
        }

        /// <summary>
        /// Swapped false means the prefix changed nothing, and the postfix then writes nothing
        /// back.
        /// </summary>
        internal struct HudState
        {
            internal bool Swapped;
            internal float Heading;
            internal string TimeText;
        }

        static void OnGuiPrefix(object __instance, out HudState __state)
        {
            // The state is initialised first because the prefix may return early and the postfix
            // still receives it.
            __state = default(HudState);
            if (MagneticField.Strength <= 0.0f) return;

            __state.Swapped = true;
            __state.Heading = (float)headingField.GetValue(__instance);
            __state.TimeText = (string)timeTextField.GetValue(__instance);

            // Mathf.Repeat wraps into [0, 360), so a heading of 350 with an offset of 20 draws as
            // 10.
            headingField.SetValue(__instance, Mathf.Repeat(
                __state.Heading + MagneticField.CompassOffsetDegrees(HeadingSeed), 360.0f));
            // Time text is only rewritten when the HUD marks its time valid and a sun exists;
            // otherwise the postfix writes back the unchanged text.
            if ((bool)timeValidField.GetValue(__instance) && Sun.sun != null)
            {
                ConfigEntry<bool> preferLocal = preferLocalField.GetValue(__instance) as ConfigEntry<bool>;
                // The dial offset divided by 360 is added to the hour, then wrapped into [0, 24),
                // so 23.9 with an offset of 90 gives 24.15, drawn as 0.15.
                float hours = Mathf.Repeat(
                    (preferLocal != null && preferLocal.Value ? Sun.sun.localTime : Sun.sun.globalTime) +
                    MagneticField.DialOffsetDegrees(TimeSeed) / 360.0f, 24.0f);
                timeTextField.SetValue(__instance, formatTime.Invoke(null, new object[] { hours }));
            }
        }

        static void OnGuiPostfix(object __instance, HudState __state)
        {
            if (!__state.Swapped) return;
            headingField.SetValue(__instance, __state.Heading);
            timeTextField.SetValue(__instance, __state.TimeText);
        }

        // At full strength the HUD's navigation update is skipped and its
        // latitude and longitude are marked stale.
        static bool NavigationPrefix(object __instance)
        {
            // Below full strength the original runs; returning false skips it and clears both
            // freshness flags.
            if (MagneticField.Strength < 1.0f) return true;
            latFreshField.SetValue(__instance, false);
            lonFreshField.SetValue(__instance, false);
            return false;
        }
    }
}
