/*
 * Installs transpilers that hand the wind-target IL to StormWindIlRewriter: one on the game's own
 * Wind.SetNewWindTarget through attributes, and one on the Climate plugin's SetNewWindTarget that
 * is added only when that plugin is loaded. Both run last and after the wind-configurator
 * transpiler, so the rewriter sees IL that other transpilers have already changed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace BetterStorm
{
    static class ClimateCompatibility
    {
        internal static void Install(Harmony harmony)
        {
            // Skips quietly when the plugin is absent or has no live instance, so the lookup below
            // only runs when Climate is loaded.
            if (!Chainloader.PluginInfos.TryGetValue("com.modauthor.climate", out PluginInfo info) || info == null || info.Instance == null)
                return;

            // The "+" names a nested type: ReplaceWindPatches inside Climate.WeatherPatches.
            MethodInfo target = AccessTools.Method(AccessTools.TypeByName("Climate.WeatherPatches+ReplaceWindPatches"), "SetNewWindTarget");
            if (target == null)
            {
                BetterStormPlugin.Instance?.LogFeatureError("Climate wind prefix was not found; Better Storm could not install its storm-curve compatibility patch.");
                return;
            }

            try
            {
                HarmonyMethod transpiler = new HarmonyMethod(typeof(ClimateCompatibility), "Transpiler")
                {
                    priority = Priority.Last,
                    after = new[] { "com.jdoe.sailwind.windconfigurator" }
                };
                harmony.Patch(target, transpiler: transpiler);
                BetterStormPlugin.Instance?.LogFeatureInfo("Installed Climate custom-wind storm compatibility.");
            }
            catch (Exception e)
            {
                BetterStormPlugin.Instance?.LogFeatureError("Climate wind compatibility could not be installed: " + e);
            }
        }

        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            => StormWindIlRewriter.RewriteClimate(instructions);
    }

    [HarmonyPatch(typeof(Wind), "SetNewWindTarget")]
    static class WindSetNewTargetPatch
    {
        [HarmonyTranspiler]
        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter("com.jdoe.sailwind.windconfigurator")]
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            => StormWindIlRewriter.RewriteVanilla(instructions);
    }
}
