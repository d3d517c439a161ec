/*
 * Multiplies the enemy pack budget of the level generator's pack node by the session factor. A
 * prefix on Execute picks the factor for that run, checking the enable switch and the exclusion
 * lists before asking FactorSync, and keeps it in static fields. A transpiler on the iterator's
 * MoveNext inserts a call to ScaledBudget after each read of packBudget, so the iterator uses the
 * scaled number while the field keeps its value. A postfix on MoveNext logs the units added when
 * iteration ends and resets the state to factor 1000.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using LevelGeneration;
using PerfectRandom.Sulfur.Core;

namespace SulfurTogetherScaler
{
    // Only the packBudget read inside SpawnEnemiesNode's iterator MoveNext is replaced, with the
    // scaled value. Nothing else in the node's execution changes.
    internal static class SpawnPatch
    {
        /// <summary>
        /// Nothing is patched if either Execute or its iterator cannot be found. The transpiler
        /// runs inside harmony.Patch, so _replacements already holds its count when it is checked
        /// afterwards.
        /// </summary>
        public static void Apply(Harmony harmony)
        {
            var execute = AccessTools.Method(typeof(SpawnEnemiesNode), "Execute");
            if (execute == null)
            {
                Plugin.Log.LogError("[STS] SpawnEnemiesNode.Execute not found; the game changed. Nothing patched.");
                return;
            }
            var moveNext = AccessTools.EnumeratorMoveNext(execute);
            if (moveNext == null)
            {
                Plugin.Log.LogError("[STS] SpawnEnemiesNode.Execute has no iterator MoveNext; nothing patched.");
                return;
            }
            harmony.Patch(execute, prefix: new HarmonyMethod(typeof(SpawnPatch), nameof(ExecutePrefix)));
            harmony.Patch(moveNext,
                postfix: new HarmonyMethod(typeof(SpawnPatch), nameof(MoveNextPostfix)),
                transpiler: new HarmonyMethod(typeof(SpawnPatch), nameof(MoveNextTranspiler)));
            if (_replacements == 0)
                Plugin.Log.LogError("[STS] transpiler found no read of packBudget in the pack node; the factor will have no effect.");
            else Plugin.Log.LogInfo("[STS] patched " + moveNext.DeclaringType?.Name + ".MoveNext: " + _replacements + " packBudget read(s) scaled");
        }

        // Runs when the pack node's Execute is called, before its iterator starts spawning.
        static void ExecutePrefix(SpawnEnemiesNode __instance)
        {
            // Reset before anything can throw, so a failure leaves this run unscaled; _activeNode
            // lets the postfix read the same context later.
            _activeFactorMilli = 1000;
            _activeNode = __instance;
            try
            {
                string env = "?", name = "?";
                int idx = -1;
                var gm = StaticInstance<GameManager>.Instance;
                if (gm != null)
                {
                    var we = gm.currentEnvironment;
                    if (we != null) { env = we.id.ToString(); name = we.name; }
                    idx = gm.currentLevelIndex;
                }
                // Label source: the context's set name, otherwise the graph name, otherwise "?".
                var set = __instance.Context != null && __instance.Context.Set != null ? __instance.Context.Set.name : (__instance.graph != null ? __instance.graph.name : "?");
                _activeLabel = env + "/" + idx + " set=" + set;
                var before = __instance.Context as LevelGenerationContext;
                // -1 when the context is not a LevelGenerationContext or has no unit list, which
                // makes the postfix report -1 added.
                _unitsBefore = before != null && before.units != null ? before.units.Count : -1;

                int baseline = __instance.packBudget;
                int players = FactorSync.PlayerCount();
                int factor; string source;
                // Checks run in order: disabled, then environment id or name, then set name.
                // FactorSync is asked only when none apply, so excluded levels never make the host
                // broadcast.
                if (!Plugin.Enabled.Value) { factor = 1000; source = "disabled"; }
                else if (InList(Plugin.ExcludedEnvironments.Value, env) || InList(Plugin.ExcludedEnvironments.Value, name)) { factor = 1000; source = "excluded-environment"; }
                else if (InList(Plugin.ExcludedLevelSets.Value, set)) { factor = 1000; source = "excluded-set"; }
                else factor = FactorSync.FactorForLevelStart(env, idx, out source);
                _activeFactorMilli = factor;

                // The scaled budget here is computed only for the log; the field itself is not
                // changed.
                Plugin.Log.LogInfo("[STS] level " + _activeLabel
                                   + " players=" + players + " preset=" + Plugin.Preset.Value
                                   + " factor=" + FactorSync.Fmt(factor)
                                   + " budget " + baseline + " -> " + FactorSync.ScaleBudget(baseline, factor)
                                   + " density=" + __instance.packDensity
                                   + " source=" + source);
            }
            catch (Exception ex) { _activeFactorMilli = 1000; Plugin.Log.LogWarning("[STS] level prefix failed, factor 1 for this level: " + ex); }
        }

        // Runs when the pack node finishes its spawning (returns false): logs what it placed.
        static void MoveNextPostfix(bool __result)
        {
            // MoveNext runs once per iterator step; only the final call, which returns false, logs
            // and resets.
            if (__result) return;
            // The finally block restores factor 1000 and clears the node even if logging throws.
            try
            {
                if (_activeNode != null)
                {
                    var after = _activeNode.Context as LevelGenerationContext;
                    int placed = after != null && after.units != null ? after.units.Count : -1;
                    // The difference in unit count over the whole run, or -1 if either count is
                    // unknown.
                    int added = placed >= 0 && _unitsBefore >= 0 ? placed - _unitsBefore : -1;
                    Plugin.Log.LogInfo("[STS] level " + _activeLabel + " done: factor=" + FactorSync.Fmt(_activeFactorMilli) + " units placed by the pack node=" + added + " total units=" + placed);
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[STS] level postfix: " + ex.Message); }
            finally { _activeFactorMilli = 1000; _activeNode = null; }
        }

        /// <summary>
        /// Keeps every instruction and, right after each ldfld of packBudget, inserts a call to
        /// ScaledBudget. The call takes the loaded int off the stack and pushes the scaled one, so
        /// stack depth is unchanged. It records how many reads it found for Apply to report.
        /// </summary>
        static IEnumerable<CodeInstruction> MoveNextTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            int replaced = 0;
            foreach (var ci in instructions)
            {
                yield return ci;
                if (ci.opcode == OpCodes.Ldfld
                    && ci.operand is FieldInfo f && f == PackBudgetField)
                {
                    replaced++;
                    yield return new CodeInstruction(OpCodes.Call, ScaleMethod);
                }
            }
            _replacements = replaced;
        }

        /// <summary>
        /// Resolved once; the transpiler compares instruction operands against it.
        /// </summary>
        static readonly FieldInfo PackBudgetField = AccessTools.Field(typeof(SpawnEnemiesNode), "packBudget");
        static readonly MethodInfo ScaleMethod = AccessTools.Method(typeof(SpawnPatch), nameof(ScaledBudget));

        /// <summary>
        /// State shared by the prefix, the transpiled code and the postfix for the node run in
        /// progress; a second Execute before the first iterator finishes overwrites it.
        /// </summary>
        static int _activeFactorMilli = 1000;
        static string _activeLabel = "";
        static SpawnEnemiesNode _activeNode;
        static int _unitsBefore;
        static int _replacements;

        /// <summary>
        /// Called from the patched MoveNext; its int-to-int signature matches the value the
        /// inserted call replaces.
        /// </summary>
        public static int ScaledBudget(int budget) => FactorSync.ScaleBudget(budget, _activeFactorMilli);

        /// <summary>
        /// Case-insensitive match against trimmed entries, with empty entries skipped: "ChurchHub,
        /// EndlessMode" matches "endlessmode". An empty list or an empty name never matches.
        /// </summary>
        static bool InList(string csv, string name)
        {
            if (string.IsNullOrEmpty(csv) || string.IsNullOrEmpty(name)) return false;
            foreach (var part in csv.Split(','))
            {
                var p = part.Trim();
                if (p.Length > 0 && string.Equals(p, name, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
    }
}
