using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace BetterStorm
{
    /// <summary>
    /// IL helpers for the wind transpilers. A rewrite either matches its whole pattern or leaves the
    /// method exactly as it was.
    /// </summary>
    internal static class StormWindIlRewriter
    {
        /// <summary>
        /// The game's cap on the storm plus open-ocean wind.
        /// </summary>
        const float VanillaCap = 40f;

        static readonly MethodInfo InverseLerp = AccessTools.Method(typeof(Mathf), nameof(Mathf.InverseLerp));
        static readonly FieldInfo StormDistance = AccessTools.Field(typeof(WeatherStorms), nameof(WeatherStorms.currentStormDistance));
        static readonly MethodInfo EffectiveWindLerp = AccessTools.Method(typeof(StormInfluenceService), nameof(StormInfluenceService.GetEffectiveWindLerp));
        static readonly MethodInfo EffectiveCap = AccessTools.Method(typeof(BonusCapBridge), nameof(BonusCapBridge.GetEffectiveCap));

        internal static IEnumerable<CodeInstruction> RewriteVanilla(IEnumerable<CodeInstruction> instructions)
            => Rewrite(instructions, "Wind.SetNewWindTarget");

        internal static IEnumerable<CodeInstruction> RewriteClimate(IEnumerable<CodeInstruction> instructions)
            => Rewrite(instructions, "Climate's SetNewWindTarget");

        static List<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> instructions, string method)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            // The storm ramp is the InverseLerp whose last argument is the storm distance, loaded
            // right before the call.
            List<int> ramps = new List<int>();
            for (int i = 1; i < code.Count; i++)
            {
                if (code[i].Calls(InverseLerp) && code[i - 1].LoadsField(StormDistance))
                    ramps.Add(i);
            }
            List<int> caps = FindFloatLoads(code, VanillaCap);
            if (ramps.Count != 1 || caps.Count != 1)
            {
                BetterStormPlugin.Instance?.LogFeatureError("Storm wind IL pattern mismatch in " + method + ": storm ramps=" + ramps.Count + ", 40 caps=" + caps.Count + "; expected exactly one of each. The wind keeps the game's storm ramp and cap.");
                return code;
            }

            // GetEffectiveWindLerp takes the same three floats, so only the call target changes.
            code[ramps[0]].operand = EffectiveWindLerp;
            ReplaceLoadsWithCall(code, caps, EffectiveCap);
            BetterStormPlugin.Instance?.LogFeatureInfo("Patched the storm wind ramp and cap in " + method + ".");
            return code;
        }

        internal static List<int> FindFloatLoads(List<CodeInstruction> code, float value)
        {
            List<int> found = new List<int>();
            for (int i = 0; i < code.Count; i++)
            {
                if (code[i].opcode == OpCodes.Ldc_R4 && code[i].operand is float loaded && loaded == value)
                    found.Add(i);
            }
            return found;
        }

        /// <summary>
        /// Each load becomes a call of a static float method in place, so its labels and blocks stay
        /// on the same instruction.
        /// </summary>
        internal static void ReplaceLoadsWithCall(List<CodeInstruction> code, List<int> indexes, MethodInfo method)
        {
            foreach (int index in indexes)
            {
                code[index].opcode = OpCodes.Call;
                code[index].operand = method;
            }
        }
    }

    /// <summary>
    /// Runs the three wind-target overrides in a fixed order each frame, and when a Wind wakes.
    /// </summary>
    internal static class WindOverrideState
    {
        internal static void Tick()
        {
            StormEyeWind.Tick();
            GentleSnowWind.Tick();
            DoldrumsWind.Tick();
        }

        internal static void Restore()
        {
            StormEyeWind.RestoreImmediately();
            GentleSnowWind.RestoreImmediately();
            DoldrumsWind.RestoreImmediately();
        }
    }
}
