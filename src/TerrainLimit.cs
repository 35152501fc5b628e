/*
 * Lets a configurable limit replace a fixed height-change bound of ±8 inside three TerrainComp
 * methods. Patch attaches Transpiler to each of those methods it can find. Transpiler swaps every
 * float constant 8 and -8 in their IL for calls to the Max and Min getters, so the bound is read
 * from configuration each time the patched code runs.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace ValheimAnno
{
    public static class TerrainLimit
    {
        /// <summary>
        /// Clamps the configured value to 8..500 and falls back to 8 when the setting object is
        /// absent, so the patched bound never drops below the literal it replaced. For example, a
        /// setting of 3 yields 8 and a setting of 900 yields 500.
        /// </summary>
        public static float Max
        {
            get { return Plugin.TerrainMaxChange == null ? 8f
                    : Mathf.Clamp(Plugin.TerrainMaxChange.Value, 8f, 500f); }
        }
        public static float Min { get { return -Max; } }

        public static void Patch(Harmony h)
        {
            foreach (string name in new[] { "ApplyToHeightmap", "LevelTerrain", "RaiseTerrain" })
                try
                {
                    var m = AccessTools.Method(typeof(TerrainComp), name);
                    // A method that cannot be found is skipped with a warning, and the remaining
                    // names are still patched.
                    if (m == null)
                    {
                        Plugin.Warn("[Terrain] " + name + " nicht gefunden - 8-m-Grenze bleibt dort");
                        continue;
                    }
                    h.Patch(m, transpiler: new HarmonyMethod(typeof(TerrainLimit), "Transpiler"));
                }
                catch (Exception ex) { Plugin.Warn("[Terrain] 8-m-Patch " + name + ": " + ex.Message); }
        }

        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code, MethodBase original)
        {
            MethodInfo max = AccessTools.PropertyGetter(typeof(TerrainLimit), "Max");
            MethodInfo min = AccessTools.PropertyGetter(typeof(TerrainLimit), "Min");
            int n = 0;
            foreach (var ins in code)
            {
                // Only exact float loads of 8 or -8 are replaced, so constants such as 8.5 or
                // integer 8 pass through unchanged.
                if (ins.opcode == OpCodes.Ldc_R4 && ins.operand is float)
                {
                    float v = (float)ins.operand;
                    if (v == 8f)
                    {
                        n++;
                        // MoveLabelsFrom keeps branch targets that pointed at the constant, so
                        // jumps land on the call that now pushes the same float type.
                        yield return new CodeInstruction(OpCodes.Call, max).MoveLabelsFrom(ins);
                        continue;
                    }
                    if (v == -8f)
                    {
                        n++;
                        yield return new CodeInstruction(OpCodes.Call, min).MoveLabelsFrom(ins);
                        continue;
                    }
                }
                yield return ins;
            }
            Plugin.Log("[Terrain] " + original.Name + ": " + n + "x 8-m-Grenze ersetzt");
        }
    }
}
