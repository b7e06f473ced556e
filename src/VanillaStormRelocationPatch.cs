/*
 * Transpiles WanderingStorm.Update in three steps. After the UpdateActiveInRegion call it inserts
 * StormChance.ApplyToGameStorm(this). It then swaps the single 44000 reset-distance constant for
 * the configured reset range, and swaps the 1.75 jump factor for GetJumpFactor(offset, this). Each
 * step checks its IL pattern first, and a mismatch is logged while the earlier changes are kept.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace BetterStorm
{
    [HarmonyPatch(typeof(WanderingStorm), "Update")]
    static class VanillaStormRelocationPatch
    {
        const float VanillaJumpFactor = 1.75f;

        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            InsertChanceCheck(code);

            // Exactly one 44000 load is required; otherwise only the chance check is applied.
            List<int> distanceLoads = StormWindIlRewriter.FindFloatLoads(code, 44000f);
            if (distanceLoads.Count != 1)
            {
                BetterStormPlugin.Instance?.LogFeatureError("Storm reset IL pattern mismatch in WanderingStorm.Update: 44,000 loads=" + distanceLoads.Count + "; expected exactly one. The game's storms keep its own reset range and landing.");
                return code;
            }
            StormWindIlRewriter.ReplaceLoadsWithCall(code, distanceLoads, DistanceHelper);

            List<int> jumpLoads = StormWindIlRewriter.FindFloatLoads(code, VanillaJumpFactor);
            int jumpIndex = jumpLoads.Count == 1 ? jumpLoads[0] : -1;
            // The factor must sit between a local load (the offset) and the Vector3 * float
            // multiply, so the inserted code can reuse that offset.
            if (jumpIndex < 1 || jumpIndex + 1 >= code.Count || !code[jumpIndex - 1].IsLdloc() || !code[jumpIndex + 1].Calls(VectorTimesFloat))
            {
                BetterStormPlugin.Instance?.LogFeatureError("Storm reset IL pattern mismatch in WanderingStorm.Update: 1.75 loads=" + jumpLoads.Count + "; expected exactly one, after the offset and before its multiply. The game's storms land at its own 0.75 x the distance.");
                BetterStormPlugin.Instance?.LogFeatureInfo("Patched the game's storm reset range in WanderingStorm.Update.");
                return code;
            }

            // offset -> offset, offset, this -> GetJumpFactor(offset, storm)
            CodeInstruction original = code[jumpIndex];
            // The labels and blocks move to dup so that jumps aimed at the old constant land at
            // the start of the new sequence. The two inserts at the same index end up in the order
            // dup, ldarg.0, call.
            CodeInstruction dup = new CodeInstruction(OpCodes.Dup);
            dup.labels.AddRange(original.labels);
            dup.blocks.AddRange(original.blocks);
            code[jumpIndex] = new CodeInstruction(OpCodes.Call, JumpHelper);
            code.Insert(jumpIndex, new CodeInstruction(OpCodes.Ldarg_0));
            code.Insert(jumpIndex, dup);
            BetterStormPlugin.Instance?.LogFeatureInfo("Patched the game's storm reset range and landing in WanderingStorm.Update.");
            return code;
        }

        static void InsertChanceCheck(List<CodeInstruction> code)
        {
            int inserted = 0;
            // Walking backwards keeps each insertion from shifting indices that are still to be
            // visited.
            for (int i = code.Count - 1; i >= 0; i--)
            {
                if (RegionCheck != null && code[i].Calls(RegionCheck))
                {
                    code.Insert(i + 1, new CodeInstruction(OpCodes.Call, ChanceHelper));
                    code.Insert(i + 1, new CodeInstruction(OpCodes.Ldarg_0));
                    inserted++;
                }
            }
            // A count other than one is only logged; any insertions already made stay.
            if (inserted != 1)
            {
                BetterStormPlugin.Instance?.LogFeatureError("Storm chance IL pattern mismatch in WanderingStorm.Update: UpdateActiveInRegion calls=" + inserted + "; expected exactly one. " + (inserted == 0 ? "The game's storms ignore the Vanilla Storm chance." : "Each call checked."));
            }
        }

        internal static float GetRelocationDistance() => BetterStormPlugin.CurrentResetRange;

        /// <summary>
        /// Also rerolls the storm's awake state, so every jump gets a fresh chance roll.
        /// </summary>
        internal static float GetJumpFactor(Vector3 offset, WanderingStorm storm)
        {
            StormChance.RerollGameStorm(storm);
            float distance = offset.magnitude;
            // Guards against dividing by a tiny distance. The negated test also sends NaN to the
            // game's factor.
            if (!(distance > 1f)) return VanillaJumpFactor;
            // offset * (1 + L/d) extends the offset by L along its own direction: with d = 10000
            // and L = 5000 the factor is 1.5, giving a length of 15000.
            return 1f + BetterStormPlugin.ResetLandDistance(BetterStormPlugin.CurrentResetRange) / distance;
        }

        /// <summary>
        /// Reflection lookups are resolved once. If RegionCheck is null, InsertChanceCheck inserts
        /// nothing and logs the mismatch.
        /// </summary>
        static readonly MethodInfo DistanceHelper = AccessTools.Method(typeof(VanillaStormRelocationPatch), "GetRelocationDistance");
        static readonly MethodInfo JumpHelper = AccessTools.Method(typeof(VanillaStormRelocationPatch), "GetJumpFactor");
        static readonly MethodInfo VectorTimesFloat = AccessTools.Method(typeof(Vector3), "op_Multiply", new[] { typeof(Vector3), typeof(float) });
        static readonly MethodInfo RegionCheck = AccessTools.Method(typeof(WanderingStorm), "UpdateActiveInRegion");
        static readonly MethodInfo ChanceHelper = AccessTools.Method(typeof(StormChance), "ApplyToGameStorm");
    }
}
